using Soltelix.Core.Statistics;

namespace Soltelix.Core.PlanTime;

/// <summary>
/// Предсказания нормы времени по выбранной модели '.PlanTimeEvaluation':
/// проверка формул параметров, входы модели, таблица предсказаний и надбавки.
/// </summary>
public static class PlanTimePlanner
{
    /// <summary>
    /// Предельное число ячеек в таблице предсказаний. Больший объём
    /// обрезается, таблица помечается как урезанная.
    /// </summary>
    public const int MaxCells = 400;

    /// <summary>Предельная глубина вложенности формул.</summary>
    public const int MaxDepth = 64;

    /// <summary>
    /// Расчётное время по выбранной модели и заданным значениям свойств.
    /// Нет модели, нет значения хотя бы одного параметра модели или
    /// результат не конечен — null.
    /// </summary>
    public static double? Predict(PlanTimeDocument d, IReadOnlyDictionary<Guid, double> values)
    {
        var ids = PlanTimeEvaluation.ChosenParameterIds(d);
        if (ids.Count == 0 || PlanTimeEvaluation.Chosen(d) is not { Ok: true } fit)
            return null;

        // One Checked instance is shared across all parameters, so formula checks are cached and
        // done once per call.
        var checkedNow = new Checked(d);
        var memo = new Dictionary<Guid, double?>();
        var factors = new double[ids.Count];
        for (var i = 0; i < ids.Count; i++)
            if (checkedNow.Eval(ids[i], values, memo) is not { } v)
                return null;
            else
                factors[i] = v;

        var seconds = fit.Predict(factors);
        // A non-finite result from the model, such as an overflow or NaN, is treated as having no
        // prediction.
        return double.IsFinite(seconds) ? seconds : null;
    }

    /// <summary>
    /// Значение параметра: проверенная формула по значениям её зависимостей,
    /// иначе заданное значение, иначе null.
    /// </summary>
    public static double? ParameterValue(PlanTimeDocument d, Guid parameterId, IReadOnlyDictionary<Guid, double> values)
    {
        var checkedNow = new Checked(d);
        // The empty memo lives only for this single call.
        return checkedNow.Eval(parameterId, values, []);
    }

    /// <summary>
    /// Проверка формул выбранной модели в один проход: первое неисправное
    /// место (параметр и причина) или null. Каждый параметр проверяется один раз.
    /// </summary>
    public static (PlanTimeParameter Parameter, string Reason)? FormulaProblem(PlanTimeDocument d)
    {
        var checkedNow = new Checked(d);
        var seen = new HashSet<Guid>();
        foreach (var id in PlanTimeEvaluation.ChosenParameterIds(d))
            if (Problem(checkedNow, id, seen, 0) is { } problem)
                return problem;
        return null;
    }

    /// <summary>
    /// Обход зависимостей параметра: первое неисправное место в нём или
    /// в формулах, от которых он зависит.
    /// </summary>
    private static (PlanTimeParameter Parameter, string Reason)? Problem(
        Checked checkedNow,
        Guid id,
        HashSet<Guid> seen,
        int depth)
    {
        // seen.Add returning false means the id was already visited, which stops repeated work on
        // shared dependencies and stops endless loops through cycles.
        if (!seen.Add(id) || checkedNow.Parameter(id) is not { } p) return null;
        var (reason, targets) = checkedNow.Check(p, depth);
        if (reason is not null) return (p, reason);
        if (targets is null) return null;
        foreach (var (_, target) in targets)
            if (Problem(checkedNow, target, seen, depth + 1) is { } inner)
                return inner;
        return null;
    }

    /// <summary>Причина неисправности формулы одного параметра или null.</summary>
    public static string? FormulaProblemOf(PlanTimeDocument d, Guid parameterId)
    {
        var c = new Checked(d);
        return c.Parameter(parameterId) is { } p ? c.Check(p, 0).Reason : null;
    }

