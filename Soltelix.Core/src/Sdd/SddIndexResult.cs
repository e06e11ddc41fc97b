namespace Soltelix.Core.Sdd;

/// <summary>Time, share and event count of one index of a system.</summary>
public sealed record SddIndexResult(int Index, double TotalSeconds, double TimeFraction, int Count, string DurationHms);
