/*
 * Renders a localized HTML table in which every present cell carries one toggle button per layer,
 * and raises OnToggle with the layer, the cell's flat index and the wanted state when a button is
 * clicked. OnParametersSet filters Groups into _valid, which BuildRenderTree, StartsGroup and
 * CellLabel all read to draw the caption row, mark group boundaries and name cells. Each row's
 * cells are laid out left to right with clipped spans, and placeholder cells pad rows whose
 * present cells do not cover every column. Button state comes only from Layers, so a button flips
 * only after the parent applies the toggle and passes new arrays back in.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using CyteMex.UI.Services;

namespace CyteMex.UI.Components.Kim;

/// <summary>
/// A grid whose columns are the questions it asks: an optional row of group captions above the
/// column headings, an optional lead row, the rows themselves and a footer repeating each column's
/// text. Each cell holds one toggle per layer, labelled with what it fills in.
/// </summary>
public class KimGrid : ComponentBase
{
    /// <summary>The corner cell's heading. Null: an empty corner cell.</summary>
    [Parameter] public string? CornerKey { get; set; }

    /// <summary>The field the grid stands for. Null: the last segment of <see cref="KeyPrefix"/>.</summary>
    [Parameter] public string? Field { get; set; }

    /// <summary>Number of rows rendered.</summary>
    [Parameter, EditorRequired] public int Rows { get; set; }

    /// <summary>
    /// Number of columns, and also the row stride of every layer's flat array, so a cell's index is
    /// row * Cols + col.
    /// </summary>
    [Parameter, EditorRequired] public int Cols { get; set; }

    /// <summary>Whether a cell exists. Null: all present.</summary>
    [Parameter] public Func<int, int, bool>? HasCell { get; set; }

    /// <summary>Points per cell; a non-finite value means none.</summary>
    [Parameter] public Func<int, int, double>? Points { get; set; }

    /// <summary>Heading of a lead row of empty cells. Null: none.</summary>
    [Parameter] public string? LeadKey { get; set; }

    /// <summary>One key per grid row, overriding <c>"{KeyPrefix}.row.{N}"</c>.</summary>
    [Parameter] public IReadOnlyList<string>? RowKeys { get; set; }

    /// <summary>
    /// The number of the first printed row; <c>Math.Max(0, …)</c> keeps it non-negative.
    /// </summary>
    [Parameter] public int FirstRow { get; set; }

    /// <summary>An image shown before a row's label. Null or empty: none.</summary>
    [Parameter] public Func<int, string?>? RowImage { get; set; }

    /// <summary>How many columns a cell stretches across. Null: no cell stretches.</summary>
    [Parameter] public Func<int, int, int>? Span { get; set; }

    /// <summary>A mark for a cell, beside its toggles. Null or empty: none.</summary>
    [Parameter] public Func<int, int, string?>? Mark { get; set; }

    /// <summary>Renders the grid as missing.</summary>
    [Parameter] public bool Missing { get; set; }

    /// <summary>Prefix of the column, row and note keys.</summary>
    [Parameter, EditorRequired] public string KeyPrefix { get; set; } = "";

    /// <summary>
    /// Key of the legend above the table; the same text is the table's aria-label.
    /// </summary>
    [Parameter, EditorRequired] public string TitleKey { get; set; } = "";

    /// <summary>One flat array per layer, indexed row * Cols + col.</summary>
    [Parameter, EditorRequired] public IReadOnlyList<bool[]> Layers { get; set; } = [];

    /// <summary>What a layer's toggle reads as. Absent: the cell's points.</summary>
    [Parameter] public IReadOnlyList<string> LayerLabels { get; set; } = [];

    /// <summary>Where a group caption spans several columns.</summary>
    [Parameter] public IReadOnlyList<KimGridGroup> Groups { get; set; } = [];

    /// <summary>Keys, beneath <see cref="KeyPrefix"/>, of the notes printed below the grid.</summary>
    [Parameter] public IReadOnlyList<string> Notes { get; set; } = [];

    /// <summary>Setting or cancelling one toggle: its layer, cell index and new state.</summary>
    [Parameter] public EventCallback<(int Layer, int Index, bool On)> OnToggle { get; set; }

    /// <summary>
    /// Resolves every heading, caption, note and label key; its F method formats the spoken row
    /// number.
    /// </summary>
    [Inject] private LocService Loc { get; set; } = null!;

    /// <summary>The groups usable on this grid — in columns present, not past the last, apart from one another.</summary>
    private List<KimGridGroup> _valid = [];

    /// <summary>
    /// Rebuilds the usable groups on every parameter change, so StartsGroup and the caption row
    /// never see groups from earlier parameters.
    /// </summary>
    protected override void OnParametersSet()
    {
        _valid = [];
        foreach (var g in Groups)
        {
            // Drops groups that start before column 0, run backwards or end past the last column.
            if (g.From < 0 || g.From > g.To || g.To >= Cols) continue;
            // Closed ranges overlap when each starts no later than the other ends, so the first
            // group in Groups order wins. With Cols = 5 and groups 0–1, 1–3 and 2–4, the first is
            // kept, 1–3 is dropped because it shares column 1, and 2–4 is kept.
            if (_valid.Any(v => g.From <= v.To && v.From <= g.To)) continue;
            _valid.Add(g);
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "kim-grid " + (Missing ? "kim-missing" : ""));
        builder.AddAttribute(2, "data-field", FieldName);
        // A null value leaves the attribute out, so data-missing appears only on a missing grid.
        builder.AddAttribute(3, "data-missing", Missing ? "true" : null);

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "kim-legend");
        builder.AddContent(6, Loc[TitleKey]);
        builder.CloseElement();

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "kim-grid-wrap");
        builder.OpenElement(9, "table");
        builder.AddAttribute(10, "class", "kim-grid-table");
        builder.AddAttribute(11, "aria-label", Loc[TitleKey]);

        builder.OpenElement(12, "thead");
        // The caption row exists only when some group is valid; the corner then spans both header
        // rows, otherwise it sits in the heading row alone.
        if (_valid.Count > 0)
        {
            builder.OpenElement(13, "tr");
            builder.AddContent(14, Corner(2));
            for (var col = 0; col < Cols; col++)
            {
                var current = col;
                var group = _valid.FirstOrDefault(x => x.From == current);
                // Only columns outside every group reach here, because columns inside a group are
                // jumped over below.
                if (group is null)
                {
                    builder.AddMarkupContent(15, "<td class=\"kim-grid-nogroup\"></td>");
                    continue;
                }

                builder.OpenElement(16, "th");
                builder.AddAttribute(17, "colspan", group.To - group.From + 1);
                builder.AddAttribute(18, "scope", "colgroup");
                builder.AddAttribute(19, "class", "kim-grid-group kim-grid-groupstart");
                builder.AddAttribute(20, "data-group", group.CaptionKey);
                builder.AddContent(21, Loc[group.CaptionKey]);
                if (group.UnitKey is not null)
                {
                    builder.OpenElement(22, "span");
                    builder.AddAttribute(23, "class", "kim-grid-unit");
                    builder.AddContent(24, Loc[group.UnitKey]);
                    builder.CloseElement();
                }
                builder.CloseElement();
                // The loop's increment then moves to the column after the group, so each column is
                // covered exactly once in this row.
                col = group.To;
            }
            builder.CloseElement();
        }

        builder.OpenElement(25, "tr");
        // Corner(null) gives no rowspan, which is left out of the markup.
        if (_valid.Count == 0) builder.AddContent(26, Corner(null));
        for (var col = 0; col < Cols; col++)
        {
            builder.OpenElement(27, "th");
            builder.AddAttribute(28, "scope", "col");
            builder.AddAttribute(29, "class", "kim-grid-col " + (StartsGroup(col) ? "kim-grid-groupstart" : ""));
            builder.AddContent(30, Loc[$"{KeyPrefix}.col.{col}"]);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(31, "tbody");
        // The lead row shows a dash in every column and has no toggles.
        if (LeadKey is not null)
        {
            builder.OpenElement(32, "tr");
            builder.AddAttribute(33, "class", "kim-grid-lead");
            builder.OpenElement(34, "th");
            builder.AddAttribute(35, "scope", "row");
            builder.AddAttribute(36, "class", "kim-grid-rowhead");
            builder.AddContent(37, Loc[LeadKey]);
            builder.CloseElement();
            for (var col = 0; col < Cols; col++)
            {
                builder.OpenElement(38, "td");
                builder.AddAttribute(39, "class", "kim-grid-cell " + (StartsGroup(col) ? "kim-grid-groupstart" : ""));
                builder.AddMarkupContent(40, "<span class=\"kim-grid-none\" aria-hidden=\"true\">–</span>");
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        for (var shown = 0; shown < Rows; shown++)
        {
            // A negative FirstRow is treated as 0. With FirstRow = 3 and Rows = 2, rows 3 and 4
            // are drawn and their indices start at 3 * Cols.
            var row = Math.Max(0, FirstRow) + shown;
            // RowKeys is indexed by displayed position, not by row number; past its end the key
            // falls back to the row number.
            var rowKey = RowKeys is not null && shown < RowKeys.Count ? RowKeys[shown] : $"{KeyPrefix}.row.{row}";
            // The number of placeholder cells this row may add. With Cols = 4, present cells at
            // column 0 (span 2) and column 3, Covered gives 3, so gaps is 1. Absent column 1 takes
            // the one placeholder, absent column 2 gets nothing, and the row ends at exactly four
            // columns.
            var gaps = Cols - Covered(row);
            var filled = 0;

            builder.OpenElement(41, "tr");
            builder.AddAttribute(42, "data-row", row);

            builder.OpenElement(43, "th");
            builder.AddAttribute(44, "scope", "row");
            builder.AddAttribute(45, "class", "kim-grid-rowhead");
            var image = RowImage?.Invoke(row);
            if (!string.IsNullOrEmpty(image))
            {
                builder.OpenElement(46, "img");
                builder.AddAttribute(47, "class", "kim-grid-rowimg");
                builder.AddAttribute(48, "src", image);
                builder.AddAttribute(49, "srcset", image + " 2x");
                builder.AddAttribute(50, "alt");
                builder.CloseElement();
            }
            builder.OpenElement(51, "span");
            builder.AddAttribute(52, "class", "kim-grid-rowtext");
            builder.AddContent(53, Loc[rowKey]);
            builder.CloseElement();
            builder.CloseElement();

            for (var col = 0; col < Cols; col++)
            {
                // Uses the real row number, so the index stays tied to the row even when FirstRow
                // skips earlier rows.
                var index = row * Cols + col;
                if (Exists(row, col))
                {
                    // Once the row already fills Cols columns, further present cells are not
                    // drawn.
                    if (filled >= Cols) continue;

                    // The visual column this cell starts in, which differs from col once an
                    // earlier cell spans; it decides the group boundary and the label.
                    var first = filled;
                    // Clipped to the columns left. With Cols = 4, filled = 3 and a span of 3, the
                    // cell spans 1.
                    var span = Math.Min(SpanOf(row, col), Cols - filled);
                    filled += span;
                    var mark = MarkOf(row, col);

                    builder.OpenElement(54, "td");
                    builder.AddAttribute(55, "colspan", span > 1 ? span : (int?)null);
                    builder.AddAttribute(56, "class", "kim-grid-cell " + (StartsGroup(first) ? "kim-grid-groupstart" : ""));
                    // A separate points badge is shown only when the buttons carry layer labels;
                    // without labels, CellText already puts the points on each button.
                    if (HasPoints(row, col) && LayerLabels.Count > 0)
                    {
                        builder.OpenElement(57, "span");
                        builder.AddAttribute(58, "class", "kim-grid-points");
                        // HasPoints has already found Points to be non-null and finite here.
                        builder.AddContent(59, KimMethodScore.Points(Points!(row, col)));
                        builder.CloseElement();
                    }

                    for (var l = 0; l < Layers.Count; l++)
                    {
                        // A per-iteration copy, because the lambda below would otherwise capture
                        // the single loop variable and see its final value.
                        var layer = l;
                        // A layer array shorter than the index reads as off instead of throwing.
                        var on = index < Layers[layer].Length && Layers[layer][index];
                        builder.OpenElement(60, "button");
                        builder.AddAttribute(61, "type", "button");
                        builder.AddAttribute(62, "class", "kim-cell " + (on ? "selected" : ""));
                        builder.AddAttribute(63, "data-layer", layer);
                        builder.AddAttribute(64, "data-index", index);
                        builder.AddAttribute(65, "aria-pressed", on ? "true" : "false");
                        builder.AddAttribute(66, "aria-label", CellLabel(shown, row, col, layer, first, span, mark));
                        // The callback asks for the opposite of the state seen at this render.
                        builder.AddAttribute(67, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                            () => OnToggle.InvokeAsync((layer, index, !on))));
                        builder.AddContent(68, CellText(row, col, layer));
                        if (mark is not null)
                        {
                            builder.OpenElement(69, "sup");
                            builder.AddAttribute(70, "class", "kim-cell-mark");
                            builder.AddContent(71, mark);
                            builder.CloseElement();
                        }
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                else if (gaps > 0)
                {
                    var first = filled;
                    filled++;
                    gaps--;
                    builder.OpenElement(72, "td");
                    builder.AddAttribute(73, "class", "kim-grid-cell " + (StartsGroup(first) ? "kim-grid-groupstart" : ""));
                    builder.AddMarkupContent(74, "<span class=\"kim-grid-none\" aria-hidden=\"true\">–</span>");
                    builder.CloseElement();
                }
            }
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(75, "tfoot");
        builder.OpenElement(76, "tr");
        builder.AddAttribute(77, "class", "kim-grid-colfoot");
        builder.AddAttribute(78, "aria-hidden", "true");
        // Blank cell under the row-heading column, so the column texts line up with the columns
        // above.
        builder.AddMarkupContent(79, "<td></td>");
        for (var col = 0; col < Cols; col++)
        {
            builder.OpenElement(80, "td");
            builder.AddAttribute(81, "class", "kim-grid-colfoot-cell " + (StartsGroup(col) ? "kim-grid-groupstart" : ""));
            builder.AddContent(82, Loc[$"{KeyPrefix}.col.{col}"]);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        foreach (var note in Notes)
        {
            builder.OpenElement(83, "p");
            builder.AddAttribute(84, "class", "kim-note");
            // Note keys are relative to KeyPrefix, joined with a dot.
            builder.AddContent(85, Loc[KeyPrefix + "." + note]);
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Without a dot, LastIndexOf returns -1 and the whole prefix is used; "kim.a.b" gives "b".
    /// </summary>
    private string FieldName => Field ?? KeyPrefix[(KeyPrefix.LastIndexOf('.') + 1)..];

    /// <summary>The corner cell, spanning <paramref name="rowspan"/> header rows when given.</summary>
    private RenderFragment Corner(int? rowspan)
    {
        // With a key, the corner is a column heading; without one, it is an empty cell. Sequence
        // numbers start again at 0 because the fragment is its own region.
        var key = CornerKey;
        if (key is not null)
        {
            return builder =>
            {
                builder.OpenElement(0, "th");
                builder.AddAttribute(1, "rowspan", rowspan);
                builder.AddAttribute(2, "scope", "col");
                builder.AddAttribute(3, "class", "kim-grid-desc");
                builder.AddContent(4, Loc[key]);
                builder.CloseElement();
            };
        }

        return builder =>
        {
            builder.OpenElement(5, "td");
            builder.AddAttribute(6, "rowspan", rowspan);
            builder.AddAttribute(7, "class", "kim-grid-desc");
            builder.CloseElement();
        };
    }

    /// <summary>
    /// Marks the first column of a valid group, so heading, body and footer cells there get the
    /// boundary class.
    /// </summary>
    private bool StartsGroup(int col) => _valid.Any(g => g.From == col);

    /// <summary>Points is a total function and NaN marks the absence, not a maximum.</summary>
    private bool HasPoints(int row, int col) => Points is not null && double.IsFinite(Points(row, col));

    /// <summary>
    /// Uses the layer's label when there is one. Otherwise it shows the points, an empty string
    /// when there is no Points function, or a dash when the value is not finite.
    /// </summary>
    private string CellText(int row, int col, int layer) => layer < LayerLabels.Count
        ? LayerLabels[layer]
        : Points is null ? "" : HasPoints(row, col) ? KimMethodScore.Points(Points(row, col)) : "–";

    /// <summary>
    /// Turns an empty mark into null, so callers test only for null.
    /// </summary>
    private string? MarkOf(int row, int col)
    {
        var m = Mark?.Invoke(row, col);
        return string.IsNullOrEmpty(m) ? null : m;
    }

    /// <summary>
    /// With no HasCell function, every cell exists.
    /// </summary>
    private bool Exists(int row, int col) => HasCell is null || HasCell(row, col);

    /// <summary>
    /// A missing Span function, or a value below 1, counts as one column.
    /// </summary>
    private int SpanOf(int row, int col) => Math.Max(1, Span?.Invoke(row, col) ?? 1);

    /// <summary>How many columns one row's existing cells cover.</summary>
    private int Covered(int row)
    {
        // Clips spans exactly as the render loop does, so that gaps in BuildRenderTree matches
        // what the loop will actually fill.
        var covered = 0;
        for (var col = 0; col < Cols && covered < Cols; col++)
        {
            if (Exists(row, col)) covered += Math.Min(SpanOf(row, col), Cols - covered);
        }

        return covered;
    }

    /// <summary>
    /// The spoken name is the 1-based displayed row, then the caption of the group holding the
    /// first column, then the column heading or range, then the layer label or the points, then the
    /// mark. With shown = 0, first = 1 and span = 2, it reads row 1, then column 1 to column 2.
    /// </summary>
    private string CellLabel(int shown, int row, int col, int layer, int first, int span, string? mark)
    {
        var g = _valid.FirstOrDefault(g => first >= g.From && first <= g.To);
        // Keeps the range end inside the grid, so no heading key past the last column is looked
        // up.
        var last = Math.Min(first + span - 1, Cols - 1);
        var where = Loc[$"{KeyPrefix}.col.{first}"] + (last > first ? " – " + Loc[$"{KeyPrefix}.col.{last}"] : "");
        var place = Loc.F("kim.grid.row", shown + 1) + ", " + (g is null ? "" : Loc[g.CaptionKey] + " ") + where;
        var value = layer < LayerLabels.Count ? place + ", " + LayerLabels[layer]
            : HasPoints(row, col) ? place + ", " + KimMethodScore.Points(Points!(row, col))
            : place;
        return mark is null ? value : value + " " + mark;
    }
}