    /// <summary>
    /// Строка и столбец таблицы. Нет входов — null. Столбец, равный
    /// Guid.Empty, означает «без столбца»; иначе — заданный вход или
    /// первый другой вход.
    /// </summary>
    public static (Guid Row, Guid? Column)? Axes(PlanTimeDocument d)
    {
        var inputs = InputParameterIds(d);
        if (inputs.Count == 0) return null;

        // RowParameterId is used only if it is among the inputs. Otherwise the first input becomes
        // the row.
        var row = inputs.Contains(d.Planning.RowParameterId ?? Guid.Empty) ? d.Planning.RowParameterId!.Value : inputs[0];
        // An explicit Guid.Empty turns the column off. A null, a missing id, or the row id falls
        // back to the first input other than the row, which is null when there is only one input.
        var column = d.Planning.ColumnParameterId == Guid.Empty
            ? null
            : d.Planning.ColumnParameterId is { } c && c != row && inputs.Contains(c)
                ? c
                : inputs.Where(i => i != row).Select(i => (Guid?)i).FirstOrDefault();
        return (row, column);
    }

    /// <summary>
    /// Входы модели: параметры выбранной модели и зависимости их формул,
    /// у которых нет проверенной формулы. Каждый — один раз.
    /// </summary>
    public static IReadOnlyList<Guid> InputParameterIds(PlanTimeDocument d)
    {
        var inputs = new List<Guid>();
        var c = new Checked(d);
        var seen = new HashSet<Guid>();
        foreach (var id in PlanTimeEvaluation.ChosenParameterIds(d))
            Walk(c, id, seen, inputs: inputs);
        return inputs;
    }

    /// <summary>
    /// Формулы модели: параметры с проверенной формулой среди параметров
    /// выбранной модели и их зависимостей.
    /// </summary>
    public static IReadOnlyList<Guid> FormulaParameterIds(PlanTimeDocument d)
    {
        var formulas = new List<Guid>();
        var c = new Checked(d);
        var seen = new HashSet<Guid>();
        foreach (var id in PlanTimeEvaluation.ChosenParameterIds(d))
            Walk(c, id, seen, formulas: formulas);
        return formulas;
    }

    private static void Walk(
        Checked ck,
        Guid id,
        HashSet<Guid> seen,
        List<Guid>? inputs = null,
        List<Guid>? formulas = null,
        int depth = 0)
    {
        // Each id is visited once, so a dependency shared by several model parameters appears once
        // in inputs or formulas.
        if (!seen.Add(id)) return;
        // A parameter with no formula, a broken formula, or an id not in the document counts as an
        // input that must be supplied. Its dependencies are not walked.
        if (ck.Parameter(id) is not { } p ||
            ck.Check(p, depth) is not { Reason: null, Deps: { } deps })
        {
            inputs?.Add(id);
            return;
        }
        formulas?.Add(id);
        foreach (var (_, target) in deps)
            Walk(ck, target, seen, inputs, formulas, depth + 1);
    }

    /// <summary>Свойство с формулой — непустой текст формулы.</summary>
    public static bool HasFormula(PlanTimeDocument d, Guid parameterId) => d.FormulaOf(parameterId).Length > 0;

    /// <summary>Заданы ли надбавки: хотя бы один процент или прочие секунды не равны нулю.</summary>
    public static bool HasAllowances(PlanTimePlanning p) =>
        p.RecoveryAllowancePercent != 0 || p.PersonalAllowancePercent != 0 || p.OtherAllowancesSeconds != 0;

    /// <summary>
    /// Стандартное время: расчётное × (1 + отдых/100 + личные/100) + прочие
    /// секунды. Не округляется.
    /// </summary>
    public static double StandardSeconds(PlanTimePlanning p, double plannedSeconds) =>
        plannedSeconds * (1 + p.RecoveryAllowancePercent / 100 + p.PersonalAllowancePercent / 100) + p.OtherAllowancesSeconds;

