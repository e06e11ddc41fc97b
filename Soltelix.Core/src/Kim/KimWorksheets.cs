using System;
using System.Collections.Generic;
using System.Linq;

namespace Soltelix.Core.Kim;

/// <summary>
/// Header data of a multi-type KIM worksheet.
/// </summary>
public sealed class KimHeader
{
    public string BusinessUnit { get; set; } = "";
    public string Department { get; set; } = "";
    public string Workplace { get; set; } = "";
    public string Product { get; set; } = "";
    public string Description { get; set; } = "";
    public string Comment { get; set; } = "";
    public DateTime? Date { get; set; }
    /// <summary>
    /// Defaults to a 450-minute shift, i.e. 7.5 hours, when no other length is set.
    /// </summary>
    public TimeSpan ShiftDuration { get; set; } = TimeSpan.FromMinutes(450);
    public TimeSpan TaskDuration { get; set; }
    public string Shift { get; set; } = "";
    /// <summary>
    /// Optional link to a department record, kept beside the free-text Department name.
    /// </summary>
    public Guid? DepartmentId { get; set; }
}

/// <summary>
/// One assessed or unassessed activity on the worksheet; the computed values live in
/// KimMultiRowResult.
/// </summary>
public sealed class KimMultiRow
{
    public Guid Id { get; set; }
    /// <summary>Free-text risk designation (e.g. "Fahren eines LKW's"); may be empty at the start.</summary>
    public string Name { get; set; } = "";
    /// <summary>Method type; <c>null</c> for a row not assessed.</summary>
    public KimMethod? Method { get; set; }
    public double DurationMin { get; set; }
    /// <summary>Share of the overall work duration.</summary>
    public double TimeFactor { get; set; }
    public double IntensityMen { get; set; }
    public double IntensityWomen { get; set; }
    /// <summary>Source the row was created from; <c>null</c> for a manually added one.</summary>
    public Guid? SourceId { get; set; }
}

/// <summary>Computed result per row, with the shift-adjusted values.</summary>
public sealed record KimMultiRowResult(KimMultiRow Row, KimMultiRowState State, double Men, double Women,
    double? Men8h, double? Women8h)
{
    /// <summary>
    /// The band is derived from the value on every read and is never stored, so it always follows
    /// Men and Women.
    /// </summary>
    public KimRiskBand BandMen => KimRiskBands.Of(Men);
    public KimRiskBand BandWomen => KimRiskBands.Of(Women);
}

/// <summary>Grouping summary per method type.</summary>
public sealed record KimMultiTypeSummary(
    KimMethod Method,
    double DurationMin,
    int Count,
    double Men,
    double Women)
{
    public KimRiskBand BandMen => KimRiskBands.Of(Men);
    public KimRiskBand BandWomen => KimRiskBands.Of(Women);
}

/// <summary>Overall view of the worksheet, including the "not assessed" share and the per-type groups.</summary>
public sealed record KimMultiSummary(
    IReadOnlyList<KimMultiRowResult> Rows,
    IReadOnlyList<KimMultiTypeSummary> Types,
    double NotAssessedMin,
    int NotAssessedCount,
    double TotalMin,
    int TotalCount)
{
    /// <summary>
    /// Returns the first group whose method matches, or null when no group exists for that method,
    /// so a caller must handle a missing type.
    /// </summary>
    public KimMultiTypeSummary? this[KimMethod m] => Types.FirstOrDefault(t => t.Method == m);
}
