/*
 * Builds a two-sheet Excel workbook in memory from a Z2 analysis, its form model and per-section
 * results, and returns the saved file bytes. Build fills the form sheet, then the data sheet, then
 * optionally stamps a watermark on each sheet before serializing. The sheet builders address cells
 * and ranges through Put and Rng, which take 0-based row and column numbers and add one for
 * ClosedXML, so the layout arithmetic in them is 0-based. Values are written first, then merges,
 * fills, alignment and borders are applied to ranges over them.
 */
using ClosedXML.Excel;
using Soltelix.Core.Z2;

namespace CyteMex.UI.Services;

/// <summary>
/// REFA Z2 form → .xlsx. The "Obrazec" sheet follows the paper form: four lines per section (L, m, ti, F), one column per cycle,
/// then ∑L/n, Avg L and t (the section's normal time), with the total normal time at the bottom. The "Podatki" sheet lists every
/// measured cell with its parameter values, followed by the per-section results (Povp. L, Povp. ti/kos, normal time, ε).
/// Empty where a cell has no value.
/// </summary>
/// <remarks>
/// Header fill #E8622C with white bold centered text, label and aggregate columns shaded #E3F0FF, thin gray borders around
/// the tables, and column widths sized for the labels.
/// </remarks>
public static class Z2ExcelExport
{
    /// <summary>Header fill, #E8622C.</summary>
    private static readonly XLColor Head = XLColor.FromArgb(0xE8, 0x62, 0x2C);
    /// <summary>Label and aggregate column fill, #E3F0FF.</summary>
    private static readonly XLColor Sum = XLColor.FromArgb(0xE3, 0xF0, 0xFF);
    /// <summary>Thin gray border.</summary>
    private static readonly XLColor Line = XLColor.FromArgb(0xBE, 0xBE, 0xBE);

    public static byte[] Build(Z2Analysis analysis, Z2FormModel form, IReadOnlyList<Z2SectionResult> results, string? watermark = null)
    {
        using var wb = new XLWorkbook();
        BuildFormSheet(wb.AddWorksheet("Obrazec"), analysis, form);
        BuildDataSheet(wb.AddWorksheet("Podatki"), analysis, form, results);
        // A watermark goes below the content of every sheet and into the page header and footer, so it survives printing.
        if (watermark is not null) foreach (var ws in wb.Worksheets)
        {
            // ws.Cell here is called directly, not through Put, so the row is 1-based: a last used
            // row of 20 puts the watermark in row 22 with one blank row between, and an empty
            // sheet gets it in row 1.
            var wr = ws.LastRowUsed() is { } lastRow ? lastRow.RowNumber() + 2 : 1;
            var wc = ws.Cell(wr, 1); wc.Value = watermark;
            wc.Style.Font.SetBold().Font.SetFontSize(14).Font.SetFontColor(Head);
            ws.PageSetup.Header.Center.AddText(watermark).SetBold().SetFontSize(22).SetFontColor(Head);
            ws.PageSetup.Footer.Center.AddText(watermark).SetBold().SetFontSize(12).SetFontColor(Head);
        }
        // The workbook is saved into the stream and the bytes copied out before both using
        // declarations dispose at the end of the method.
        using var ms = new MemoryStream();
        wb.SaveAs(ms);
        return ms.ToArray();
    }

    /// <summary>Seconds → HM, rounded to two decimals.</summary>
    private static double Hm(double seconds) => Math.Round(Z2Time.HmFromSeconds(seconds), 2);

    /// <summary>
    /// r and c are 0-based. A null value leaves the cell empty but still sets vertical centering;
    /// only int and double land as numbers, anything else besides a string is written as its
    /// ToString text.
    /// </summary>
    private static IXLCell Put(IXLWorksheet s, int r, int c, object? v)
    {
        var cell = s.Cell(r + 1, c + 1);
        if (v is not null) cell.Value = v switch
        {
            string str => str,
            int i => i,
            double d => d,
            _ => v.ToString(),
        };
        cell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
        return cell;
    }

