using System.Collections.Generic;
using System.Linq;
using Soltelix.Core.Statistics;
using Soltelix.Core.Z2;

namespace Soltelix.Core.PlanTime;

/// <summary>A Plan Time document: parameters, measured points, planning settings and the chosen
/// regression model.</summary>
public sealed class PlanTimeDocument
{
    public System.Guid Id { get; set; }

    public string Name { get; set; } = "";

    public System.DateTime CreatedUtc { get; set; }

    public bool Purged { get; set; }

    public PlanTimeHeader Header { get; set; } = new();

    public System.Collections.Generic.List<PlanTimeParameter> Parameters { get; set; } = new();

    public System.Collections.Generic.List<PlanTimePoint> Points { get; set; } = new();

    public PlanTimePlanning Planning { get; set; } = new();

    /// <summary>The chosen regression model; <c>null</c> until one is chosen.</summary>
    public PlanTimeChoice? Choice { get; set; }

    /// <summary>The effective output unit: the planning's own setting, defaulting to the header's
    /// display unit.</summary>
    public Z2TimeUnit PlanningUnit => Planning.Unit ?? Header.DisplayUnit;

    public PlanTimeParameter AddParameter(string name)
    {
        // A null name is stored as empty.
        var p = new PlanTimeParameter { Id = System.Guid.NewGuid(), Name = name ?? "" };
        Parameters.Add(p);

        // The planning table gets an axis entry for every parameter.
        Planning.Table.Add(new PlanTimeTableAxis { ParameterId = p.Id });
        return p;
    }

    public bool RemoveParameter(System.Guid id)
    {
        int index = Parameters.FindIndex(p => p.Id == id);
        if (index < 0)
        {
            return false;
        }

        // Parameters without a symbol are addressed by position, so removing one shifts the letters
        // of those after it. If a formula names such a positional letter, the parameters after the
        // removed one keep their current letter as their own symbol.
        var freshlyNamed = Parameters.Skip(index).Where(p => string.IsNullOrWhiteSpace(p.Symbol)).ToList();
        // Formulas that fail to parse contribute no symbols. The matching here is exact, not
        // case-insensitive.
        HashSet<string> named = Parameters.Where(p => p.Formula.Length > 0)
            .SelectMany(p => PlanTimeFormula.TryParse(p.Formula, out var parsed, out _) ? (IReadOnlyList<string>)parsed.Symbols : [])
            .ToHashSet();
        if (freshlyNamed.Any(p => named.Contains(SymbolOf(p))))
        {
            foreach (var p in Parameters.Skip(index + 1).Where(p => string.IsNullOrWhiteSpace(p.Symbol)).ToList())
            {
                p.Symbol = SymbolOf(p);
            }
        }

        Parameters.RemoveAt(index);
        foreach (var point in Points)
        {
            // The removed parameter's values go from every point, along with its table axis and
            // any row or column reference.
            point.Values.Remove(id);
        }

        Planning.Table.RemoveAll(a => a.ParameterId == id);
        if (Planning.RowParameterId == id)
        {
            Planning.RowParameterId = null;
        }

        if (Planning.ColumnParameterId == id)
        {
            Planning.ColumnParameterId = null;
        }

        // For the multiple version the choice is still valid as long as another independent variable
        // remains, however.
        if (Choice is { Form: not RegressionForm.MultipleLinear } c && c.ParameterId == id)
        {
            Choice = null;
        }

        // A multiple-linear choice survives any removal until fewer than two parameters remain.
        if (Choice?.Form == RegressionForm.MultipleLinear && Parameters.Count < 2)
        {
            Choice = null;
        }

        return true;
    }

    public PlanTimePoint AddPoint()
    {
        var point = new PlanTimePoint { Id = System.Guid.NewGuid() };
        Points.Add(point);
        return point;
    }

    public bool RemovePoint(System.Guid id) => Points.RemoveAll(p => p.Id == id) > 0;

    /// <summary>Removes several points in one pass over the list; an empty selection removes nothing.</summary>
    public int RemovePoints(IEnumerable<System.Guid> ids)
    {
        var set = ids.ToHashSet();
        // An empty selection returns 0 without scanning the points.
        return set.Count == 0 ? 0 : Points.RemoveAll(p => set.Contains(p.Id));
    }

    /// <summary>True when a point was already carried over from this (analysis, section, cycle).</summary>
    public bool HasOrigin(System.Guid analysisId, System.Guid sectionId, int? cycle) =>
        Points.Any(p => p.Origin is { } o && o.AnalysisId == analysisId && o.SectionId == sectionId
                        && o.CycleNumber == cycle);

    /// <summary>The symbol a parameter is addressed under — its own, or the list position when unset
    /// ("x1, x2, ...").</summary>
    public string SymbolOf(PlanTimeParameter p) =>
        string.IsNullOrWhiteSpace(p.Symbol) ? $"x{Parameters.IndexOf(p) + 1}" : p.Symbol.Trim();

    /// <summary>The trimmed wanted symbol when no parameter is addressed under it yet, otherwise empty.</summary>
    public string FreeSymbolOrEmpty(string wanted)
    {
        // A null input is treated as empty.
        var symbol = (wanted ?? "").Trim();
        if (symbol.Length == 0)
        {
            return "";
        }

        // The comparison is case-insensitive and includes positional symbols, so "X2" is taken
        // while a second parameter has no symbol.
        return Parameters.Any(p => string.Equals(SymbolOf(p), symbol, System.StringComparison.OrdinalIgnoreCase))
            ? ""
            : symbol;
    }

    /// <summary>In how many points the parameter has a value.</summary>
    public int ValueCount(System.Guid parameterId)
    {
        // Values are counted as PlanTimePlanner resolves them for each point, not only from the
        // point's stored Values.
        var values = PlanTimePlanner.Values(this);
        return Points.Count(point => values.Of(point).ContainsKey(parameterId));
    }

    /// <summary>The trimmed formula of a parameter, or empty when there is none.</summary>
    public string FormulaOf(System.Guid parameterId) =>
        Parameters.FirstOrDefault(p => p.Id == parameterId)?.Formula?.Trim() ?? "";

    /// <summary>Sets a parameter's formula without a leading "="; a non-empty formula replaces the
    /// parameter's values in the points.</summary>
    public void SetFormula(System.Guid parameterId, string text)
    {
        // An unknown id is ignored.
        var parameter = Parameters.FirstOrDefault(p => p.Id == parameterId);
        if (parameter == null)
        {
            return;
        }

        var formula = (text ?? "").Trim();
        // One leading "=" is dropped and the rest trimmed again, so " = a*2 " becomes "a*2".
        if (formula.StartsWith('='))
        {
            formula = formula.Substring(1).Trim();
        }

        parameter.Formula = formula;
        // A formula supplies the parameter's values, so stored values are dropped. Clearing the
        // formula keeps whatever values remain.
        if (formula.Length > 0)
        {
            foreach (var point in Points)
            {
                point.Values.Remove(parameterId);
            }
        }
    }
}