    /// <summary>
    /// Значения оси: From + k·Step, пока не превышен To (с допуском).
    /// Без From начало — Step. null — нет To или шага, значения не конечны,
    /// шаг не положителен или From больше To.
    /// </summary>
    public static IReadOnlyList<double>? AxisValues(PlanTimeTableAxis a)
    {
        if (a.To is not { } to || a.Step is not { } step) return null;
        // With no From the axis starts at Step. For example, Step 5 and To 20 give 5, 10, 15, 20.
        var from = a.From ?? step;
        if (!double.IsFinite(from) || !double.IsFinite(to) || !double.IsFinite(step) ||
            step <= 0 || from > to)
            return null;

        var values = new List<double>();
        for (var k = 0; ; k++)
        {
            // Rounding to 10 decimals removes accumulated floating error. For example, 0.1 + 2·0.1
            // becomes 0.3 rather than 0.30000000000000004.
            var v = Math.Round(from + k * step, 10);
            // The small tolerance keeps To itself when rounding lands just above it. For example,
            // with To 0.3 and Step 0.1, 0.3 stays in the list.
            if (v > to + step * 1e-9) break;
            values.Add(v);
            // The list is capped just above 100 000 values so that a tiny step over a wide range
            // cannot grow without bound.
            if (values.Count > 100_000) break;
        }
        return values;
    }

    public static PlanTimeTable? Table(PlanTimeDocument d) => Table(d, MaxCells);

    /// <summary>
    /// Отметки ячеек таблицы, где значение параметра модели выходит за его
    /// диапазон; параметры без диапазона не проверяются.
    /// </summary>
    public static bool[,] OutOfRange(PlanTimeDocument d, PlanTimeTable t)
    {
        var columns = t.Seconds.GetLength(1);
        var marks = new bool[t.Rows.Count, columns];
        // Without a layout every mark stays false.
        if (Layout(d) is not { } axes) return marks;

        var ranges = axes.Ids.Select(id => PlanTimeEvaluation.Range(d, id)).ToList();
        for (var r = 0; r < t.Rows.Count; r++)
        {
            for (var c = 0; c < columns; c++)
            {
                // t.Columns is empty when there is no column axis, but the grid still has one
                // column. Such cells get no column value.
                var cellValues = axes.Values(t.Rows[r], c < t.Columns.Count ? t.Columns[c] : null);
                var memo = new Dictionary<Guid, double?>();
                for (var k = 0; k < axes.Ids.Count && !marks[r, c]; k++)
                    if (ranges[k] is { } ran &&
                        axes.Checked.Eval(axes.Ids[k], cellValues, memo) is { } value &&
                        (value < ran.Min - 1e-9 || value > ran.Max + 1e-9))
                        marks[r, c] = true;
            }
        }
        return marks;
    }