    /// <summary>0-based (column, row) corners → ClosedXML's 1-based (row, column) range.</summary>
    private static IXLRange Rng(IXLWorksheet s, int leftCol, int topRow, int rightCol, int botRow) =>
        s.Range(topRow + 1, leftCol + 1, botRow + 1, rightCol + 1);

    /// <summary>Skips a single-cell range; there is nothing to merge.</summary>
    private static void Merge(IXLWorksheet s, int lc, int tr, int rc, int br)
    {
        if (lc == rc && tr == br) return;
        Rng(s, lc, tr, rc, br).Merge();
    }

    /// <summary>
    /// Joins a cell with the one directly below it, used for the two-row header of the form sheet.
    /// </summary>
    private static void MergeV(IXLWorksheet s, int col, int topRow) => Merge(s, col, topRow, col, topRow + 1);

    private static void HeaderStyle(IXLRange r)
    {
        r.Style.Fill.BackgroundColor = Head;
        r.Style.Font.FontColor = XLColor.White;
        r.Style.Font.Bold = true;
        r.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        r.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
    }

    private static void Border(IXLRange r)
    {
        r.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        r.Style.Border.OutsideBorderColor = Line;
        r.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
        r.Style.Border.InsideBorderColor = Line;
    }

    private static void BuildFormSheet(IXLWorksheet s, Z2Analysis analysis, Z2FormModel form)
    {
        // With 3 cycles the cycles take columns 4–6, then cL = 7, cAvgL = 8, cT = 9 and last = 9.
        var nCyc = form.Cycles.Count;
        // Fixed columns: Št 0, Odsek / MM 1, Kol. 2, Zy 3, one per cycle from 4, then ∑L/n, Avg L and t.
        int cL = 4 + nCyc, cAvgL = 5 + nCyc, cT = 6 + nCyc, last = cT;
        var title = Put(s, 0, 0, "REFA Z2 — Zeitaufnahmebogen");
        title.Style.Font.Bold = true; title.Style.Font.FontSize = 14; title.Style.Font.FontColor = Head;
        Put(s, 1, 0, $"Analiza: {analysis.Name}          Ciklov: {nCyc}          Odsekov: {analysis.Sections.Count}");

        const int h = 3;
        Put(s, h, 0, "Št"); Put(s, h, 1, "Odsek / MM"); Put(s, h, 2, "Kol."); Put(s, h, 3, "Zy");
        for (var c = 0; c < nCyc; c++) Put(s, h, 4 + c, form.Cycles[c]);
        Put(s, h, cL, "∑L/n"); Put(s, h, cAvgL, "Avg L"); Put(s, h, cT, "t");
        // The second header row labels only the ∑L/n and Avg L columns, because the ti aggregates
        // sit there on each section's ti line; those two columns are therefore left unmerged
        // below.
        Put(s, h + 1, cL, "∑ti/n"); Put(s, h + 1, cAvgL, "Avg ti");
        MergeV(s, 0, h); MergeV(s, 1, h); MergeV(s, 2, h); MergeV(s, 3, h); MergeV(s, cT, h);
        for (var c = 0; c < nCyc; c++) MergeV(s, 4 + c, h);
        HeaderStyle(Rng(s, 0, h, last, h + 1));

        // Rows 0–2 hold the title, the summary line and a gap, rows 3–4 the header, so the first
        // section starts at row 5 and each takes four rows.
        var row = h + 2;
        foreach (var sec in form.Rows)
        {
            Put(s, row, 0, sec.Section.Order + 1);
            Put(s, row, 1, sec.Section.Name);
            Put(s, row, 2, sec.Section.DefaultQuantity);
            Put(s, row, 3, "L");
            // CellsByCycle is indexed by cycle position and must have at least one entry per
            // cycle; a null entry leaves that cycle blank.
            for (var c = 0; c < nCyc; c++) if (sec.CellsByCycle[c] is { } cell) Put(s, row, 4 + c, cell.L);
            // Avg L is rounded up to a whole number, so 97.2 shows as 98.
            Put(s, row, cL, sec.SumL); Put(s, row, cAvgL, Math.Ceiling(sec.AvgL)); Put(s, row, cT, Hm(sec.NormalTimeSeconds));

            Put(s, row + 1, 3, "m");
            for (var c = 0; c < nCyc; c++) if (sec.CellsByCycle[c] is { } cell) Put(s, row + 1, 4 + c, cell.M);
            Put(s, row + 1, cL, sec.Count);

            Put(s, row + 2, 3, "ti");
            for (var c = 0; c < nCyc; c++) if (sec.CellsByCycle[c] is { } cell) Put(s, row + 2, 4 + c, Hm(cell.TiSeconds));
            Put(s, row + 2, cL, Hm(sec.SumTiSeconds)); Put(s, row + 2, cAvgL, Hm(sec.AvgTiSeconds));

            // F line: the Odsek column carries the measurement point, F per cycle, the count under ∑L/n
            Put(s, row + 3, 1, sec.Section.MeasurementPoint);
            Put(s, row + 3, 3, "F");
            for (var c = 0; c < nCyc; c++) if (sec.CellsByCycle[c] is { } cell) Put(s, row + 3, 4 + c, Hm(cell.FSeconds));
            Put(s, row + 3, cL, sec.Count);

            // Št, Kol. and t span all four lines; Odsek spans only L, m and ti so the F line's
            // measurement point stays in its own cell; Avg L covers the L and m lines and Avg ti
            // the ti and F lines.
            Merge(s, 0, row, 0, row + 3);
            Merge(s, 2, row, 2, row + 3);
            Merge(s, cT, row, cT, row + 3);
            Merge(s, 1, row, 1, row + 2);
            Merge(s, cAvgL, row, cAvgL, row + 1);
            Merge(s, cAvgL, row + 2, cAvgL, row + 3);

            Rng(s, 0, row, 3, row + 3).Style.Fill.BackgroundColor = Sum;
            Rng(s, cL, row, cT, row + 3).Style.Fill.BackgroundColor = Sum;
            row += 4;
        }

        // The label is merged across every column up to Avg L and right-aligned so it sits against
        // the total in the t column; with 3 cycles that is columns 0–8 and the total in 9.
        Put(s, row, 0, "∑tg [HM]:");
        Merge(s, 0, row, cAvgL, row);
        var sumRange = Rng(s, 0, row, cAvgL, row);
        sumRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
        sumRange.Style.Font.Bold = true;
        Put(s, row, cT, Hm(form.TotalNormalTimeSeconds)).Style.Font.Bold = true;

        // Centering stops at row - 1 so the total row keeps the right alignment set above, while
        // the border range includes it.
        Rng(s, 0, h, last, row - 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        Rng(s, 0, h, last, row - 1).Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
        Border(Rng(s, 0, h, last, row));

        // Column takes a 1-based index, so Column(1) is Št, the cycle columns start at 5 for
        // 0-based column 4, and the aggregates use cL + 1, cAvgL + 1 and cT + 1.
        s.Column(1).Width = 5;
        s.Column(2).Width = 22;
        s.Column(3).Width = 6;
        s.Column(4).Width = 4;
        for (var c = 0; c < nCyc; c++) s.Column(5 + c).Width = 6;
        s.Column(cL + 1).Width = 8; s.Column(cAvgL + 1).Width = 8; s.Column(cT + 1).Width = 8;
    }

    private static void BuildDataSheet(IXLWorksheet s, Z2Analysis analysis, Z2FormModel form, IReadOnlyList<Z2SectionResult> results)
    {
        var columns = form.Parameters;
        // Eight fixed columns followed by one per form parameter; a parameter tied to a section
        // gets that section's name appended, and a SectionId not found among the analysis sections
        // falls back to the bare label.
        var headers = new[] { "Št", "Odsek", "MM", "Cikel", "L", "m", "ti [HM]", "F [HM]" }
            .Concat(columns.Select(p =>
            {
                if (p.SectionId is { } sid && analysis.Sections.FirstOrDefault(x => x.Id == sid) is { } sec)
                    return Z2ParameterLabel.Full(p) + " – " + sec.Name;
                return Z2ParameterLabel.Full(p);
            }))
            .ToArray();
        for (var i = 0; i < headers.Length; i++) Put(s, 0, i, headers[i]);
        HeaderStyle(Rng(s, 0, 0, headers.Length - 1, 0));

        var row = 1;
        // One row per existing cell, grouped by section and ordered by cycle within it; a cycle
        // with no cell produces no row.
        foreach (var sec in form.Rows)
            for (var c = 0; c < form.Cycles.Count; c++)
                if (sec.CellsByCycle[c] is { } cell)
                {
                    Put(s, row, 0, sec.Section.Order + 1);
                    Put(s, row, 1, sec.Section.Name);
                    Put(s, row, 2, sec.Section.MeasurementPoint);
                    Put(s, row, 3, form.Cycles[c]);
                    Put(s, row, 4, cell.L);
                    Put(s, row, 5, cell.M);
                    Put(s, row, 6, Hm(cell.TiSeconds));
                    Put(s, row, 7, Hm(cell.FSeconds));
                    // A value is written only when the parameter belongs to this section and the
                    // cell holds a value for it, at column 8 + k to line up with its header;
                    // otherwise the cell stays blank.
                    for (var k = 0; k < columns.Count; k++)
                        if (sec.Parameters.Any(x => x.Id == columns[k].Id) && cell.ParameterValues.TryGetValue(columns[k].Id, out var v))
                            Put(s, row, 8 + k, v);
                    row++;
                }
        // With no cells row is still 1, so the border covers only the header row.
        Border(Rng(s, 0, 0, headers.Length - 1, row - 1));

        // Skips one blank row between the cell table and the results title.
        row++;
        var title = Put(s, row, 0, "Rezultati po odseku");
        title.Style.Font.Bold = true; title.Style.Font.FontColor = Head; title.Style.Font.FontSize = 12;
        row++;
        var rh = new[] { "Št", "Odsek", "Meritve", "Povp. L", "Povp. ti/kos [HM]", "Normalni čas [HM]", "ε %" };
        for (var i = 0; i < rh.Length; i++) Put(s, row, i, rh[i]);
        HeaderStyle(Rng(s, 0, row, rh.Length - 1, row));
        var rowsTop = row;
        // Results are ordered by their own Ordinal, independent of the order of form.Rows.
        foreach (var r in results.OrderBy(x => x.Ordinal))
        {
            row++;
            Put(s, row, 0, r.Ordinal); Put(s, row, 1, r.Name); Put(s, row, 2, r.MeasurementCount);
            Put(s, row, 3, Math.Ceiling(r.AvgPerformance));
            Put(s, row, 4, Hm(r.AvgTimePerUnitSeconds)); Put(s, row, 5, Hm(r.NormalTimePerUnitSeconds));
            // ε is shown as a percentage with one decimal, so 0.0734 becomes 7.3.
            Put(s, row, 6, Math.Round(r.Epsilon * 100, 1));
        }
        // The border runs from the results header down to the last result row, or covers the
        // header alone when there are no results.
        Border(Rng(s, 0, rowsTop, rh.Length - 1, row));

        // These 1-based indexes map to Odsek (2), MM (3), and Cikel, L, m and ti [HM] (4–7).
        s.Column(2).Width = 20; s.Column(3).Width = 8;
        for (var i = 4; i <= 7; i++) s.Column(i).Width = 16;
    }
}
