namespace Soltelix.Core.Z2;

/// <summary>
/// Single reading used by the Epsilon formula.
/// </summary>
public sealed record Z2Reading(
    Guid MeasurementId,
    int CycleNumber,
    double WorkingSeconds,
    bool Valid,
    bool UseForEpsilon
);

/// <summary>
/// Aggregated result for one section.
/// </summary>
public sealed record Z2SectionResult(
    Guid SectionId,
    int Ordinal,
    string Name,
    int MeasurementCount,
    double AvgPerformance,
    double AvgTimePerUnitSeconds,
    double NormalTimePerUnitSeconds,
    double Epsilon,
    string NormalTimeHms
);

/// <summary>
/// Allowance part of standard rate.
/// </summary>
public sealed record Z2AllowanceResult(
    double BasicSeconds,
    double RecoverySeconds,
    double PersonalSeconds,
    double OtherSeconds,
    double StandardSeconds,
    double SetupSeconds
);

/// <summary>
/// Category total.
/// </summary>
public sealed record Z2CategoryResult(
    string Code,
    string Name,
    double TotalSeconds,
    double TimeFraction,
    int Count,
    string DurationHms
);
