/*
 * Enumerations for KIM assessments. They cover body parts, methods, row and outcome states, risk
 * bands and signature roles, plus the Pp-prefixed flag sets and time mode.
 */
namespace Soltelix.Core.Kim;

public enum KimBpPart
{
    Back,
    Shoulders,
    Legs,
    Extra,
    Environment,
}

public enum KimMethod
{
    Lhc,
    Pp,
    Mho,
    Abp,
    Bp,
    Bm,
}

public enum KimMultiRowState
{
    NotAssessed,
    Incomplete,
    Scored,
}

public enum KimOutcomeState
{
    Blank,
    Incomplete,
    Invalid,
    Scored,
}

/// <summary>
/// Declared from Low to High, so the underlying values 0 to 3 rise with the band.
/// </summary>
public enum KimRiskBand
{
    Low,
    SlightlyElevated,
    SubstantiallyElevated,
    High,
}

public enum KimSignatureKind
{
    Assessor,
    DataResponsible,
}

/// <summary>
/// The values are powers of two, so several conditions can be combined. None, which is 0, means no
/// condition is selected.
/// </summary>
[Flags]
public enum PpConditions
{
    None = 0,
    HigherStartingForces = 1,
    FrequentStopsNoBrake = 2,
    FrequentStopsBraking = 4,
    ManyDirectionChanges = 8,
    PrecisePositioning = 16,
    IncreasedSpeed = 32,
}

[Flags]
public enum PpDeviceFlaws
{
    None = 0,
    NoHandles = 1,
    NoBrakeOnSlopes = 2,
    UnsuitableWheels = 4,
    DamagedWheels = 8,
}

public enum PpTimeMode
{
    Distance,
    Duration,
    Table,
}
