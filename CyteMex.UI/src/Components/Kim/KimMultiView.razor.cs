/*
 * Renders one combined KIM report from many assessments. OnParametersSet fills two shared fields:
 * _summary, built either from the ready-made Rows or from the rows that KimMultiTakeOver.Rows
 * yields for each assessment, and _skipped, the names of assessments that yielded none.
 * BuildRenderTree reads only those two fields. It shows an intro, then either a none message or an
 * optional too-many note with a summary table and a rows table, then the skipped note. Every
 * helper wraps its output in a region, so its own sequence numbers start at 0 without clashing
 * with the caller's.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using CyteMex.UI.Services;
using Soltelix.Core.Kim;

namespace CyteMex.UI.Components.Kim;

/// <summary>
/// Combined KIM EN 1005-5 report over several local RM2 assessments.
/// Takes over the values each RM2 task already computed — snapshot inputs and
/// snapshot factors — and totals them per type, repetition by repetition.
/// Assessments that yield no rows are listed as skipped.
/// </summary>
public class KimMultiView : ComponentBase
{
    /// <summary>The scoped-CSS attribute the component's stylesheet is bound to.</summary>
    private const string Scope = "b-8g3i6x3757";

    /// <summary>Two empty trailing cells, for rows that have no totals per sex.</summary>
    private const string EmptyCells = "<td b-8g3i6x3757></td><td b-8g3i6x3757></td>";

    /// <summary>Above this many rows the report shows a note.</summary>
    private const int ManyRows = 24;

    /// <summary>
    /// Supplies every visible text: the indexer looks up a key, and F formats a key with arguments.
    /// </summary>
    [Inject] private LocService Loc { get; set; } = null!;

    /// <summary>The assessments to report on together.</summary>
    [Parameter] public IReadOnlyList<KimAssessment> Assessments { get; set; } = Array.Empty<KimAssessment>();

    /// <summary>Ready-made rows; when set, they are reported instead of <see cref="Assessments"/>.</summary>
    [Parameter] public IReadOnlyList<KimMultiRow>? Rows { get; set; }

    /// <summary>
    /// Starts as a summary of no rows, so _summary is never null, even before parameters arrive.
    /// </summary>
    private KimMultiSummary _summary = KimMulti.Summarise(Array.Empty<KimMultiRow>(), false);
    private List<string> _skipped = [];

    /// <summary>
    /// Rebuilds _summary and _skipped from scratch each time the parameters are set, so nothing
    /// from an earlier set survives.
    /// </summary>
    protected override void OnParametersSet()
    {
        _skipped = [];
        // Rows wins over Assessments: those are then ignored and nothing is listed as skipped.
        // Summarise gets true for ready-made rows and false for taken-over rows.
        if (Rows is not null)
        {
            _summary = KimMulti.Summarise(Rows, true);
            return;
        }
        var rows = new List<KimMultiRow>();
        // Rows keep the order of the assessments and then of each assessment's own set. A name is
        // listed once per empty assessment, so duplicates repeat.
        foreach (var assessment in Assessments)
        {
            var set = KimMultiTakeOver.Rows(assessment);
            if (set.Count == 0) _skipped.Add(assessment.Name);
            rows.AddRange(set);
        }
        _summary = KimMulti.Summarise(rows, false);
    }

    /// <summary>
    /// Sequence numbers are fixed literals, as Blazor's diffing expects; the summary and rows
    /// tables sit in regions 7 and 9 so their inner numbering can restart at 0.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "kim-multi");
        builder.AddAttribute(2, Scope);
        Paragraph(builder, 3, "kim-multi-intro", Loc["kim.multi.intro"]);

        // With no rows, neither table is drawn, but the skipped note below can still appear.
        if (_summary.Rows.Count == 0)
        {
            Paragraph(builder, 4, "kim-multi-none", Loc["kim.multi.none"]);
        }
        else
        {
            // The note only warns and nothing is cut off: 25 rows gives the note with 25 and still
            // renders all 25, while exactly 24 gives no note.
            if (_summary.Rows.Count > ManyRows)
                Paragraph(builder, 5, "kim-multi-note kim-multi-too-many",
                    Loc.F("kim.multi.tooMany", new object[] { _summary.Rows.Count }));

            Heading(builder, 6, Loc["kim.multi.summary"]);
            builder.OpenRegion(7);
            BuildSummaryTable(builder);
            builder.CloseRegion();

            Heading(builder, 8, Loc["kim.multi.rows"]);
            builder.OpenRegion(9);
            BuildRowsTable(builder);
            builder.CloseRegion();
        }

        // Names are joined with a comma and a space, for example "A, B".
        if (_skipped.Count > 0)
            Paragraph(builder, 10, "kim-multi-note kim-multi-skipped",
                Loc.F("kim.multi.skipped", new object[] { string.Join(", ", _skipped) }));

        builder.CloseElement();
    }

    /// <summary>One line per type with its totals, then the not-assessed rest and the overall total.</summary>
    private void BuildSummaryTable(RenderTreeBuilder builder)
    {
        // Five columns throughout: type, duration, count, then men's and women's totals; the body
        // has one line per type plus an optional not-assessed line, and the footer has the overall
        // total.
        builder.OpenElement(0, "table");
        builder.AddAttribute(1, "class", "kim-multi-table kim-multi-summary");
        builder.AddAttribute(2, Scope);

        builder.OpenElement(3, "thead");
        builder.AddAttribute(4, Scope);
        builder.OpenElement(5, "tr");
        builder.AddAttribute(6, Scope);
        Cell(builder, 7, "th", "col", null, Loc["kim.multi.col.type"]);
        Cell(builder, 8, "th", "col", "num", Loc["kim.multi.col.duration"]);
        Cell(builder, 9, "th", "col", "num", Loc["kim.multi.col.count"]);
        // Each header joins the shared total label and the sex label with a spaced en dash.
        Cell(builder, 10, "th", "col", null, Loc["kim.multi.col.total"] + " – " + Loc["kim.results.men"]);
        Cell(builder, 11, "th", "col", null, Loc["kim.multi.col.total"] + " – " + Loc["kim.results.women"]);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(12, "tbody");
        builder.AddAttribute(13, Scope);
        // The same sequence numbers repeat on every pass of the loop, which Blazor allows for
        // elements built in a loop.
        foreach (var type in _summary.Types)
        {
            builder.OpenElement(14, "tr");
            // The cast makes the call use the object overload of AddAttribute for the enum value.
            builder.AddAttribute(15, "data-method", (object)type.Method);
            builder.AddAttribute(16, Scope);

            builder.OpenElement(17, "th");
            builder.AddAttribute(18, "scope", "row");
            builder.AddAttribute(19, Scope);
            // The header cell shows a short localised code followed by the type's title, whose key
            // TitleKey builds.
            Code(builder, 20, Loc[$"kim.multi.code.{type.Method}"]);
            builder.AddContent(21, " ");
            builder.AddContent(22, Loc[TitleKey(type.Method)]);
            builder.CloseElement();

            Cell(builder, 23, "td", null, "num", Number(type.DurationMin));
            Cell(builder, 24, "td", null, "num", type.Count);

            builder.OpenElement(25, "td");
            builder.AddAttribute(26, "class", "kim-multi-men");
            builder.AddAttribute(27, Scope);
            // Total returns a RenderFragment, so the lamp and band label are rendered as nested
            // content of this cell.
            builder.AddContent(28, Total(type.Men, type.BandMen));
            builder.CloseElement();

            builder.OpenElement(29, "td");
            builder.AddAttribute(30, "class", "kim-multi-women");
            builder.AddAttribute(31, Scope);
            builder.AddContent(32, Total(type.Women, type.BandWomen));
            builder.CloseElement();

            builder.CloseElement();
        }

        // Drawn only when some rows have no assessed type; such rows have no totals per sex, so
        // EmptyCells fills the last two columns.
        if (_summary.NotAssessedCount > 0)
        {
            builder.OpenElement(33, "tr");
            builder.AddAttribute(34, "class", "kim-multi-not-assessed");
            builder.AddAttribute(35, "data-method", "none");
            builder.AddAttribute(36, Scope);

            builder.OpenElement(37, "th");
            builder.AddAttribute(38, "scope", "row");
            builder.AddAttribute(39, Scope);
            Code(builder, 40, Loc["kim.multi.code.none"]);
            builder.AddContent(41, " ");
            builder.AddContent(42, Loc["kim.multi.notAssessed"]);
            builder.CloseElement();

            Cell(builder, 43, "td", null, "num", Number(_summary.NotAssessedMin));
            Cell(builder, 44, "td", null, "num", _summary.NotAssessedCount);
            // The raw markup carries the scope attribute in its own text, since it is not built
            // through AddAttribute.
            builder.AddMarkupContent(45, EmptyCells);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(46, "tfoot");
        builder.AddAttribute(47, Scope);
        builder.OpenElement(48, "tr");
        builder.AddAttribute(49, "class", "kim-multi-all");
        builder.AddAttribute(50, Scope);
        // The footer reuses EmptyCells, so it holds only the overall minutes and count.
        Cell(builder, 51, "th", "row", null, Loc["kim.multi.total"]);
        Cell(builder, 52, "td", null, "num", Number(_summary.TotalMin));
        Cell(builder, 53, "td", null, "num", _summary.TotalCount);
        builder.AddMarkupContent(54, EmptyCells);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>Every taken-over row with its factors, points and 8-hour extrapolation.</summary>
    private void BuildRowsTable(RenderTreeBuilder builder)
    {
        // The scroll wrapper holds an eleven-column table: number, type, task, duration, time
        // factor, then men and women for intensity, points and the 8-hour value.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "kim-multi-scroll");
        builder.AddAttribute(2, Scope);

        builder.OpenElement(3, "table");
        builder.AddAttribute(4, "class", "kim-multi-table kim-multi-rows");
        builder.AddAttribute(5, Scope);

        builder.OpenElement(6, "thead");
        builder.AddAttribute(7, Scope);
        builder.OpenElement(8, "tr");
        builder.AddAttribute(9, Scope);
        // The first header row has five cells spanning two rows and three spanning two columns;
        // the second row fills in men and women under each of the three groups.
        SpannedHeader(builder, 10, "rowspan", "num", Loc["kim.multi.col.no"]);
        SpannedHeader(builder, 11, "rowspan", null, Loc["kim.multi.col.type"]);
        SpannedHeader(builder, 12, "rowspan", null, Loc["kim.multi.col.task"]);
        SpannedHeader(builder, 13, "rowspan", "num", Loc["kim.multi.col.duration"]);
        SpannedHeader(builder, 14, "rowspan", "num", Loc["kim.multi.col.timeFactor"]);
        SpannedHeader(builder, 15, "colspan", null, Loc["kim.multi.col.intensity"]);
        SpannedHeader(builder, 16, "colspan", null, Loc["kim.multi.col.points"]);
        SpannedHeader(builder, 17, "colspan", null, Loc["kim.multi.col.eightHours"]);
        builder.CloseElement();

        builder.OpenElement(18, "tr");
        builder.AddAttribute(19, Scope);
        // Runs three times, once per column group, matching the three colspan headers above.
        for (var group = 0; group < 3; group++)
        {
            Cell(builder, 20, "th", "col", "num", Loc["kim.results.men"]);
            Cell(builder, 21, "th", "col", "num", Loc["kim.results.women"]);
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(22, "tbody");
        builder.AddAttribute(23, Scope);
        // The visible number is index + 1, so the first row shows 1.
        for (var index = 0; index < _summary.Rows.Count; index++)
        {
            var result = _summary.Rows[index];
            // Only scored rows show points and a band class; all other states show a dash there.
            var scored = result.State == KimMultiRowState.Scored;
            var method = result.Row.Method;

            builder.OpenElement(24, "tr");
            // A row without a method is marked "none", the same value the not-assessed summary
            // line uses.
            builder.AddAttribute(25, "data-method", method?.ToString() ?? "none");
            builder.AddAttribute(26, "data-state", (object)result.State);
            builder.AddAttribute(27, Scope);

            Cell(builder, 28, "td", null, "num", index + 1);

            builder.OpenElement(29, "td");
            builder.AddAttribute(30, Scope);
            // The property pattern binds m only when method has a value; otherwise the "none" code
            // key is used.
            Code(builder, 31, Loc[method is { } m ? $"kim.multi.code.{m}" : "kim.multi.code.none"]);
            builder.CloseElement();

            builder.OpenElement(32, "td");
            builder.AddAttribute(33, Scope);
            builder.AddContent(34, result.Row.Name);
            // An incomplete row still lists its values, with a localised marker after the task
            // name.
            if (result.State == KimMultiRowState.Incomplete)
            {
                builder.OpenElement(35, "span");
                builder.AddAttribute(36, "class", "kim-multi-incomplete");
                builder.AddAttribute(37, Scope);
                builder.AddContent(38, Loc["kim.multi.incomplete"]);
                builder.CloseElement();
            }
            builder.CloseElement();

            // A duration of zero or less shows a dash instead of 0.
            Cell(builder, 39, "td", null, "num", result.Row.DurationMin > 0d ? Number(result.Row.DurationMin) : "—");

            // Without a method, one cell spanning seven columns replaces the factor, intensity,
            // points and 8-hour cells, so the row keeps all eleven columns.
            if (method is null)
            {
                builder.AddMarkupContent(40, "<td colspan=\"7\" b-8g3i6x3757></td>");
            }
            else
            {
                Cell(builder, 41, "td", null, "num", Number(result.Row.TimeFactor));
                Cell(builder, 42, "td", null, "num", Number(result.Row.IntensityMen));
                Cell(builder, 43, "td", null, "num", Number(result.Row.IntensityWomen));
                // When scored, the band value is appended, for example "kim-band-" plus BandMen;
                // when not, the class ends in a bare space and the cell shows a dash.
                Cell(builder, 44, "td", null, "num kim-multi-points " + (scored ? $"kim-band-{result.BandMen}" : ""),
                    scored ? Number(result.Men) : "—");
                Cell(builder, 45, "td", null, "num kim-multi-points " + (scored ? $"kim-band-{result.BandWomen}" : ""),
                    scored ? Number(result.Women) : "—");
                // Unlike the points, the extrapolations do not depend on scored: a null value
                // becomes a dash through Extrapolated.
                Cell(builder, 46, "td", null, "num", Extrapolated(result.Men8h));
                Cell(builder, 47, "td", null, "num", Extrapolated(result.Women8h));
            }

            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// This helper, Heading, Code and Cell each open a region at the caller's sequence number and
    /// number their own frames from 0.
    /// </summary>
    private static void Paragraph(RenderTreeBuilder builder, int sequence, string cssClass, string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "p");
        builder.AddAttribute(1, "class", cssClass);
        builder.AddAttribute(2, Scope);
        builder.AddContent(3, text);
        builder.CloseElement();
        builder.CloseRegion();
    }

    private static void Heading(RenderTreeBuilder builder, int sequence, string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "h3");
        builder.AddAttribute(1, "class", "kim-multi-heading");
        builder.AddAttribute(2, Scope);
        builder.AddContent(3, text);
        builder.CloseElement();
        builder.CloseRegion();
    }

    private static void Code(RenderTreeBuilder builder, int sequence, string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "kim-multi-code");
        builder.AddAttribute(2, Scope);
        builder.AddContent(3, text);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Scope and class are left out when null; content is passed as an object, so counts and
    /// indexes can be given as numbers.
    /// </summary>
    private static void Cell(RenderTreeBuilder builder, int sequence, string tag, string? scope, string? cssClass, object? content)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, tag);
        if (scope is not null) builder.AddAttribute(1, "scope", scope);
        if (cssClass is not null) builder.AddAttribute(2, "class", cssClass);
        builder.AddAttribute(3, Scope);
        builder.AddContent(4, content);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>A header cell spanning two rows (one column) or two columns (a column group).</summary>
    private static void SpannedHeader(RenderTreeBuilder builder, int sequence, string span, string? cssClass, string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "th");
        // The span argument is also the attribute name. A rowspan header covers a single column,
        // so its scope is col; a colspan header heads a group, so its scope is colgroup. The span
        // value is always 2.
        builder.AddAttribute(1, "scope", span == "rowspan" ? "col" : "colgroup");
        builder.AddAttribute(2, span, "2");
        if (cssClass is not null) builder.AddAttribute(3, "class", cssClass);
        builder.AddAttribute(4, Scope);
        builder.AddContent(5, text);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>Points as lamp + band name: the band colour, but never the colour alone (WCAG).</summary>
    private RenderFragment Total(double points, KimRiskBand band) => builder =>
    {
        // Not static, because the band label is looked up through Loc. The lamp span carries the
        // band class and a data-band attribute; a space and the localised band name follow it.
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "kim-multi-lamp kim-band-" + band.ToString());
        builder.AddAttribute(2, "data-band", (object)band);
        builder.AddAttribute(3, Scope);
        builder.AddContent(4, Number(points));
        builder.CloseElement();
        builder.AddMarkupContent(5, " ");
        builder.OpenElement(6, "span");
        builder.AddAttribute(7, "class", "kim-multi-band");
        builder.AddAttribute(8, Scope);
        builder.AddContent(9, Loc[$"kim.band.{band}.label"]);
        builder.CloseElement();
    };

    /// <summary>
    /// The method name is lowercased with the invariant culture, so a method named Abc gives
    /// "kim.abc.title".
    /// </summary>
    private static string TitleKey(KimMethod m) => "kim." + m.ToString().ToLowerInvariant() + ".title";
    /// <summary>
    /// Rounds to at most one decimal with no trailing zero, using the current culture's separator:
    /// 12.34 gives "12.3", 12.96 gives "13" and 12.0 gives "12".
    /// </summary>
    private static string Number(double v) => v.ToString("0.#", System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>The 8-hour extrapolation, or a dash when there is none.</summary>
    private static string Extrapolated(double? v) => v is null ? "—" : Number(v.Value);
}