    /// <summary>
    /// Таблица предсказаний. Модель неисправна, формула неисправна, у входа
    /// нет оси, ось пуста или фиксированное значение не задано или не
    /// конечно — без таблицы. Больше maxCells ячеек — обрезка столбцов,
    /// затем строк, таблица помечается как урезанная.
    /// </summary>
    public static PlanTimeTable? Table(PlanTimeDocument d, int maxCells)
    {
        // A zero or negative limit falls back to the default of 400 cells.
        if (maxCells <= 0) maxCells = MaxCells;
        if (PlanTimeEvaluation.Chosen(d) is not { Ok: true } fit) return null;
        if (FormulaProblem(d) is not null) return null;
        if (Layout(d) is not { } axes) return null;

        var rows = AxisValues(axes.Row.Axis);
        if (rows is null || rows.Count == 0) return null;

        IReadOnlyList<double> columns = Array.Empty<double>();
        if (axes.Column is { } column)
        {
            var items = AxisValues(column.Axis);
            if (items is null || items.Count == 0) return null;
            columns = items;
        }

        if (axes.Fixed.Any(f => f.Axis.Fixed is not { } fixedValue || !double.IsFinite(fixedValue))) return null;

        var truncated = false;
        // With no column axis the grid still has one column, so each row holds one cell.
        var wanted = Math.Max(1, columns.Count);
        if (columns.Count > maxCells)
        {
            columns = columns.Take(maxCells).ToList();
            wanted = maxCells;
            truncated = true;
        }
        // The product is taken in long so that a large row count times the width cannot overflow
        // int. For example, 30 rows × 20 columns with a limit of 400 keeps 20 rows.
        if ((long)rows.Count * wanted > maxCells)
        {
            // At least one row is always kept, even when the column count alone already fills the
            // limit.
            rows = rows.Take(Math.Max(1, maxCells / wanted)).ToList();
            truncated = true;
        }

        var grid = new double?[rows.Count, wanted];
        // This buffer is reused for every cell. Each complete cell overwrites every entry before
        // Predict uses it.
        var ids = new double[axes.Ids.Count];
        for (var r = 0; r < rows.Count; r++)
        {
            for (var c = 0; c < wanted; c++)
            {
                // With no column axis the column value is null, and the column input is left out
                // of the cell values.
                var cellValues = axes.Values(rows[r], columns.Count > 0 ? columns[c] : null);
                var memo = new Dictionary<Guid, double?>();
                var complete = true;
                for (var k = 0; k < ids.Length && complete; k++)
                    if (axes.Checked.Eval(axes.Ids[k], cellValues, memo) is { } value)
                        ids[k] = value;
                    else
                        complete = false;
                // A model parameter that cannot be computed for a cell leaves that cell empty
                // rather than failing the whole table.
                if (!complete)
                {
                    grid[r, c] = null;
                    continue;
                }
                var predicted = fit.Predict(ids);
                grid[r, c] = double.IsFinite(predicted) ? predicted : null;
            }
        }
        return new PlanTimeTable(axes.Row.Id, rows, axes.Column?.Id, columns, grid, truncated);
    }

    /// <summary>Сессия вычисления значений параметров по точкам одного документа.</summary>
    public static PlanTimeValues Values(PlanTimeDocument d) => new(new Checked(d));

    /// <summary>
    /// Разметка таблицы: строка, столбец и фиксированные входы с их осями.
    /// У какого-либо входа нет оси — null.
    /// </summary>
    private static TableLayout? Layout(PlanTimeDocument d)
    {
        var ids = PlanTimeEvaluation.ChosenParameterIds(d);
        if (ids.Count == 0) return null;

        var inputs = InputParameterIds(d);
        var slots = new List<Slot>();
        foreach (var id in inputs)
        {
            // Every input needs a table axis. A single input without one means there is no layout
            // at all.
            if (d.Planning.Table.FirstOrDefault(a => a.ParameterId == id) is not { } axis) return null;
            slots.Add(new Slot(id, axis));
        }

        if (slots.Count == 0 || Axes(d) is not { } picked) return null;
        var (rowId, columnId) = picked;
        // Axes picks only from InputParameterIds, and every input has a slot by this point, so
        // First always finds a match.
        var row = slots.First(s => s.Id == rowId);
        var column = columnId is { } cid ? slots.First(s => s.Id == cid) : null;
        // Slots compare by value as records. Ids are unique among inputs, so each slot matches
        // only itself.
        var fixedSlots = slots.Where(s => s != row && s != column).ToList();
        return new TableLayout
        {
            Ids = ids,
            Checked = new Checked(d),
            Row = row,
            Column = column,
            Fixed = fixedSlots,
        };
    }

    /// <summary>
    /// Сессия вычисления значений: проверка формул одна на документ, кэш
    /// значений — на точку (точки сравниваются по ссылке).
    /// </summary>
    public sealed class PlanTimeValues
    {
        private readonly PlanTimePlanner.Checked _ck;
        private readonly Dictionary<PlanTimePoint, Dictionary<Guid, double?>> _memo = new(
            ReferenceEqualityComparer.Instance);

