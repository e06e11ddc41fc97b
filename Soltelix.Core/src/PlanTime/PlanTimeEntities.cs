using Soltelix.Core.Statistics;
using Soltelix.Core.Z2;

namespace Soltelix.Core.PlanTime;

/// <summary>Header data of a Plan Time document.</summary>
public sealed class PlanTimeHeader
{
    public string Description { get; set; } = "";

    public System.Guid? StandardTaskId { get; set; }

    /// <summary>The output unit of the document; the planning unit falls back to it.</summary>
    public Z2TimeUnit DisplayUnit { get; set; }
}

/// <summary>An independent variable of the study.</summary>
public sealed class PlanTimeParameter
{
    /// <summary>
    /// AddParameter assigns this id. It keys point values, table axes, the row and column axes and
    /// the choice.
    /// </summary>
    public System.Guid Id { get; set; }

    public string Name { get; set; } = "";

    public string Unit { get; set; } = "";

    /// <summary>The symbol formulas address this parameter by; empty means the list position
    /// ("x1, x2, ...").</summary>
    public string Symbol { get; set; } = "";

    /// <summary>The parameter's formula; empty means its values are entered per point.</summary>
    public string Formula { get; set; } = "";
}

/// <summary>A measured point: its time and its parameter values.</summary>
public sealed class PlanTimePoint
{
    public System.Guid Id { get; set; }

    /// <summary>Time of the point, in seconds.</summary>
    public double TimeSeconds { get; set; }

    /// <summary>The point's values, keyed by parameter id.</summary>
    public System.Collections.Generic.Dictionary<System.Guid, double> Values { get; set; } = new();

    /// <summary>Whether the point takes part in the computation.</summary>
    public bool Included { get; set; } = true;

    public string Note { get; set; } = "";

    /// <summary>
    /// This is null for points not carried over. HasOrigin compares analysis, section and cycle to
    /// avoid carrying the same cycle twice.
    /// </summary>
    public PlanTimeOrigin? Origin { get; set; }
}

/// <summary>Where a point carried over from an analysis came from: the analysis, the section and
/// the cycle.</summary>
public sealed class PlanTimeOrigin
{
    public System.Guid AnalysisId { get; set; }

    /// <summary>Display name of the analysis when the point was carried over.</summary>
    public string StudyName { get; set; } = "";
    public System.Guid SectionId { get; set; }

    /// <summary>
    /// Null matches only null in HasOrigin.
    /// </summary>
    public int? CycleNumber { get; set; }
}

/// <summary>The chosen model of the study. ParameterId names the parameter of a one-dimensional form.</summary>
public sealed class PlanTimeChoice
{
    public RegressionForm Form { get; set; }

    /// <summary>
    /// RemoveParameter clears a non-multiple choice whose parameter it removes. A multiple-linear
    /// choice is not checked against this id.
    /// </summary>
    public System.Guid? ParameterId { get; set; }
}

/// <summary>Planning settings kept with the document.</summary>
public sealed class PlanTimePlanning
{
    public double RecoveryAllowancePercent { get; set; }

    public double PersonalAllowancePercent { get; set; }

    public double OtherAllowancesSeconds { get; set; }

    public bool UseStandard { get; set; }

    /// <summary>The unit the planning results are shown in; null falls back to the header's display unit.</summary>
    public Z2TimeUnit? Unit { get; set; }

    /// <summary>The row axis of the planning table.</summary>
    public System.Guid? RowParameterId { get; set; }

    /// <summary>The column axis of the planning table.</summary>
    public System.Guid? ColumnParameterId { get; set; }

    /// <summary>One <see cref="PlanTimeTableAxis"/> per parameter.</summary>
    public System.Collections.Generic.List<PlanTimeTableAxis> Table { get; set; } = new();

    [System.Obsolete("The formula lives on PlanTimeParameter.Formula; this list is read once by the normalizer.")]
    public System.Collections.Generic.List<PlanTimeFormulaRule> Formulas { get; set; } = new();
}

/// <summary>A formula stored for a parameter.</summary>
public sealed class PlanTimeFormulaRule
{
    public System.Guid ParameterId { get; set; }
    public string Formula { get; set; } = "";
}

/// <summary>Table setting of one parameter: a range from..to with a step, or a fixed value.</summary>
public sealed class PlanTimeTableAxis
{
    /// <summary>
    /// AddParameter adds one axis per parameter and RemoveParameter deletes axes by this id. From,
    /// To, Step and Fixed all start unset.
    /// </summary>
    public System.Guid ParameterId { get; set; }

    public double? From { get; set; }
    public double? To { get; set; }
    public double? Step { get; set; }
    public double? Fixed { get; set; }
}
