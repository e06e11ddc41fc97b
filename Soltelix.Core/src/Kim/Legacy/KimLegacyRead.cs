namespace Soltelix.Core.Kim.Legacy;

/// <summary>
/// The result of reading a previously completed KIM record: the value read, its status and
/// any notes made while reading it.
/// </summary>
/// <typeparam name="T">The record shape being read.</typeparam>
public sealed record KimLegacyRead<T>(T Value, KimLegacyStatus Status, IReadOnlyList<string> Notes) where T : class;