        internal PlanTimeValues(PlanTimePlanner.Checked ck) => _ck = ck;

        public double? Value(PlanTimePoint point, Guid parameterId)
        {
            if (_ck.Parameter(parameterId) is null) return null;
            // Each point gets its own memo, keyed by reference. Two equal but separate points are
            // computed separately.
            if (!_memo.TryGetValue(point, out var memo)) _memo[point] = memo = [];
            // только расчётные: ручное значение параметра с неисправной формулой не подставляется
            return _ck.Eval(parameterId, point.Values, memo, computedOnly: true);
        }

        /// <summary>
        /// Значения всех параметров точки, у которых есть значение.
        /// </summary>
        public IReadOnlyDictionary<Guid, double> Of(PlanTimePoint point)
        {
            var result = new Dictionary<Guid, double>();
            foreach (var id in _ck.ParameterIds)
                if (Value(point, id) is { } value) result[id] = value;
            return result;
        }
    }

    /// <summary>
    /// Проверка формул документа с кэшем результатов проверки по параметру.
    /// </summary>
    internal sealed class Checked
    {
            private readonly PlanTimeDocument _document;
            private readonly Dictionary<Guid, PlanTimeParameter> _byId;
            private readonly Dictionary<Guid, (string? Reason, IReadOnlyList<(string Symbol, Guid Target)>? Deps, PlanTimeFormula? Formula)> _checked;
            private readonly HashSet<Guid> _path;

            public Checked(PlanTimeDocument d)
            {
                _document = d;
                _byId = _document.Parameters.ToDictionary(p => p.Id);
                _checked = [];
                _path = [];
            }

            public PlanTimeParameter? Parameter(Guid id) => _byId.GetValueOrDefault(id);

            public IEnumerable<Guid> ParameterIds => _document.Parameters.Select(p => p.Id);

            /// <summary>
            /// Причина неисправности формулы параметра и её зависимости
            /// (символ и параметр). Превышение глубины не кэшируется.
            /// </summary>
            public (string? Reason, IReadOnlyList<(string Symbol, Guid Target)>? Deps) Check(PlanTimeParameter p, int depth)
            {
                // Only parameters with a formula can fail on depth. A plain input at any depth
                // still checks normally and returns no reason.
                if (depth >= MaxDepth && HasFormula(_document, p.Id))
                    return ("depth", null);
                if (_checked.TryGetValue(p.Id, out var known))
                    return (known.Reason, known.Deps);
                var checkedNow = CheckOnce(p, depth);
                // A depth failure depends on how deep the parameter was reached, not on the
                // parameter itself. Caching it would make the same parameter fail when it is later
                // reached from a shallow call.
                if (checkedNow.Reason is not "depth")
                    _checked[p.Id] = checkedNow;
                return (checkedNow.Reason, checkedNow.Deps);
            }

            private (string? Reason, IReadOnlyList<(string Symbol, Guid Target)>? Deps, PlanTimeFormula? Formula)
                CheckOnce(PlanTimeParameter p, int depth)
            {
                if (!HasFormula(_document, p.Id))
                    return (null, null, null);
                if (!PlanTimeFormula.TryParse(_document.FormulaOf(p.Id), out var formula, out var failureReason))
                    return (failureReason, null, null);

                // The id is removed in finally so that every early return still leaves _path empty
                // for the next top-level check.
                _path.Add(p.Id);
                try
                {
                    var deps = new List<(string Symbol, Guid Target)>();
                    foreach (var symbol in formula.Symbols)
                    {
                        // The symbol must resolve to exactly one parameter. Both no match and an
                        // ambiguous match are reported as an unknown symbol.
                        var target = _document.Parameters.Where(x => _document.SymbolOf(x) == symbol).ToList() is [var one] ? one : null;
                        if (target is null) return ("symbol:" + symbol, null, null);
                        // _path holds the parameters whose CheckOnce is running right now. Meeting
                        // one of them again means the formula refers back to itself through a
                        // chain of dependencies.
                        if (_path.Contains(target.Id)) return ("cycle:" + symbol, null, null);
                        // A nested check can come back from the cache with a cycle reason that was
                        // found under another path. It is passed up under this symbol so every
                        // parameter on the loop reports a cycle.
                        if (HasFormula(_document, target.Id) && Check(target, depth + 1).Reason is { } deeper &&
                            deeper.StartsWith("cycle:", StringComparison.Ordinal))
                            return ("cycle:" + symbol, null, null);
                        deps.Add((symbol, target.Id));
                    }
                    return (null, deps, formula);
                }
                finally { _path.Remove(p.Id); }
            }

