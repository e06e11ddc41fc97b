/*
 * Renders one set of regression candidates for plan time, computed by PlanTimeEvaluation for the
 * current parameter, in two places: a chart and a ranked table with one radio button per
 * candidate. The chart is a scatter of single-factor curves, a predicted-against-measured plot of
 * the chosen fit, or a two-factor surface or partial plots. Choosing a row, or opening the surface
 * view, raises OnChoose with a PlanTimeChoice. IsChosen reads Doc.Choice and the component never
 * writes it, so the highlighted row only moves once the parent supplies an updated Doc. The
 * component's own state is the picked parameter id, the requested view and a lazily imported
 * JavaScript module. Charts come back as markup strings; after a render in the two-factor surface
 * view the module's attachSurface runs on the "plantime-surface" element, and DisposeAsync
 * releases the module.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Soltelix.Core.PlanTime;
using Soltelix.Core.Statistics;
using CyteMex.UI.Services;
using System.Net;

namespace CyteMex.UI.Components.PlanTime;

// ── THE RELATIONSHIP ────────────────────────────
// One surface for the choice, and the SAME candidates drive the chart and the ranked
// table — a dimmed alternative is the same object the table marks "fitted".
public class PlanTimeRelationshipTab : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Used only to import the JavaScript module in OnAfterRenderAsync.
    /// </summary>
    [Inject] private IJSRuntime JS { get; set; } = null!;
    /// <summary>
    /// Supplies every visible text, through its indexer for plain keys and through F for keys with
    /// arguments.
    /// </summary>
    [Inject] private LocService Loc { get; set; } = null!;

    /// <summary>
    /// Defaults to an empty document, so reads before parameters are set do not hit null.
    /// ParameterId still indexes Parameters[0], which is why BuildRenderTree returns early when
    /// there are no parameters.
    /// </summary>
    [Parameter, EditorRequired] public PlanTimeDocument Doc { get; set; } = new();
    /// <summary>
    /// Receives the new choice from both the table's radio buttons and ShowSurface.
    /// </summary>
    [Parameter] public EventCallback<PlanTimeChoice> OnChoose { get; set; }

    /// <summary>
    /// Stays null until the user changes the parameter select, and is set back to null when the
    /// posted value does not parse as a Guid. It is always read through ParameterId, which also
    /// covers a parameter that has since been removed.
    /// </summary>
    private Guid? _parameterId;
    /// <summary>
    /// Raw requested view: "scatter", "predicted" or "surface". Rendering reads View instead, which
    /// can override "surface".
    /// </summary>
    private string _view = "scatter";
    /// <summary>
    /// Imported on the first two-factor surface render, reused by later renders, and released in
    /// DisposeAsync.
    /// </summary>
    private IJSObjectReference? _js;

    // The parameter the relationship is examined against; snaps back to one that still
    // exists, then to the chosen parameter.
    private Guid ParameterId =>
        _parameterId is { } id && Doc.Parameters.Any(p => p.Id == id) ? id
        : Doc.Choice?.ParameterId is { } cid && Doc.Parameters.Any(p => p.Id == cid) ? cid
        : Doc.Parameters[0].Id;

    // The surface is drawn against the two factors, so the tab falls back to the
    // scatter when there are not two yet.
    private string View => _view == "surface" && Doc.Parameters.Count < 2 ? "scatter" : _view;

    // One evaluation for the chart and the table — what is drawn is what would be chosen.
    private IReadOnlyList<PlanTimeCandidate> Candidates => PlanTimeEvaluation.Candidates(Doc, ParameterId);

    /// <summary>
    /// A candidate counts as chosen when its form matches the choice's form. For MultipleLinear the
    /// parameter is ignored because that form has no single parameter; Choose stores null for it.
    /// For any other form the parameter must match as well. Example: with the choice (Linear, P1),
    /// the Linear row is marked while P1 is selected but not while P2 is.
    /// </summary>
    private bool IsChosen(PlanTimeCandidate c)
    {
        var ch = Doc.Choice;
        if (ch is null || ch.Form != c.Form) return false;
        return c.Form == RegressionForm.MultipleLinear || ch.ParameterId == c.ParameterId;
    }

    /// <summary>
    /// Builds the choice from the candidate and clears ParameterId for MultipleLinear, which keeps
    /// it consistent with IsChosen. The returned task is the callback's, so awaiting callers wait
    /// for the parent to handle it.
    /// </summary>
    private Task Choose(PlanTimeCandidate c) => OnChoose.InvokeAsync(new PlanTimeChoice
    {
        Form = c.Form,
        ParameterId = c.Form == RegressionForm.MultipleLinear ? null : c.ParameterId,
    });

    /// <summary>
    /// A row can be picked only if its fit succeeded and its form suits the current view. Surface
    /// allows only MultipleLinear, scatter allows only single-factor forms, and predicted, through
    /// the default arm, allows any fitted form. Example: in scatter view the MultipleLinear row
    /// gets a disabled radio button and the "plantime-rel-off" class.
    /// </summary>
    private bool Selectable(PlanTimeCandidate c) =>
        c.Fit.Ok && View switch
        {
            "surface" => c.Form == RegressionForm.MultipleLinear,
            "scatter" => c.Form != RegressionForm.MultipleLinear,
            _ => true,
        };

    /// <summary>
    /// Sets _view before raising the choice, so the next render shows the surface whether or not a
    /// choice is raised.
    /// </summary>
    private async Task ShowSurface()
    {
        _view = "surface";
        // Going to the surface also chooses it, when it fitted and is not chosen yet.
        var surface = Candidates.First(c => c.Form == RegressionForm.MultipleLinear);
        // The IsChosen check keeps repeated clicks on the surface button from raising OnChoose
        // again for a choice that is already in place.
        if (surface.Fit.Ok && !IsChosen(surface)) await Choose(surface);
    }

    /// <summary>
    /// Axis caption for time, with the short name of the document's display unit.
    /// </summary>
    private string UnitLabel => Loc["plantime.rel.time"] + " (" + PlanTimeUnits.Short(Doc.Header.DisplayUnit) + ")";

    /// <summary>
    /// Formats with up to three decimals and no trailing zeros, independent of the user's culture.
    /// For example, 2.5 gives "2.5", 1.23456 gives "1.235" and 3 gives "3".
    /// </summary>
    private static string F(double v) => v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// An empty unit leaves the bare name, so no empty brackets appear.
    /// </summary>
    private static string AxisLabel(PlanTimeParameter p) =>
        p.Unit.Length == 0 ? p.Name : $"{p.Name} ({p.Unit})";

    // The scatter charts every single-factor candidate against the measured points.
    private string Scatter()
    {
        // Resolved once, so the point filter, the axis label and the candidates all use the same
        // parameter.
        var pid = ParameterId;
        var param = Doc.Parameters.First(x => x.Id == pid);
        var unit = Doc.Header.DisplayUnit;
        var values = PlanTimePlanner.Values(Doc);
        // Points with no value for this parameter are dropped. Times are converted from seconds
        // into the display unit so they share the y axis with the scaled curves, and the Included
        // flag is passed through for styling.
        var points = Doc.Points.Where(pt => values.Value(pt, pid) is not null)
            .Select(pt => new PlanTimeScatterPoint(values.Value(pt, pid)!.Value,
                PlanTimeUnits.ToUnit(pt.TimeSeconds, unit), pt.Included)).ToList();
        // Every single-factor candidate becomes a curve, with its fit rescaled into the display
        // unit. The chosen one is flagged so the chart can set it apart from the alternatives.
        var curves = Candidates
            .Where(c => c.Form != RegressionForm.MultipleLinear)
            .Select(c => new PlanTimeCurve(c.Form, c.Fit.Scaled(v => PlanTimeUnits.ToUnit(v, unit)),
                IsChosen(c), Loc["plantime.form." + c.Form]))
            .ToList();
        return PlanTimeCharts.ScatterSvg(points, curves, AxisLabel(param), UnitLabel, "plantime-scatter");
    }

    /// <summary>
    /// Plots the chosen fit's prediction for each point against the measured time. It follows
    /// Doc.Choice, not the parameter select.
    /// </summary>
    private string Predicted()
    {
        var unit = Doc.Header.DisplayUnit;
        var fit = PlanTimeEvaluation.Chosen(Doc);
        // These ids set the order of the predictor values in xs, and that array is passed to
        // Predict as it stands.
        var ids = PlanTimeEvaluation.ChosenParameterIds(Doc);
        var points = new List<PlanTimePredictedPoint>();
        var values = PlanTimePlanner.Values(Doc);
        // When there is no chosen fit, or it failed, the list stays empty and the chart is still
        // drawn with its axis labels.
        if (fit is { Ok: true })
        {
            foreach (var pt in Doc.Points)
            {
                var xs = new double[ids.Count];
                var all = true;
                // The loop stops at the first missing value, and the point is then skipped
                // entirely, because a prediction needs every factor.
                for (int j = 0; all && j < ids.Count; j++)
                {
                    if (values.Value(pt, ids[j]) is { } v) xs[j] = v; else all = false;
                }
                if (!all) continue;
                // The predicted time comes first and the measured time second, matching the order
                // of the axis labels passed below. Both are in the display unit.
                points.Add(new PlanTimePredictedPoint(PlanTimeUnits.ToUnit(fit.Predict(xs), unit),
                    PlanTimeUnits.ToUnit(pt.TimeSeconds, unit), pt.Included));
            }
        }
        return PlanTimeCharts.PredictedSvg(points,
            Loc["plantime.rel.predicted"] + " (" + PlanTimeUnits.Short(unit) + ")",
            Loc["plantime.rel.measured"] + " (" + PlanTimeUnits.Short(unit) + ")",
            "plantime-predicted");
    }

    // THE SURFACE. With two factors the surface (grid + measured points); with more,
    // partial plots with the other factors held at their means.
    private string Surface()
    {
        var unit = Doc.Header.DisplayUnit;
        // The multiple-linear fit is computed here independently of the current choice, so the
        // surface shows even when a single-factor form is chosen.
        var fit = PlanTimeEvaluation.Fit(Doc, RegressionForm.MultipleLinear, null);
        // The status text goes into raw markup, so it is HTML-encoded; it stays empty when the fit
        // succeeded.
        var status = fit.Ok ? "" :
            "<p class=\"plantime-rel-surface-status mma-empty-hint\">" +
            WebUtility.HtmlEncode(PlanTimeTexts.Status(Loc, fit)) + "</p>";

        // Surface runs only when View is "surface", and View allows that only with two or more
        // parameters. So exactly two gives the grid, and anything past this branch has three or
        // more.
        if (Doc.Parameters.Count == 2)
        {
            var a = Doc.Parameters[0];
            var b = Doc.Parameters[1];
            var values = PlanTimePlanner.Values(Doc);
            // Only points that carry values for both factors can be placed on the surface.
            var pts = Doc.Points.Where(pt => values.Value(pt, a.Id) is not null && values.Value(pt, b.Id) is not null)
                .Select(pt => new PlanTimeSurfacePoint(values.Value(pt, a.Id)!.Value, values.Value(pt, b.Id)!.Value,
                    PlanTimeUnits.ToUnit(pt.TimeSeconds, unit), pt.Included))
                .ToList();
            // A failed fit hands the chart null, so no fitted grid is supplied. The measured
            // points, the hint and the status are still shown.
            var scaled = fit.Ok ? fit.Scaled(v => PlanTimeUnits.ToUnit(v, unit)) : null;
            var hint = "<p class=\"plantime-rel-surface-hint mma-empty-hint\">" +
                WebUtility.HtmlEncode(Loc["plantime.rel.surface.hint"]) + "</p>";
            return PlanTimeCharts.SurfaceSvg(pts, scaled, AxisLabel(a), AxisLabel(b), UnitLabel, "plantime-surface") + hint + status;
        }

        // With more than two factors, every factor against the time it adds, the others
        // held at their means.
        if (!fit.Ok) return status;
        var yLabel = Loc["plantime.rel.adjusted"] + " (" + PlanTimeUnits.Short(unit) + ")";
        // One chart per factor, with ids numbered from 1 ("plantime-partial-1",
        // "plantime-partial-2", and so on). Adjusted times, the intercept and the slope are
        // converted into the display unit.
        var parts = PlanTimeEvaluation.Partials(Doc).Select((part, i) =>
        {
            var param = Doc.Parameters.First(x => x.Id == part.ParameterId);
            var scatter = part.Points.Select(q => new PlanTimeScatterPoint(q.X,
                PlanTimeUnits.ToUnit(q.AdjustedSeconds, unit), q.Included)).ToList();
            return PlanTimeCharts.PartialSvg(scatter, PlanTimeUnits.ToUnit(part.Intercept, unit), PlanTimeUnits.ToUnit(part.Slope, unit),
                AxisLabel(param), yLabel, "plantime-partial-" + (i + 1));
        });
        // Lists each mean as "symbol = value", joined with commas. For example, means 12.5 and 3
        // for symbols a and b read "a = 12.5, b = 3".
        var held = string.Join(", ", PlanTimeEvaluation.Means(Doc).Select(m =>
            Doc.SymbolOf(Doc.Parameters.First(x => x.Id == m.ParameterId)) + " = " + F(m.Mean)));
        // Encoded because the localized sentence is concatenated into raw markup.
        var note = "<p class=\"plantime-rel-means\">" + WebUtility.HtmlEncode(Loc.F("plantime.rel.heldAtMean", held)) + "</p>";
        return "<div class=\"plantime-rel-partials\">" + string.Concat(parts) + "</div>" + note;
    }

    /// <summary>
    /// Each number passed to the builder is a sequence number for its call site. Blazor's diffing
    /// matches elements between renders by these numbers, so they must stay fixed and unique within
    /// this method.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // The early return comes before anything reads ParameterId, whose last fallback would
        // index an empty list.
        if (Doc.Parameters.Count == 0)
        {
            // No factors yet — the candidates are reachable only by attaching one.
            __builder.OpenElement(0, "p");
            __builder.AddAttribute(1, "class", "mma-empty-hint");
            __builder.AddAttribute(2, "b-vj3471kj35");
            __builder.AddContent(3, Loc["plantime.points.noParams"]);
            __builder.CloseElement();
            return;
        }

        __builder.OpenElement(4, "div");
        __builder.AddAttribute(5, "class", "plantime-rel");
        __builder.AddAttribute(6, "b-vj3471kj35");

        // ── the chart, its controls above it
        __builder.OpenElement(7, "div");
        __builder.AddAttribute(8, "class", "plantime-rel-chart");
        __builder.AddAttribute(9, "b-vj3471kj35");
        {
            __builder.OpenElement(10, "div");
            __builder.AddAttribute(11, "class", "plantime-rel-controls");
            __builder.AddAttribute(12, "b-vj3471kj35");
            {
                __builder.OpenElement(13, "label");
                __builder.AddAttribute(14, "class", "plantime-field");
                __builder.AddAttribute(15, "b-vj3471kj35");
                __builder.OpenElement(16, "span");
                __builder.AddAttribute(17, "b-vj3471kj35");
                __builder.AddContent(18, Loc["plantime.rel.parameter"]);
                __builder.CloseElement();
                __builder.AddMarkupContent(19, "\r\n                ");
                __builder.OpenElement(20, "select");
                __builder.AddAttribute(21, "id", "plantime-rel-param");
                __builder.AddAttribute(22, "class", "mma-input");
                // The surface uses all factors at once, so picking a single parameter has no
                // effect there.
                __builder.AddAttribute(23, "disabled", View == "surface");
                // Shows the resolved ParameterId, so the select displays the fallback parameter
                // even while _parameterId is null.
                __builder.AddAttribute(24, "value", BindConverter.FormatValue(
                    this.ParameterId.ToString(),
                    null
                ));
                // A change stores the parsed Guid. An unparseable value stores null, so
                // ParameterId falls back to the chosen parameter and then to the first one.
                __builder.AddAttribute(25, "onchange", EventCallback.Factory.CreateBinder(
                    this,
                    Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter<string>(
                        __value => _parameterId = Guid.TryParse(__value, out var id) ? id : null,
                        this.ParameterId.ToString()),
                    this.ParameterId.ToString()
                ));
                // Marks "value" as updated by the element itself, which two-way binding needs to
                // avoid overwriting what the user just selected.
                __builder.SetUpdatesAttributeName("value");
                __builder.AddAttribute(26, "b-vj3471kj35");
                // Each option carries the parameter's Guid as its value, which is the string the
                // onchange binder parses back.
                foreach (var p in Doc.Parameters)
                {
                    __builder.OpenElement(27, "option");
                    __builder.AddAttribute(28, "value", p.Id);
                    __builder.AddAttribute(29, "b-vj3471kj35");
                    __builder.AddContent(30, p.Name);
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.AddMarkupContent(31, "\r\n            ");
            __builder.OpenElement(32, "div");
            __builder.AddAttribute(33, "class", "mma-chip-row");
            __builder.AddAttribute(34, "b-vj3471kj35");
            {
                __builder.OpenElement(35, "button");
                __builder.AddAttribute(36, "type", "button");
                // The active class comes from View, not _view, so a surface request with fewer
                // than two parameters highlights scatter.
                __builder.AddAttribute(37, "class", "mma-chip plantime-rel-view " + (View == "scatter" ? "active" : ""));
                __builder.AddAttribute(38, "data-view", "scatter");
                // The scatter and predicted buttons only switch the view and never change the
                // choice.
                __builder.AddAttribute(39, "onclick", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => _view = "scatter")));
                __builder.AddAttribute(40, "b-vj3471kj35");
                __builder.AddContent(41, Loc["plantime.rel.view.scatter"]);
                __builder.CloseElement();
                __builder.AddMarkupContent(42, "\r\n                ");
                __builder.OpenElement(43, "button");
                __builder.AddAttribute(44, "type", "button");
                __builder.AddAttribute(45, "class", "mma-chip plantime-rel-view " + (View == "predicted" ? "active" : ""));
                __builder.AddAttribute(46, "data-view", "predicted");
                __builder.AddAttribute(47, "onclick", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => _view = "predicted")));
                __builder.AddAttribute(48, "b-vj3471kj35");
                __builder.AddContent(49, Loc["plantime.rel.view.predicted"]);
                __builder.CloseElement();
                // The third view needs at least two factors. Its label names a surface for exactly
                // two and partial plots for more.
                if (Doc.Parameters.Count >= 2)
                {
                    __builder.OpenElement(50, "button");
                    __builder.AddAttribute(51, "type", "button");
                    __builder.AddAttribute(52, "class", "mma-chip plantime-rel-view " + (View == "surface" ? "active" : ""));
                    __builder.AddAttribute(53, "data-view", "surface");
                    // Unlike the other two buttons, this one may also raise OnChoose, through
                    // ShowSurface.
                    __builder.AddAttribute(54, "onclick", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ShowSurface)));
                    __builder.AddAttribute(55, "b-vj3471kj35");
                    __builder.AddContent(56, Loc[Doc.Parameters.Count == 2 ? "plantime.rel.view.surface" : "plantime.rel.view.partials"]);
                    __builder.CloseElement();
                }
            }
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(57, "\r\n        ");
            // The chart string is inserted unescaped as markup, which is why every localized text
            // inside it was HTML-encoded. Any view value other than predicted or surface falls to
            // the scatter.
            __builder.AddContent(58, (MarkupString)(
                View switch
                {
                    "predicted" => Predicted(),
                    "surface" => Surface(),
                    _ => Scatter(),
                }));
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(59, "\r\n\r\n    ");

        // ── the ranked table, the same candidates the chart drew
        __builder.OpenElement(60, "div");
        __builder.AddAttribute(61, "class", "plantime-rel-table plantime-scroll");
        __builder.AddAttribute(62, "b-vj3471kj35");
        __builder.OpenElement(63, "table");
        __builder.AddAttribute(64, "class", "plantime-table");
        __builder.AddAttribute(65, "b-vj3471kj35");
        __builder.OpenElement(66, "thead");
        __builder.AddAttribute(67, "b-vj3471kj35");
        __builder.OpenElement(68, "tr");
        __builder.AddAttribute(69, "b-vj3471kj35");
        __builder.OpenElement(70, "th");
        __builder.AddAttribute(71, "b-vj3471kj35");
        __builder.AddContent(72, Loc["plantime.rel.choose"]);
        __builder.CloseElement();
        __builder.OpenElement(73, "th");
        __builder.AddAttribute(74, "b-vj3471kj35");
        __builder.AddContent(75, Loc["plantime.rel.form"]);
        __builder.CloseElement();
        __builder.OpenElement(76, "th");
        __builder.AddAttribute(77, "b-vj3471kj35");
        __builder.AddContent(78, Loc["plantime.rel.formula"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(79, "\r\n                    ");
        __builder.OpenElement(80, "th");
        __builder.AddAttribute(81, "b-vj3471kj35");
        __builder.AddContent(82, Loc["plantime.rel.n"]);
        __builder.CloseElement();
        __builder.OpenElement(83, "th");
        __builder.AddAttribute(84, "b-vj3471kj35");
        __builder.AddContent(85, Loc["plantime.rel.r"]);
        __builder.CloseElement();
        __builder.OpenElement(86, "th");
        __builder.AddAttribute(87, "b-vj3471kj35");
        __builder.AddContent(88, Loc["plantime.rel.r2"]);
        __builder.CloseElement();
        __builder.OpenElement(89, "th");
        __builder.AddAttribute(90, "b-vj3471kj35");
        __builder.AddContent(91, Loc["plantime.rel.s"]);
        __builder.CloseElement();
        __builder.OpenElement(92, "th");
        __builder.AddAttribute(93, "b-vj3471kj35");
        __builder.AddContent(94, Loc["plantime.rel.mrd"]);
        __builder.CloseElement();
        __builder.OpenElement(95, "th");
        __builder.AddAttribute(96, "b-vj3471kj35");
        __builder.AddContent(97, Loc["plantime.rel.status"]);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(98, "\r\n            ");
        __builder.OpenElement(99, "tbody");
        __builder.AddAttribute(100, "b-vj3471kj35");
        // Candidates is recomputed on each access, but from the same document and parameter that
        // the chart used, so the rows match the drawn curves.
        foreach (var cand in Candidates)
        {
            // A per-iteration copy captured by the onchange lambda below, so each radio button
            // chooses its own candidate.
            PlanTimeCandidate cand1 = cand;
            var chosen = IsChosen(cand);
            __builder.OpenElement(101, "tr");
            __builder.AddAttribute(102, "data-form", ((object)cand1.Form));
            // Failed rows get "plantime-rel-failed" but not "plantime-rel-off", because "off" is
            // kept for rows that fitted but do not suit the current view.
            __builder.AddAttribute(103, "class", (chosen ? "plantime-rel-chosen" : "") + " " + (cand1.Fit.Ok ? "" : "plantime-rel-failed") + " " + (cand1.Fit.Ok && !Selectable(cand1) ? "plantime-rel-off" : ""));
            __builder.AddAttribute(104, "b-vj3471kj35");
            {
                __builder.OpenElement(105, "td");
                __builder.AddAttribute(106, "b-vj3471kj35");
                {
                    __builder.OpenElement(107, "input");
                    __builder.AddAttribute(108, "type", "radio");
                    __builder.AddAttribute(109, "name", "plantime-rel-choice");
                    __builder.AddAttribute(110, "class", "plantime-rel-choose");
                    __builder.AddAttribute(111, "aria-label", (string?)Loc["plantime.form." + ((object)cand1.Form)]);
                    // Checked state follows Doc.Choice. After a click it reflects the new choice
                    // only once the parent has updated the document.
                    __builder.AddAttribute(112, "checked", chosen);
                    __builder.AddAttribute(113, "disabled", !Selectable(cand1));
                    __builder.AddAttribute(114, "onchange", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.ChangeEventArgs>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, () => Choose(cand1))));
                    __builder.AddAttribute(115, "b-vj3471kj35");
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.AddMarkupContent(116, "\r\n                    ");
                __builder.OpenElement(117, "td");
                __builder.AddAttribute(118, "b-vj3471kj35");
                __builder.AddContent(119, Loc["plantime.form." + cand1.Form]);
                __builder.CloseElement();
                __builder.AddMarkupContent(120, "\r\n                    ");
                __builder.OpenElement(121, "td");
                __builder.AddAttribute(122, "class", "num-mono plantime-rel-formula");
                __builder.AddAttribute(123, "b-vj3471kj35");
                __builder.AddContent(124, PlanTimeTexts.Formula(Doc, cand1));
                __builder.CloseElement();
                __builder.AddMarkupContent(125, "\r\n                    ");
                __builder.OpenElement(126, "td");
                __builder.AddAttribute(127, "class", "num-mono plantime-rel-n");
                __builder.AddAttribute(128, "b-vj3471kj35");
                // The point count is shown even for failed fits. The statistics columns below stay
                // blank for them.
                __builder.AddContent(129, cand1.Fit.N);
                __builder.CloseElement();
                __builder.AddMarkupContent(130, "\r\n                    ");
                __builder.OpenElement(131, "td");
                __builder.AddAttribute(132, "class", "num-mono");
                __builder.AddAttribute(133, "b-vj3471kj35");
                __builder.AddContent(134, ((object)(cand1.Fit.Ok ? F(cand1.Fit.R) : "")));
                __builder.CloseElement();
                __builder.AddMarkupContent(135, "\r\n                    ");
                __builder.OpenElement(136, "td");
                __builder.AddAttribute(137, "class", "num-mono");
                __builder.AddAttribute(138, "b-vj3471kj35");
                __builder.AddContent(139, ((object)(cand1.Fit.Ok ? F(cand1.Fit.R2) : "")));
                __builder.CloseElement();
                __builder.AddMarkupContent(140, "\r\n                    ");
                __builder.OpenElement(141, "td");
                __builder.AddAttribute(142, "class", "num-mono");
                __builder.AddAttribute(143, "b-vj3471kj35");
                // The standard error is formatted in the display unit, unlike R and R², which have
                // no unit.
                __builder.AddContent(144, (object)(cand1.Fit.Ok ? PlanTimeUnits.Format(cand1.Fit.S, Doc.Header.DisplayUnit) : ""));
                __builder.CloseElement();
                __builder.AddMarkupContent(145, "\r\n                    ");
                __builder.OpenElement(146, "td");
                __builder.AddAttribute(147, "class", "num-mono");
                __builder.AddAttribute(148, "b-vj3471kj35");
                // The mean relative deviation is shown as a percentage with up to three decimals.
                __builder.AddContent(149, ((object)(cand1.Fit.Ok ? F(cand1.Fit.MeanRelativeDeviationPercent) + " %" : "")));
                __builder.CloseElement();
                __builder.AddMarkupContent(150, "\r\n                    ");
                __builder.OpenElement(151, "td");
                __builder.AddAttribute(152, "class", "plantime-rel-status");
                __builder.AddAttribute(153, "b-vj3471kj35");
                // Every row gets a status text, whether its fit succeeded or failed.
                __builder.AddContent(154, PlanTimeTexts.Status(Loc, cand1.Fit));
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(155, "\r\n        ");

        // ── the ranges each factor covered in the recording
        __builder.OpenElement(156, "div");
        __builder.AddAttribute(157, "class", "plantime-rel-range");
        __builder.AddAttribute(158, "b-vj3471kj35");
        {
            __builder.OpenElement(159, "div");
            __builder.AddAttribute(160, "class", "mma-eyebrow");
            __builder.AddAttribute(161, "b-vj3471kj35");
            __builder.AddContent(162, Loc["plantime.rel.range"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(163, "\r\n            ");
            __builder.OpenElement(164, "ul");
            __builder.AddAttribute(165, "b-vj3471kj35");
            foreach (var p in Doc.Parameters)
            {
                // A null range, for example for a factor with no recorded values, shows the
                // noRange message instead of a minimum and maximum.
                var range = PlanTimeEvaluation.Range(Doc, p.Id);
                __builder.OpenElement(166, "li");
                __builder.AddAttribute(167, "b-vj3471kj35");
                __builder.AddContent(168, range is null
                    ? Loc.F("plantime.rel.noRange", p.Name)
                    : Loc.F("plantime.rel.rangeOf", p.Name, F(range.Min), F(range.Max)));
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
    }

    // ── the surface draws with JavaScript; the handlers guard against the circuit dropping ──
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Only the two-factor surface needs JavaScript. The check runs after every render, not
        // just the first, so the element is attached again whenever the surface view is shown.
        if (View != "surface" || Doc.Parameters.Count != 2) return;
        // Errors from the script, a dropped connection or a cancelled call are swallowed, so the
        // chart is left without its script behaviour instead of failing the render.
        try
        {
            // The module is imported only once and then reused.
            _js ??= await JS.InvokeAsync<IJSObjectReference>(
                "import", "./_content/CyteMex.UI/Components/PlanTime/PlanTimeRelationshipTab.razor.js");
            await _js.InvokeVoidAsync("attachSurface", "plantime-surface");
        }
        catch (Exception ex) when (ex is JSException or JSDisconnectedException or TaskCanceledException) { }
    }

    /// <summary>
    /// Releases the module only if it was imported. A disconnected circuit is ignored because there
    /// is nothing left to release on the client.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        try { if (_js is not null) await _js.DisposeAsync(); }
        catch (JSDisconnectedException) { }
    }
}
