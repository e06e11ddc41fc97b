using Soltelix.Core.Z2;

namespace Soltelix.Core.PlanTime;

/// <summary>Pasted Excel or TSV data comes in Excel's format ("formatted values"): the decimal separator
/// depends on the locale of the system it was copied on. Numbers are therefore read with either '.' or ','
/// as the decimal separator.</summary>
public static class PlanTimePaste
{
    /// <summary>Split pasted text into tab-separated rows and columns; every cell is trimmed. Trailing blank
    /// rows are dropped (they'd only wipe cells).</summary>
    public static List<string[]> Parse(string text)
    {
        var rows = (text ?? "")
            .Replace("\r\n", "\n")
            .Split('\n')
            .Select(l => l.Split('\t').Select(c => c.Trim()).ToArray())
            .ToList();
        // A trailing newline yields a last row of one empty cell. Null or empty text ends as an
        // empty list.
        while (rows.Count > 0 && rows[^1].All(c => c.Length == 0))
        {
            rows.RemoveAt(rows.Count - 1);
        }
        return rows;
    }

    /// <summary>The decimal separator of the pasted numbers: a cell holding both '.' and ',' decides at once
    /// (the last one is the decimal separator). Otherwise the first unambiguous cell seeds it - a separator
    /// that repeats is the group separator, one not followed by exactly three digits is the decimal
    /// separator; else the fallback.</summary>
    public static char InferDecimal(IEnumerable<string> cells, char fallback)
    {
        char? inferred = null;
        foreach (var cell in cells)
        {
            var plain = (cell ?? "").Replace(" ", "").Replace("\u00A0", "").Replace("\u202F", "");
            var comma = plain.LastIndexOf(',');
            var dot = plain.LastIndexOf('.');
            if (comma >= 0 && dot >= 0)
            {
                // A cell holding both separators decides at once, even over a seed taken from an
                // earlier cell.
                return comma > dot ? ',' : '.';
            }
            var last = comma >= 0 ? ',' : dot >= 0 ? '.' : '\0';
            if (last == '\0' || inferred.HasValue)
            {
                continue;
            }
            var at = last == ',' ? comma : dot;
            // A separator that occurs twice, as in "1.234.567", can only be grouping, so the other
            // character is the decimal separator.
            if (plain.IndexOf(last) != at)
            {
                inferred = last == ',' ? '.' : ',';
            }
            else if (plain.Length - at - 1 != 3 || !plain.Substring(at + 1).All(char.IsAsciiDigit))
            {
                inferred = last;
            }
        }
        return inferred ?? fallback;
    }

    /// <summary>Parse one numeric paste cell, accepting both decimal separators regardless of locale
    /// (formatted values, wherever the clipboard was copied): the last '.' or ',' is the decimal separator,
    /// anything earlier is a thousand grouping. "1,234.56" -> 1234.56, "1.234,56" -> 1234.56. An explicit
    /// <paramref name="decimal"/> (',' or '.') forces which one is the decimal separator. A repeated decimal
    /// separator fails. True with null for empty; false when unparseable - the caller asks the user.</summary>
    public static bool TryNumber(string cell, out double? value, char @decimal = '\0')
    {
        value = null;
        // Spaces, no-break spaces and narrow no-break spaces are group separators in some locales,
        // as in "1 234,5", and are dropped.
        var n = (cell ?? "").Replace(" ", "").Replace("\u00A0", "").Replace("\u202F", "");
        if (n.Length == 0)
        {
            // An empty cell is valid and has no value. Callers that need a number must check for
            // null.
            return true;
        }
        var comma = n.LastIndexOf(',');
        var dot = n.LastIndexOf('.');
        // With no explicit separator, a lone comma is decimal: "1,234" reads as 1.234. Callers
        // pass the InferDecimal result to settle such cells.
        var decPoint = @decimal is ',' or '.' ? @decimal : comma >= 0 && dot >= 0 ? (comma > dot ? ',' : '.') : comma >= 0 ? ',' : '.';
        var grouping = decPoint == ',' ? '.' : ',';
        // Without an explicit separator, "1.234.567" fails because only one '.' may be the decimal
        // separator. Passing ',' reads it as 1234567.
        if (n.IndexOf(decPoint) != n.LastIndexOf(decPoint) || @decimal is not (',' or '.') && n.IndexOf(grouping) != n.LastIndexOf(grouping) && n.IndexOf(decPoint) < 0)
        {
            return false;
        }
        n = n.Replace(grouping.ToString(), "").Replace(decPoint, '.');
        // The assignment sits inside the condition so value is set only when parsing succeeds and
        // the result is finite. NaN or infinity returns false and leaves value null.
        return double.TryParse(n, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d) && double.IsFinite(d) ? ((value = d) == d || true) : false;
    }

    /// <summary>A pasted first row is a header when it has a non-empty cell and none of its non-empty cells
    /// reads as a number ("-" counts as text).</summary>
    public static bool HasHeader(IReadOnlyList<string[]> rows)
    {
        // The length filter is needed because TryNumber accepts empty cells. "-" fails to parse,
        // so it counts as text.
        return rows.Count > 0 && rows[0].Any(c => c.Length > 0) && !rows[0].Any(c => c.Length > 0 && TryNumber(c, out _));
    }

