/*
 * Repairs a PlanTimeDocument in place and returns the same instance. It replaces null strings and
 * collections with empty values and drops null items. It then removes references to parameter ids
 * that do not exist, moves formulas from the planning rules onto parameters, and rebuilds the
 * planning table so that it holds one axis per parameter.
 */
namespace Soltelix.Core.PlanTime;

/// <summary>
/// When no ParameterId is given, it defaults to Guid.Empty.
/// </summary>
public readonly record struct PlanTimePasteTarget(PlanTimePasteKind Kind, Guid ParameterId = default);

public sealed record PlanTimePasteRow(int Line, PlanTimePoint Point, string? Error);

/// <summary>Нормализация состояния PlanTime.</summary>
public static class PlanTimeNormalizer
{
    public static PlanTimeDocument Normalize(PlanTimeDocument d)
    {
        d.Name ??= "";
        d.Header ??= new PlanTimeHeader();
        d.Header.Description ??= "";

        d.Parameters ??= [];
        // Null entries are removed before the loops below dereference each element.
        d.Parameters.RemoveAll(p => p == null);

        foreach (var p in d.Parameters)
        {
            p.Name ??= "";
            p.Unit ??= "";
            p.Symbol ??= "";
            p.Formula = (p.Formula ?? "").Trim();
        }

        // Id set used by every existence check that follows, since the parameter list does not
        // change after this point.
        var ids = d.Parameters.Select(p => p.Id).ToHashSet();

        d.Points ??= [];
        d.Points.RemoveAll(p => p == null);

        foreach (var p in d.Points)
        {
            p.Note ??= "";
            p.Values ??= [];

            // Keys are copied with ToList, because removing from the dictionary while its Keys are
            // being enumerated would throw.
            foreach (var k in p.Values.Keys.Where(k => !ids.Contains(k)).ToList())
                p.Values.Remove(k);

            if (p.Origin != null)
                p.Origin.StudyName ??= "";
        }

        if (d.Choice != null)
        {
            // A MultipleLinear choice has no single parameter and needs at least two parameters;
            // any other form must name an existing parameter, or the choice is dropped.
            if (d.Choice.Form == Statistics.RegressionForm.MultipleLinear)
            {
                d.Choice.ParameterId = null;
                if (d.Parameters.Count < 2)
                    d.Choice = null;
            }
            else if (d.Choice.ParameterId is not { } cid || !ids.Contains(cid))
                d.Choice = null;
        }

        d.Planning ??= new PlanTimePlanning();
        d.Planning.Table ??= [];
        d.Planning.Formulas ??= [];

        // миграция: старые правила переносятся в формулы параметров, у которых формулы ещё нет
        foreach (var r in d.Planning.Formulas)
        {
            if (r == null || string.IsNullOrWhiteSpace(r.Formula))
                continue;

            // A rule fills only an empty formula, so the first non-blank rule for a parameter wins
            // and an existing formula is never overwritten.
            var target = d.Parameters.FirstOrDefault(p => p.Id == r.ParameterId);
            if (target != null && (target.Formula ?? "").Length == 0)
                target.Formula = r.Formula.Trim();
        }
        // The rules are cleared after migration, so running Normalize again changes nothing here.
        d.Planning.Formulas.Clear();

        // у параметров с формулой сохранённые значения точек удаляются
        var formulaOwned = d.Parameters
            .Where(p => p.Formula.Length > 0)
            .Select(p => p.Id)
            .ToList();

        // The values of a parameter that has a formula are removed from every point; with
        // parameter A having formula "2*B", each point keeps B and loses A.
        if (formulaOwned.Count > 0)
        {
            foreach (var point in d.Points)
                foreach (var id in formulaOwned)
                    point.Values.Remove(id);
        }

        // строка и колонка ссылаются только на существующие параметры
        if (d.Planning.RowParameterId is { } rid && !ids.Contains(rid))
            d.Planning.RowParameterId = null;
        // An empty Guid column id is left as it is, even though no parameter has that id.
        if (d.Planning.ColumnParameterId is { } colId
            && colId != Guid.Empty
            && !ids.Contains(colId))
        {
            d.Planning.ColumnParameterId = null;
        }

        var paramIds = d.Parameters.Select(p => p.Id).ToList();
        var qids = paramIds.ToHashSet();

        d.Planning.Table.RemoveAll(a => a == null || !qids.Contains(a.ParameterId));

        // The table is rebuilt in parameter order, reusing the first axis found for each id; with
        // parameters [A, B, C] and table [B, B'], the result is [new A, B, new C].
        var normalized = new List<PlanTimeTableAxis>();
        foreach (var qid in paramIds)
            normalized.Add(d.Planning.Table.FirstOrDefault(a => a.ParameterId == qid)
                ?? new PlanTimeTableAxis { ParameterId = qid });

        // The list is replaced only when the rebuilt sequence differs under default equality.
        if (!normalized.SequenceEqual(d.Planning.Table))
            d.Planning.Table = normalized;

        return d;
    }
}