            /// <summary>
            /// Значение параметра: проверенная формула по значениям её
            /// зависимостей, иначе значение из values, иначе null. При
            /// computedOnly параметр с неисправной формулой даёт null.
            /// </summary>
            public double? Eval(
                Guid id,
                IReadOnlyDictionary<Guid, double> values,
                Dictionary<Guid, double?> memo,
                int depth = 0,
                bool computedOnly = false)
            {
                if (depth > MaxDepth) return null;
                if (memo.TryGetValue(id, out var known)) return known;

                // In computed-only mode a parameter whose formula is broken, or whose id is not in
                // the document, gives null. Without this check a manual value from values would be
                // used in its place.
                if (computedOnly && HasFormula(_document, id) &&
                    (Parameter(id) is not { } mine || Check(mine, 0).Reason is not null))
                {
                    memo[id] = null;
                    return null;
                }

                double? result;
                // Check fills _checked[id] for any depth below MaxDepth, and Eval calls it at
                // depth 0, so the indexer below always finds the entry.
                if (Parameter(id) is { } p && Check(p, 0) is { Reason: null, Deps: { } deps } &&
                    _checked[id].Formula is { } formula)
                {
                    // Writing null first makes a re-entrant request for the same id return null
                    // from memo instead of recursing forever. Any dependency that is still being
                    // computed therefore makes the outer result null.
                    memo[id] = null; // на время подсчёта — цикл кэширует null, не зацикливается
                    var depValues = new Dictionary<string, double>();
                    result = 0;
                    foreach (var (symbol, target) in deps)
                    {
                        if (Eval(target, values, memo, depth + 1, computedOnly) is not { } v) { result = null; break; }
                        depValues[symbol] = v;
                    }
                    if (result is not null)
                    {
                        var fv = formula.Evaluate(depValues);
                        result = double.IsFinite(fv) ? fv : null;
                    }
                }
                else
                    result = values.TryGetValue(id, out var v) ? v : null;

                memo[id] = result;
                return result;
            }
    }

    private sealed record Slot(Guid Id, PlanTimeTableAxis Axis);

    /// <summary>
    /// Разметка осей одного плана: строка, столбец и фиксированные входы.
    /// </summary>
    private sealed class TableLayout
    {
        public required IReadOnlyList<Guid> Ids { get; init; }
        public required Checked Checked { get; init; }
        public required Slot Row { get; init; }
        public Slot? Column { get; init; }
        public required IReadOnlyList<Slot> Fixed { get; init; }

        /// <summary>
        /// Значения входов ячейки: строка, столбец (если есть) и заданные
        /// фиксированные значения.
        /// </summary>
        public Dictionary<Guid, double> Values(double row, double? column)
        {
            var values = new Dictionary<Guid, double>
            {
                [Row.Id] = row,
            };
            if (Column is { } c && column is { } value)
                values[c.Id] = value;
            foreach (var slot in Fixed)
                if (slot.Axis.Fixed is { } fixedValue)
                    values[slot.Id] = fixedValue;
            return values;
        }
    }
}
