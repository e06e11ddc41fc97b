namespace Soltelix.Core.Categories;

/// <summary>An M/V code combination that is not allowed, together with the allowed M codes.</summary>
public sealed record MvViolation(string MCode, string VCode, IReadOnlyList<string> AllowedMCodes);
