/*
 * Renders a modal dialog that turns pasted tabular text into new plan-time points, with a preview
 * before they are added. Each text change re-splits the text into rows, guesses whether the first
 * row is a header, and resets the per-column mapping. Toggling the header checkbox or changing one
 * column's target only rebuilds the preview from the existing rows and mapping. The add button
 * passes the rows that produced a point to OnAdd. Cancelling only invokes OnClose.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Soltelix.Core.PlanTime;
using CyteMex.UI.Services;

namespace CyteMex.UI.Components.PlanTime;

public class PlanTimePasteDialog : ComponentBase
{
    [Inject] private LocService Loc { get; set; } = null!;
    /// <summary>
    /// The default instance keeps the render code from hitting null before the parent supplies the
    /// document.
    /// </summary>
    [Parameter, EditorRequired] public PlanTimeDocument Doc { get; set; } = new();
    [Parameter] public EventCallback<List<PlanTimePoint>> OnAdd { get; set; }
    [Parameter] public EventCallback OnClose { get; set; }

    /// <summary>
    /// Raw pasted text, kept so the textarea binding can show it back.
    /// </summary>
    private string _text = "";
    /// <summary>
    /// Whether the first row is treated as a header; guessed by Reparse and overridable by the
    /// checkbox.
    /// </summary>
    private bool _header;

    /// <summary>Rozřezaná tabulka.</summary>
    private List<string[]> _rows = new();

    /// <summary>Účel sloupce: přeskočit / čas / parametr / poznámka.</summary>
    private List<PlanTimePasteTarget> _mapping = new();

    /// <summary>
    /// Preview rows rebuilt by Rebuild; each row carries either a point or an error, plus its line
    /// number.
    /// </summary>
    private List<PlanTimePasteRow> _built = new();

    /// <summary>
    /// Counts rows without an error; it drives both the add button's label and its disabled state.
    /// </summary>
    private int GoodCount => _built.Count(r => r.Error == null);

    /// <summary>
    /// Sequence numbers are fixed per source position, as Blazor's diffing expects, so loop bodies
    /// reuse the same numbers on every iteration.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sdd-modal-backdrop");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "sdd-modal plantime-paste-dialog");
        builder.AddAttribute(4, "role", "dialog");
        builder.AddAttribute(5, "aria-modal", "true");
        builder.AddAttribute(6, "aria-labelledby", "plantime-paste-title");

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "id", "plantime-paste-title");
        builder.AddAttribute(9, "class", "sdd-modal-title");
        builder.AddContent(10, Loc["plantime.paste.title"]);
        builder.CloseElement();

        builder.OpenElement(11, "p");
        builder.AddAttribute(12, "class", "sdd-modal-text plantime-paste-hint");
        builder.AddContent(13, Loc["plantime.paste.hint"]);
        builder.CloseElement();

        builder.OpenElement(14, "textarea");
        builder.AddAttribute(15, "id", "plantime-paste-text");
        builder.AddAttribute(16, "class", "mma-input plantime-paste-text");
        builder.AddAttribute(17, "rows", "5");
        // Value, binder and SetUpdatesAttributeName together form a two-way binding, so every
        // keystroke runs Reparse rather than waiting for blur.
        builder.AddAttribute(18, "value", BindConverter.FormatValue(_text));
        builder.AddAttribute(19, "oninput", EventCallback.Factory.CreateBinder(this, value =>
        {
            _text = value;
            Reparse();
        }, _text));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();

        // The header checkbox and column mapping appear only once the text produced at least one
        // row.
        if (_rows.Count > 0)
        {
            builder.OpenElement(20, "label");
            builder.AddAttribute(21, "class", "plantime-paste-headerlabel");
            builder.OpenElement(22, "input");
            builder.AddAttribute(23, "type", "checkbox");
            builder.AddAttribute(24, "class", "mma-check plantime-paste-header");
            builder.AddAttribute(25, "checked", _header);
            // Any event value that is not a boolean true counts as unchecked.
            builder.AddAttribute(26, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                e => SetHeader(e.Value is bool on && on)));
            builder.CloseElement();
            builder.OpenElement(27, "span");
            builder.AddContent(28, Loc["plantime.paste.header"]);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "class", "plantime-paste-mapping");
            // One selector per mapped column; after Reparse the mapping has as many entries as the
            // widest row has cells.
            for (var i = 0; i < _mapping.Count; i++)
            {
                // Copying the loop index gives each lambda its own column; capturing i directly
                // would make every selector act on the final value.
                var col = i;
                builder.OpenElement(31, "label");
                builder.AddAttribute(32, "class", "plantime-field");
                builder.OpenElement(33, "span");
                builder.AddContent(34, Loc.F("plantime.paste.column", col + 1));
                // The header text is appended only when a header is on and the first row actually
                // has a non-empty cell for this column, since ragged rows can be shorter than the
                // mapping.
                builder.AddContent(35, _header && col < _rows[0].Length && _rows[0][col].Length > 0
                    ? ": " + _rows[0][col]
                    : "");
                builder.CloseElement();

                builder.OpenElement(36, "select");
                builder.AddAttribute(37, "class", "mma-input plantime-paste-map");
                builder.AddAttribute(38, "data-col", col);
                // MapValue yields the option value of the current target, and parameter ids are
                // written in the Guid form that SetMap parses back.
                builder.AddAttribute(39, "value", BindConverter.FormatValue(MapValue(col)));
                builder.AddAttribute(40, "onchange", EventCallback.Factory.CreateBinder(this,
                    value => SetMap(col, value), MapValue(col)));
                builder.SetUpdatesAttributeName("value");

                builder.OpenElement(41, "option");
                builder.AddAttribute(42, "value", "skip");
                builder.AddContent(43, Loc["plantime.paste.skip"]);
                builder.CloseElement();

                builder.OpenElement(44, "option");
                builder.AddAttribute(45, "value", "time");
                builder.AddContent(46, Loc.F("plantime.points.time", PlanTimeUnits.Short(Doc.Header.DisplayUnit)));
                builder.CloseElement();

                // Only parameters without a formula are offered as targets.
                foreach (var p in Doc.Parameters.Where(x => !PlanTimePlanner.HasFormula(Doc, x.Id)))
                {
                    builder.OpenElement(47, "option");
                    builder.AddAttribute(48, "value", p.Id);
                    builder.AddContent(49, p.Name);
                    builder.AddContent(50, p.Unit.Length > 0 ? " (" + p.Unit + ")" : "");
                    builder.CloseElement();
                }

                builder.OpenElement(51, "option");
                builder.AddAttribute(52, "value", "note");
                builder.AddContent(53, Loc["plantime.points.note"]);
                builder.CloseElement();

                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        if (_built.Count == 0)
        {
            builder.OpenElement(54, "p");
            builder.AddAttribute(55, "class", "sdd-modal-text mma-empty-hint plantime-paste-empty");
            builder.AddContent(56, Loc["plantime.paste.empty"]);
            builder.CloseElement();
        }
        else
        {
            // Preview cells read parameter values through the planner's lookup for this document;
            // a missing value renders as an empty cell.
            var values = PlanTimePlanner.Values(Doc);
            builder.OpenElement(57, "div");
            builder.AddAttribute(58, "class", "plantime-scroll");
            builder.OpenElement(59, "table");
            builder.AddAttribute(60, "class", "plantime-table plantime-paste-preview");

            builder.OpenElement(61, "thead");
            builder.OpenElement(62, "tr");
            builder.OpenElement(63, "th");
            builder.AddContent(64, "#");
            builder.CloseElement();
            builder.OpenElement(65, "th");
            builder.AddContent(66, Loc.F("plantime.points.time", PlanTimeUnits.Short(Doc.Header.DisplayUnit)));
            builder.CloseElement();
            foreach (var p in Doc.Parameters)
            {
                builder.OpenElement(67, "th");
                builder.AddContent(68, p.Name);
                builder.AddContent(69, " ");
                builder.AddContent(70, p.Unit.Length > 0 ? "(" + p.Unit + ")" : "");
                builder.CloseElement();
            }
            builder.OpenElement(71, "th");
            builder.AddContent(72, Loc["plantime.points.note"]);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(73, "tbody");
            foreach (var row in _built)
            {
                builder.OpenElement(74, "tr");
                builder.AddAttribute(75, "data-line", row.Line);
                builder.AddAttribute(76, "class", row.Error == null ? "" : "plantime-paste-bad");
                builder.OpenElement(77, "td");
                builder.AddContent(78, row.Line);
                builder.CloseElement();

                var point = row.Point;
                if (point != null)
                {
                    builder.OpenElement(79, "td");
                    // Times are shown in the document's display unit.
                    builder.AddContent(80, Num(PlanTimeUnits.ToUnit(point.TimeSeconds, Doc.Header.DisplayUnit)));
                    builder.CloseElement();
                    foreach (var p in Doc.Parameters)
                    {
                        builder.OpenElement(81, "td");
                        var value = values.Value(point, p.Id);
                        builder.AddContent(82, value.HasValue ? Num(value.Value) : "");
                        builder.CloseElement();
                    }
                    builder.OpenElement(83, "td");
                    builder.AddContent(84, point.Note);
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(85, "td");
                    // Spans the time column, every parameter column and the note column, so an
                    // invalid row keeps the table aligned with only its line number beside the
                    // reason.
                    builder.AddAttribute(86, "colspan", Doc.Parameters.Count + 2);
                    builder.AddAttribute(87, "class", "plantime-paste-reason");
                    builder.AddContent(88, Reason(row.Error));
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(89, "div");
        builder.AddAttribute(90, "class", "sdd-modal-actions");
        builder.OpenElement(91, "button");
        builder.AddAttribute(92, "type", "button");
        builder.AddAttribute(93, "class", "mma-btn plantime-paste-cancel");
        builder.AddAttribute(94, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClose));
        builder.AddContent(95, Loc["plantime.cancel"]);
        builder.CloseElement();
        builder.OpenElement(96, "button");
        builder.AddAttribute(97, "type", "button");
        builder.AddAttribute(98, "class", "mma-btn mma-btn-primary plantime-paste-add");
        // With no error-free row the add button is disabled.
        builder.AddAttribute(99, "disabled", GoodCount == 0);
        builder.AddAttribute(100, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Add));
        builder.AddContent(101, Loc.F("plantime.take.add", GoodCount));
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Runs on every text change and overwrites any header choice or column mapping the user made
    /// earlier.
    /// </summary>
    private void Reparse()
    {
        _rows = PlanTimePaste.Parse(_text);
        _header = PlanTimePaste.HasHeader(_rows);
        // Rows may have different lengths; the widest one sets the number of columns. An empty
        // paste gives zero columns.
        var cols = _rows.Count == 0 ? 0 : _rows.Max(r => r.Length);
        // When a header is detected, its cells are passed so the default mapping can use them;
        // otherwise null is passed.
        _mapping = PlanTimePaste.DefaultMapping(Doc, _header ? _rows[0] : null, cols);
        Rebuild();
    }

    /// <summary>
    /// Changes only which rows count as data; the mapping stays as it is.
    /// </summary>
    private void SetHeader(bool on)
    {
        _header = on;
        Rebuild();
    }

    private void SetMap(int col, string value)
    {
        // An index outside the current mapping is ignored. This can happen when the column count
        // has changed since the selector was rendered.
        if (col < 0 || col >= _mapping.Count) return;
        // A value that is not "time" or "note" becomes a parameter target only if it parses as a
        // Guid naming an existing parameter without a formula; anything else falls back to skip.
        _mapping[col] = value switch
        {
            "time" => new PlanTimePasteTarget(PlanTimePasteKind.Time),
            "note" => new PlanTimePasteTarget(PlanTimePasteKind.Note),
            _ when Guid.TryParse(value, out var id) &&
                   Doc.Parameters.Any(p => p.Id == id) &&
                   !PlanTimePlanner.HasFormula(Doc, id) =>
                new PlanTimePasteTarget(PlanTimePasteKind.Parameter, id),
            // „Pozn." a naformulované se separátní sloupec nenabízejí — zůstane přeskočit.
            _ => new PlanTimePasteTarget(PlanTimePasteKind.Skip),
        };
        Rebuild();
    }

    /// <summary>
    /// Inverse of SetMap for display: turns a target back into the option value the selector uses.
    /// </summary>
    private string MapValue(int col) => _mapping[col].Kind switch
    {
        PlanTimePasteKind.Time => "time",
        PlanTimePasteKind.Note => "note",
        PlanTimePasteKind.Parameter => _mapping[col].ParameterId.ToString(),
        _ => "skip",
    };

    private void Rebuild()
    {
        // With the header on, the first row is dropped; otherwise every row is data.
        var body = _header && _rows.Count > 0 ? _rows.Skip(1).ToList() : _rows;

        // Gives the culture's decimal separator as a hint: ',' when the current culture uses a
        // comma, '.' for any other separator.
        var sep = System.Globalization.CultureInfo.CurrentCulture.NumberFormat
            .NumberDecimalSeparator == "," ? ',' : '.';
        // Only cells in columns mapped to time or a parameter are sampled. Note and skipped
        // columns, and cells beyond the mapping, do not affect the decimal guess.
        var dec = PlanTimePaste.InferDecimal(
            body.SelectMany(r => r.Where((_, c) =>
                c < _mapping.Count &&
                (_mapping[c].Kind is PlanTimePasteKind.Time or PlanTimePasteKind.Parameter))),
            sep);

        _built = PlanTimePaste.Build(Doc, body, _mapping, Doc.Header.DisplayUnit, dec);
    }

    /// <summary>
    /// Repeats the GoodCount check so a click that arrives with no good rows adds nothing.
    /// </summary>
    private Task Add()
    {
        if (GoodCount == 0) return Task.CompletedTask;
        // Collects the rows that produced a point.
        var points = _built
            .Where(r => r.Point != null)
            .Select(r => r.Point!)
            .ToList();
        return OnAdd.InvokeAsync(points);
    }

    /// <summary>
    /// Errors of the form "value:x" show the bad-value message with the text after the prefix, e.g.
    /// "value:abc" passes "abc"; any other error shows the bad-time message.
    /// </summary>
    private string Reason(string error) => error.StartsWith("value:", StringComparison.Ordinal)
        ? Loc.F("plantime.paste.badValue", error["value:".Length..])
        : Loc["plantime.paste.badTime"];

    /// <summary>
    /// Shows up to three decimals in the current culture, e.g. 1.23456 gives "1.235", 3 gives "3",
    /// and 2.5 gives "2,5" where the culture uses a comma.
    /// </summary>
    private static string Num(double v) => v.ToString("0.###",
        System.Globalization.CultureInfo.CurrentCulture);
}