    /// <summary>Proposed mapping for the pasted columns. A header cell (a trailing unit in parentheses is
    /// ignored) naming a non-formula parameter maps to it; one naming a formula parameter is skipped.
    /// Leftover columns default to Time, then the remaining non-formula parameters in order, then Note,
    /// then Skip.</summary>
    public static List<PlanTimePasteTarget> DefaultMapping(PlanTimeDocument d, string[]? header, int width)
    {
        var mapping = new List<PlanTimePasteTarget>(width);
        var byName = new Dictionary<int, Guid>();
        var formulas = new HashSet<int>();
        if (header is not null)
        {
            for (var c = 0; c < Math.Min(width, header.Length); c++)
            {
                var name = StripUnit(header[c]);
                if (name is null || name.Length == 0)
                {
                    continue;
                }
                var param = d.Parameters.FirstOrDefault(p => string.Equals(p.Name.Trim(), name, StringComparison.OrdinalIgnoreCase));
                if (param is null)
                {
                    continue;
                }
                if (PlanTimePlanner.HasFormula(d, param.Id))
                {
                    formulas.Add(c);
                }
                else
                {
                    byName[c] = param.Id;
                }
            }
        }
        var free = new Queue<PlanTimePasteTarget>();
        free.Enqueue(new PlanTimePasteTarget(PlanTimePasteKind.Time, default));
        // Parameters already claimed by a header cell are left out so none is proposed twice.
        foreach (var p in d.Parameters.Where(p => !byName.ContainsValue(p.Id) && !PlanTimePlanner.HasFormula(d, p.Id)))
        {
            free.Enqueue(new PlanTimePasteTarget(PlanTimePasteKind.Parameter, p.Id));
        }
        free.Enqueue(new PlanTimePasteTarget(PlanTimePasteKind.Note, default));
        for (var c = 0; c < width; c++)
        {
            // Header-matched formula columns become Skip first. Free targets go, in column order,
            // only to columns no header matched.
            mapping.Add(formulas.Contains(c) ? new PlanTimePasteTarget(PlanTimePasteKind.Skip, default)
                : byName.TryGetValue(c, out var id) ? new PlanTimePasteTarget(PlanTimePasteKind.Parameter, id)
                : free.Count > 0 ? free.Dequeue() : new PlanTimePasteTarget(PlanTimePasteKind.Skip, default));
        }
        return mapping;
    }

    private static string? StripUnit(string header)
    {
        var h = header.Trim();
        var u = h.LastIndexOf('(');
        // u > 0 keeps a header made only of "(…)" from stripping to nothing. "Speed (m/s)" gives
        // "Speed".
        return u > 0 && h.EndsWith(')') ? h[..u].Trim() : h;
    }

    /// <summary>Convert pasted rows into points. Time values are in <paramref name="unit"/>. A row without a
    /// valid time gets no point and the error "time"; an unreadable parameter cell gives "value:" and the
    /// parameter name. Rows are numbered from 1.</summary>
    public static List<PlanTimePasteRow> Build(PlanTimeDocument d, IReadOnlyList<string[]> rows, IReadOnlyList<PlanTimePasteTarget> mapping, Z2TimeUnit unit, char @decimal = '\0')
    {
        var result = new List<PlanTimePasteRow>(rows.Count);
        var parameters = d.Parameters.Where(p => !PlanTimePlanner.HasFormula(d, p.Id)).ToDictionary(p => p.Id, p => p.Name);
        for (var i = 0; i < rows.Count; i++)
        {
            var point = new PlanTimePoint { Id = Guid.NewGuid() };
            string? error = null;
            double? time = null;
            // Reading stops at the first error. Cells beyond the mapping are ignored.
            for (var k = 0; k < rows[i].Length && k < mapping.Count && error is null; k++)
            {
                var cell = rows[i][k];
                switch (mapping[k].Kind)
                {
                    case PlanTimePasteKind.Time:
                        // A negative time is an error. An empty time cell leaves time null and
                        // fails below.
                        if (!TryNumber(cell, out time, @decimal) || time is < 0)
                        {
                            error = "time";
                        }
                        break;
                    case PlanTimePasteKind.Parameter:
                        // Formula or unknown parameters are passed over without error.
                        if (!parameters.ContainsKey(mapping[k].ParameterId))
                        {
                            break;
                        }
                        if (!TryNumber(cell, out var v, @decimal))
                        {
                            error = "value:" + parameters[mapping[k].ParameterId];
                        }
                        else if (v is double n)
                        {
                            point.Values[mapping[k].ParameterId] = n;
                        }
                        else
                        {
                            // An empty cell leaves the parameter without a value on this point.
                            point.Values.Remove(mapping[k].ParameterId);
                        }
                        break;
                    case PlanTimePasteKind.Note:
                        point.Note = cell.Trim();
                        break;
                }
            }
            if (error is null && time is null)
            {
                error = "time";
            }
            if (error is null)
            {
                point.TimeSeconds = PlanTimeUnits.FromUnit(time!.Value, unit);
            }
            // The row number counts from the first row passed in, starting at 1. Failed rows carry
            // no point.
            result.Add(new PlanTimePasteRow(i + 1, error is null ? point : null, error));
        }
        return result;
    }
}
