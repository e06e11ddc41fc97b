/*
 * Renders the planning tab of a PlanTime document. The tab shows a hint instead of content when no
 * choice is set, when the formula has a problem, or when the chosen evaluation is missing or
 * failed. Otherwise it draws a calculator, allowance inputs and, when axes exist, a table of
 * planned times. Calculator entries live only in the private _calc dictionary and never reach the
 * document. Every other edit is sent to the host through OnEdit as an Action<PlanTimePlanning>,
 * and the new values appear only after the host re-renders this component with an updated Doc.
 * Copy writes the same grid the table shows to the clipboard through JS interop.
 */
using DevExpress.Blazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Soltelix.Core.PlanTime;
using Soltelix.Core.Statistics;
using Soltelix.Core.Z2;
using CyteMex.UI.Services;
using System.Globalization;
using System.Text;

namespace CyteMex.UI.Components.PlanTime;

/// <summary>Fliik C — kalkulátor + plánování; samostatná karta, bez backendu.</summary>
public partial class PlanTimePlanningTab : ComponentBase
{
    /// <summary>
    /// Read afresh on every render. This component never assigns into it directly; all persistent
    /// changes travel through OnEdit.
    /// </summary>
    [Parameter, EditorRequired] public PlanTimeDocument Doc { get; set; } = new();
    /// <summary>
    /// Each edit arrives as a delegate that mutates whatever PlanTimePlanning instance the host
    /// passes in, not as a new value. The host therefore decides where the change lands and how it
    /// is recorded.
    /// </summary>
    [Parameter] public EventCallback<Action<PlanTimePlanning>> OnEdit { get; set; }
    /// <summary>Obsah karty plánu předává hostitel; bez drátu se kreslí holé výstupy.</summary>
    [Parameter] public RenderFragment<PlanTimePlanningTableSlot>? Table { get; set; }
    /// <summary>
    /// Toast and JS are used only by Copy. Loc supplies every visible text, either by key or
    /// through F with format arguments.
    /// </summary>
    [Inject] private ToastService Toast { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private LocService Loc { get; set; } = null!;

    /// <summary>Nezaznamenaná hodnota z kalkulačky (klíč id parametru) — sňatá do Z1.</summary>
    private readonly Dictionary<Guid, double> _calc = new();

    /// <summary>
    /// Builds the markup as a cascade: no choice, then formula problem, then failed evaluation,
    /// then the full planner. The first matching case wins, and the deeper cases are never reached.
    /// Each builder call carries a fixed sequence number that Blazor uses to diff renders. These
    /// numbers must stay unique and constant per call site; calls inside loops repeat the same
    /// number on every iteration.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // Without a chosen model nothing can be evaluated, so only the hint paragraph is rendered.
        if (Doc.Choice == null)
        {
            __builder.OpenElement(0, "p");
            __builder.AddAttribute(1, "class", "mma-empty-hint plantime-plan-nochoice");
            __builder.AddContent(2, Loc["plantime.plan.noChoice"]);
            __builder.CloseElement();
        }
        else
        {

            // FormulaProblem returns a tuple when something is wrong. Item1 is a parameter whose
            // Name goes into the message, and Item2 is turned into text by
            // PlanTimeTexts.FormulaProblem.
            var prob = PlanTimePlanner.FormulaProblem(Doc);
            if (prob is { } probT)
            {

                __builder.OpenElement(3, "p");
                __builder.AddAttribute(4, "class", "mma-empty-hint plantime-plan-formula-hint");
                __builder.AddContent(5, Loc.F("plantime.plan.formulaProblem", probT.Item1.Name, CyteMex.UI.Services.PlanTimeTexts.FormulaProblem(Loc, probT.Item2)));
                __builder.CloseElement();
            }
            else
            {

                // A null or not-Ok evaluation blocks planning. The status text is built from a
                // second Chosen call, not from the local variable.
                var chosen = PlanTimeEvaluation.Chosen(Doc);
                if (chosen == null || !chosen.Ok)
                {

                    __builder.OpenElement(6, "p");
                    __builder.AddAttribute(7, "class", "mma-empty-hint plantime-plan-unfittable");
                    __builder.AddContent(8, Loc.F("plantime.plan.unfittable", CyteMex.UI.Services.PlanTimeTexts.Status(Loc, PlanTimeEvaluation.Chosen(Doc))));
                    __builder.CloseElement();
                }
                else
                {
                    // inputIds (the chosen evaluation's parameters) decides which fields are
                    // range-checked. planInputs (the planner's inputs) decides which fields and
                    // axes are drawn. The two lists can differ.
                    var inputIds = PlanTimeEvaluation.ChosenParameterIds(Doc);
                    var unit = Doc.PlanningUnit;
                    var un = PlanTimeUnits.Short(unit);
                    // chain repeats the FormulaProblem check made above. planned, tbl and ax are
                    // computed only when it returns null, and otherwise stay null.
                    var chain = PlanTimePlanner.FormulaProblem(Doc);
                    var planInputs = PlanTimePlanner.InputParameterIds(Doc);
                    // The prediction uses only the unsaved calculator values in _calc. It yields
                    // null when no result can be produced, in which case the result block is
                    // skipped.
                    var planned = chain == null ? PlanTimePlanner.Predict(Doc, _calc) : null;
                    // hasAllow gates both the standard-time line under the result and the standard
                    // toggle above the table.
                    var hasAllow = PlanTimePlanner.HasAllowances(Doc.Planning);
                    var tbl = chain == null ? PlanTimePlanner.Table(Doc) : null;
                    var ax = chain == null ? PlanTimePlanner.Axes(Doc) : null;

                    __builder.OpenElement(9, "div");
                    __builder.AddAttribute(10, "class", "plantime-plan");

                    __builder.OpenElement(11, "section");
                    __builder.AddAttribute(12, "class", "plantime-plan-calc");

                    __builder.OpenElement(13, "label");
                    __builder.AddAttribute(14, "class", "plantime-field plantime-plan-unit-field");
                    __builder.OpenElement(15, "span");
                    __builder.AddContent(16, Loc["plantime.plan.unit"]);
                    __builder.CloseElement();

                    // The select shows the enum name of the current unit. Because the option
                    // values are the enum values rendered as strings, they match it by name.
                    __builder.OpenElement(17, "select");
                    __builder.AddAttribute(18, "id", "plantime-plan-unit");
                    __builder.AddAttribute(19, "class", "mma-input");
                    __builder.AddAttribute(20, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(unit.ToString()));
                    // The picked string is parsed back to Z2TimeUnit. A string that does not parse
                    // stores null in Unit rather than keeping the old value.
                    __builder.AddAttribute(21, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter<string>(__value => OnEdit.InvokeAsync(new Action<PlanTimePlanning>(pl => { pl.Unit = Enum.TryParse<Z2TimeUnit>(__value, out var zu) ? zu : null; })), unit.ToString()), unit.ToString()));
                    // Marks value as the attribute this onchange handler updates, so Blazor keeps
                    // the DOM value in step with re-renders.
                    __builder.SetUpdatesAttributeName("value");
                    // One option per enum member. Each label comes from the key
                    // plantime.unit.<member name>, so a new enum member needs a matching text key.
                    foreach (var u in Enum.GetValues<Z2TimeUnit>())
                    {
                        __builder.OpenElement(22, "option");
                        __builder.AddAttribute(23, "value", u);
                        __builder.AddContent(24, Loc[$"plantime.unit.{u}"]);
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                    __builder.CloseElement();

                    __builder.OpenElement(25, "div");
                    __builder.AddAttribute(26, "class", "mma-eyebrow");
                    __builder.AddContent(27, Loc["plantime.plan.calc"]);
                    __builder.CloseElement();

                    __builder.OpenElement(28, "div");
                    __builder.AddAttribute(29, "class", "plantime-plan-inputs");
                    // One numeric field per planner input, filled from _calc. A field left empty
                    // means the parameter is absent from _calc.
                    foreach (var pid in planInputs)
                    {
                        // First throws if an id from the planner has no matching parameter in
                        // Doc.Parameters, so the planner's ids must always exist there.
                        var p = Doc.Parameters.First(x => x.Id == pid);
                        // A field is highlighted only when all of these hold: its parameter is in
                        // inputIds, a value was typed, and a range is known. A null Range makes
                        // the comparison null == false, which is false, so there is no highlight.
                        // Example: with range 10–50 and 60 typed, Contains is false and the field
                        // gets plantime-out-of-range.
                        var outOfRange = inputIds.Contains(pid) && _calc.TryGetValue(pid, out var val) && PlanTimeEvaluation.Range(Doc, pid)?.Contains(val) == false;

                        __builder.OpenElement(30, "label");
                        __builder.AddAttribute(31, "class", $"plantime-field {(outOfRange ? "plantime-out-of-range" : "")}");
                        __builder.AddAttribute(32, "data-calc", pid);
                        __builder.OpenElement(33, "span");
                        __builder.AddContent(34, Name(p));
                        __builder.CloseElement();

                        __builder.OpenComponent<PlanTimeNumberCell>(35);
                        // The value is null when nothing is typed, so the cell renders empty
                        // rather than zero.
                        __builder.AddComponentParameter(36, "Value", (double?)(_calc.TryGetValue(pid, out var v) ? v : null));
                        __builder.AddComponentParameter(37, "Label", (string?)(p.Name));
                        // Writes straight into _calc and bypasses OnEdit, so calculator values are
                        // never saved. Clearing the cell removes the key. The callback's receiver
                        // is this component, so Blazor re-renders it afterwards, and the
                        // prediction and derived values are recomputed.
                        __builder.AddComponentParameter(38, "ValueChanged", (Microsoft.AspNetCore.Components.EventCallback<double?>)(Microsoft.AspNetCore.Components.EventCallback.Factory.Create((object)this, new System.Action<double?>(__v => { if (__v is { } x) _calc[pid] = x; else _calc.Remove(pid); }))));
                        __builder.CloseComponent();
                        __builder.CloseElement();
                    }
                    // Shows the values of formula-derived parameters, in the reverse of the order
                    // FormulaParameterIds returns. A parameter whose value cannot be computed from
                    // the current entries is simply left out.
                    foreach (var pid in PlanTimePlanner.FormulaParameterIds(Doc).Reverse())
                    {
                        var p = Doc.Parameters.First(x => x.Id == pid);
                        if (PlanTimePlanner.ParameterValue(Doc, pid, _calc) is { } d)
                        {
                            // With no known range, rel is false and no highlight is added. The
                            // value shown carries the parameter's unit only when that unit is
                            // non-empty.
                            var rel = PlanTimeEvaluation.Range(Doc, pid) is { } rg && !rg.Contains(d);

                            __builder.OpenElement(39, "span");
                            __builder.AddAttribute(40, "class", $"plantime-calc-derived num-mono {(rel ? "plantime-out-of-range" : "")}");
                            __builder.AddContent(41, Loc.F("plantime.plan.derivedAs", p.Name, F(d) + (p.Unit.Length > 0 ? " " + p.Unit : "")));
                            __builder.CloseElement();
                        }
                    }
                    __builder.CloseElement();

                    // Shows one warning per chosen parameter whose value is outside its range.
                    // ParameterValue covers typed and derived values alike, so derived parameters
                    // can warn even though they have no input field. Example: range 1–5 and a
                    // derived value of 7 gives a message quoting 1 and 5.
                    foreach (var pid in inputIds)
                    {
                        var p = Doc.Parameters.First(x => x.Id == pid);
                        if (PlanTimePlanner.ParameterValue(Doc, pid, _calc) is { } d && PlanTimeEvaluation.Range(Doc, pid) is { } rg && !rg.Contains(d))
                        {

                            __builder.OpenElement(42, "p");
                            __builder.AddAttribute(43, "class", "plantime-calc-warn");
                            __builder.AddContent(44, Loc.F("plantime.plan.outOfRange", p.Name, F(rg.Min), F(rg.Max)));
                            __builder.CloseElement();
                        }
                    }
                    // Shown only when the prediction produced a total. The total is formatted in
                    // the planning unit, the same way table cells are.
                    if (planned is { } total)
                    {

                        __builder.OpenElement(45, "div");
                        __builder.AddAttribute(46, "class", "plantime-plan-result");
                        __builder.OpenElement(47, "span");
                        __builder.AddContent(48, Loc["plantime.plan.planned"]);
                        __builder.AddContent(49, " (");
                        __builder.AddContent(50, un);
                        __builder.AddContent(51, ")");
                        __builder.CloseElement();

                        __builder.OpenElement(52, "strong");
                        __builder.AddAttribute(53, "class", "num-mono plantime-calc-planned");
                        __builder.AddContent(54, PlanTimeUnits.Format(total, unit));
                        __builder.CloseElement();
                        // The standard time applies the document's allowances to the same planned
                        // total through StandardSeconds.
                        if (hasAllow)
                        {

                            __builder.OpenElement(55, "span");
                            __builder.AddContent(56, Loc["plantime.plan.standard"]);
                            __builder.AddContent(57, " (");
                            __builder.AddContent(58, un);
                            __builder.AddContent(59, ")");
                            __builder.CloseElement();

                            __builder.OpenElement(60, "strong");
                            __builder.AddAttribute(61, "class", "num-mono plantime-calc-standard");
                            __builder.AddContent(62, PlanTimeUnits.Format(PlanTimePlanner.StandardSeconds(Doc.Planning, total), unit));
                            __builder.CloseElement();
                        }
                        __builder.CloseElement();
                    }
                    __builder.OpenElement(63, "div");
                    __builder.AddAttribute(64, "class", "mma-eyebrow");
                    __builder.AddContent(65, Loc["plantime.plan.allowances"]);
                    __builder.CloseElement();

                    __builder.OpenElement(66, "div");
                    __builder.AddAttribute(67, "class", "plantime-plan-inputs");

                    // Allowance inputs are saved to the document through OnEdit. This differs from
                    // the calculator fields above, which stay local.
                    __builder.OpenElement(68, "label");
                    __builder.AddAttribute(69, "class", "plantime-field");
                    __builder.OpenElement(70, "span");
                    __builder.AddContent(71, Loc["plantime.plan.recovery"]);
                    __builder.CloseElement();

                    __builder.OpenComponent<PlanTimeNumberCell>(72);
                    __builder.AddComponentParameter(73, "Id", (string?)("plantime-allow-recovery"));
                    __builder.AddComponentParameter(74, "Min", (double?)(0d));
                    __builder.AddComponentParameter(75, "Step", (double)(0.1));
                    __builder.AddComponentParameter(76, "Label", (string?)(Loc["plantime.plan.recovery"]));
                    // Z shows a stored zero as an empty field. On change, an empty field is stored
                    // back as 0, so clearing and zero are the same thing. Example: clearing the
                    // recovery field stores 0, which renders empty again.
                    __builder.AddComponentParameter(77, "Value", (double?)(Z(Doc.Planning.RecoveryAllowancePercent)));
                    __builder.AddComponentParameter(78, "ValueChanged", (Microsoft.AspNetCore.Components.EventCallback<double?>)(Microsoft.AspNetCore.Components.EventCallback.Factory.Create((object)this, new System.Func<double?, System.Threading.Tasks.Task>(__v => OnEdit.InvokeAsync(new Action<PlanTimePlanning>(pl => { pl.RecoveryAllowancePercent = __v ?? 0d; }))))));
                    __builder.CloseComponent();
                    __builder.CloseElement();

                    __builder.OpenElement(79, "label");
                    __builder.AddAttribute(80, "class", "plantime-field");
                    __builder.OpenElement(81, "span");
                    __builder.AddContent(82, Loc["plantime.plan.personal"]);
                    __builder.CloseElement();

                    __builder.OpenComponent<PlanTimeNumberCell>(83);
                    __builder.AddComponentParameter(84, "Id", (string?)("plantime-allow-personal"));
                    __builder.AddComponentParameter(85, "Min", (double?)(0d));
                    __builder.AddComponentParameter(86, "Step", (double)(0.1));
                    __builder.AddComponentParameter(87, "Label", (string?)(Loc["plantime.plan.personal"]));
                    __builder.AddComponentParameter(88, "Value", (double?)(Z(Doc.Planning.PersonalAllowancePercent)));
                    __builder.AddComponentParameter(89, "ValueChanged", (Microsoft.AspNetCore.Components.EventCallback<double?>)(Microsoft.AspNetCore.Components.EventCallback.Factory.Create((object)this, new System.Func<double?, System.Threading.Tasks.Task>(__v => OnEdit.InvokeAsync(new Action<PlanTimePlanning>(pl => { pl.PersonalAllowancePercent = __v ?? 0d; }))))));
                    __builder.CloseComponent();
                    __builder.CloseElement();

                    __builder.OpenElement(90, "label");
                    __builder.AddAttribute(91, "class", "plantime-field");
                    __builder.OpenElement(92, "span");
                    __builder.AddContent(93, Loc.F("plantime.plan.other", un));
                    __builder.CloseElement();

                    __builder.OpenComponent<PlanTimeNumberCell>(94);
                    __builder.AddComponentParameter(95, "Id", (string?)("plantime-allow-other"));
                    __builder.AddComponentParameter(96, "Min", (double?)(0d));
                    __builder.AddComponentParameter(97, "Label", (string?)(Loc.F("plantime.plan.other", un)));
                    // The stored amount is shown converted into the current planning unit with
                    // ToUnit. Typed values are converted back with FromUnit before storing.
                    // Changing the unit therefore changes the number displayed but not the stored
                    // amount.
                    __builder.AddComponentParameter(98, "Value", (double?)(Z(PlanTimeUnits.ToUnit(Doc.Planning.OtherAllowancesSeconds, unit))));
                    __builder.AddComponentParameter(99, "ValueChanged", (Microsoft.AspNetCore.Components.EventCallback<double?>)(Microsoft.AspNetCore.Components.EventCallback.Factory.Create((object)this, new System.Func<double?, System.Threading.Tasks.Task>(__v => OnEdit.InvokeAsync(new Action<PlanTimePlanning>(pl => { pl.OtherAllowancesSeconds = __v is { } x ? PlanTimeUnits.FromUnit(x, unit) : 0d; }))))));
                    __builder.CloseComponent();
                    __builder.CloseElement();
                    // These two closes end the allowance inputs and the calculator section. The
                    // table section that follows is a sibling inside the plantime-plan wrapper.
                    __builder.CloseElement();
                    __builder.CloseElement();

                    // Needs both a problem-free formula and axes. ax holds the row parameter id
                    // and an optional column parameter id.
                    if (chain == null && ax != null)
                    {
                        __builder.OpenElement(100, "section");
                        __builder.AddAttribute(101, "class", "plantime-plan-table-section");

                        __builder.OpenElement(102, "div");
                        __builder.AddAttribute(103, "class", "mma-eyebrow");
                        __builder.AddContent(104, Loc["plantime.plan.table"]);
                        __builder.AddContent(105, " (");
                        __builder.AddContent(106, un);
                        __builder.AddContent(107, ")");
                        __builder.CloseElement();

                        __builder.OpenElement(108, "div");
                        __builder.AddAttribute(109, "class", "plantime-plan-axes-choice");

                        __builder.OpenElement(110, "label");
                        __builder.AddAttribute(111, "class", "plantime-field");
                        __builder.OpenElement(112, "span");
                        __builder.AddContent(113, Loc["plantime.plan.rows"]);
                        __builder.CloseElement();

                        __builder.OpenElement(114, "select");
                        __builder.AddAttribute(115, "id", "plantime-plan-rows");
                        __builder.AddAttribute(116, "class", "mma-input");
                        __builder.AddAttribute(117, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(ax.Value.Item1.ToString()));
                        // A picked value that does not parse as a Guid stores null for the row
                        // parameter.
                        __builder.AddAttribute(118, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter<string>(__value => OnEdit.InvokeAsync(new Action<PlanTimePlanning>(pl => { pl.RowParameterId = Guid.TryParse(__value, out var g) ? g : null; })), ax.Value.Item1.ToString()), ax.Value.Item1.ToString()));
                        __builder.SetUpdatesAttributeName("value");
                        foreach (var qid in planInputs)
                        {
                            __builder.OpenElement(119, "option");
                            __builder.AddAttribute(120, "value", qid);
                            __builder.AddContent(121, Name(Doc.Parameters.First(x => x.Id == qid)));
                            __builder.CloseElement();
                        }
                        __builder.CloseElement();
                        __builder.CloseElement();

                        __builder.OpenElement(122, "label");
                        __builder.AddAttribute(123, "class", "plantime-field");
                        __builder.OpenElement(124, "span");
                        __builder.AddContent(125, Loc["plantime.plan.columns"]);
                        __builder.CloseElement();

                        __builder.OpenElement(126, "select");
                        __builder.AddAttribute(127, "id", "plantime-plan-columns");
                        __builder.AddAttribute(128, "class", "mma-input");
                        // When there is no column parameter, the select shows the none option,
                        // which is appended after the parameter options.
                        __builder.AddAttribute(129, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(ax.Value.Item2?.ToString() ?? "none"));
                        // The none option does not parse as a Guid, so picking it stores
                        // Guid.Empty in ColumnParameterId, not null as the row select does.
                        __builder.AddAttribute(130, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter<string>(__value => OnEdit.InvokeAsync(new Action<PlanTimePlanning>(pl => { pl.ColumnParameterId = Guid.TryParse(__value, out var g) ? g : Guid.Empty; })), ax.Value.Item2?.ToString() ?? "none"), ax.Value.Item2?.ToString() ?? "none"));
                        __builder.SetUpdatesAttributeName("value");
                        // The current row parameter is excluded, so one parameter cannot be chosen
                        // as both row and column.
                        foreach (var qid in planInputs.Where(i => i != ax.Value.Item1))
                        {

                            __builder.OpenElement(131, "option");
                            __builder.AddAttribute(132, "value", qid);
                            __builder.AddContent(133, Name(Doc.Parameters.First(x => x.Id == qid)));
                            __builder.CloseElement();
                        }

                        __builder.OpenElement(134, "option");
                        __builder.AddAttribute(135, "value", "none");
                        __builder.AddContent(136, Loc["plantime.plan.noColumn"]);
                        __builder.CloseElement();
                        __builder.CloseElement();
                        __builder.CloseElement();
                        __builder.CloseElement();

                        // Every planner input gets an axis block. The row and column parameters
                        // get From/To/Step fields; every other input gets a single Fixed value.
                        __builder.OpenElement(137, "div");
                        __builder.AddAttribute(138, "class", "plantime-plan-axes");
                        foreach (var qid in planInputs)
                        {
                            var p = Doc.Parameters.First(x => x.Id == qid);
                            // A parameter with no saved axis is shown with a fresh default. That
                            // default is not added to the table; SetAxis adds the axis only on the
                            // first edit.
                            var axis = Doc.Planning.Table.FirstOrDefault(x => x.ParameterId == qid) ?? new PlanTimeTableAxis { ParameterId = qid };

                            __builder.OpenElement(139, "div");
                            __builder.AddAttribute(140, "class", "plantime-plan-axis");
                            __builder.AddAttribute(141, "data-axis", qid);
                            __builder.OpenElement(142, "span");
                            __builder.AddAttribute(143, "class", "plantime-plan-axis-name");
                            __builder.AddContent(144, Name(p));
                            __builder.CloseElement();
                            if (qid == ax.Value.Item1 || qid == ax.Value.Item2)
                            {

                                __builder.OpenElement(145, "label");
                                __builder.AddAttribute(146, "class", "plantime-axis-from");
                                __builder.OpenElement(147, "span");
                                __builder.AddContent(148, Loc["plantime.plan.from"]);
                                __builder.CloseElement();
                                __builder.OpenComponent<PlanTimeNumberCell>(149);
                                __builder.AddComponentParameter(150, "Value", (double?)(axis.From));
                                __builder.AddComponentParameter(151, "Label", (string?)(Loc["plantime.plan.from"]));
                                // qid is a foreach variable, so each closure captures its own id.
                                // Each field therefore edits its own axis through SetAxis.
                                __builder.AddComponentParameter(152, "ValueChanged", (Microsoft.AspNetCore.Components.EventCallback<double?>)(Microsoft.AspNetCore.Components.EventCallback.Factory.Create((object)this, new System.Func<double?, System.Threading.Tasks.Task>(__v => SetAxis(qid, a => a.From = __v)))));
                                __builder.CloseComponent();
                                __builder.CloseElement();

                                __builder.OpenElement(153, "label");
                                __builder.AddAttribute(154, "class", "plantime-axis-to");
                                __builder.OpenElement(155, "span");
                                __builder.AddContent(156, Loc["plantime.plan.to"]);
                                __builder.CloseElement();
                                __builder.OpenComponent<PlanTimeNumberCell>(157);
                                __builder.AddComponentParameter(158, "Value", (double?)(axis.To));
                                __builder.AddComponentParameter(159, "Label", (string?)(Loc["plantime.plan.to"]));
                                __builder.AddComponentParameter(160, "ValueChanged", (Microsoft.AspNetCore.Components.EventCallback<double?>)(Microsoft.AspNetCore.Components.EventCallback.Factory.Create((object)this, new System.Func<double?, System.Threading.Tasks.Task>(__v => SetAxis(qid, a => a.To = __v)))));
                                __builder.CloseComponent();
                                __builder.CloseElement();

                                __builder.OpenElement(161, "label");
                                __builder.AddAttribute(162, "class", "plantime-axis-step");
                                __builder.OpenElement(163, "span");
                                __builder.AddContent(164, Loc["plantime.plan.step"]);
                                __builder.CloseElement();
                                __builder.OpenComponent<PlanTimeNumberCell>(165);
                                __builder.AddComponentParameter(166, "Value", (double?)(axis.Step));
                                __builder.AddComponentParameter(167, "Label", (string?)(Loc["plantime.plan.step"]));
                                __builder.AddComponentParameter(168, "ValueChanged", (Microsoft.AspNetCore.Components.EventCallback<double?>)(Microsoft.AspNetCore.Components.EventCallback.Factory.Create((object)this, new System.Func<double?, System.Threading.Tasks.Task>(__v => SetAxis(qid, a => a.Step = __v)))));
                                __builder.CloseComponent();
                                __builder.CloseElement();
                            }
                            else
                            {

                                __builder.OpenElement(169, "label");
                                __builder.AddAttribute(170, "class", "plantime-axis-fixed");
                                __builder.OpenElement(171, "span");
                                __builder.AddContent(172, Loc["plantime.plan.fixed"]);
                                __builder.CloseElement();
                                __builder.OpenComponent<PlanTimeNumberCell>(173);
                                __builder.AddComponentParameter(174, "Value", (double?)(axis.Fixed));
                                __builder.AddComponentParameter(175, "Label", (string?)(Loc["plantime.plan.fixed"]));
                                __builder.AddComponentParameter(176, "ValueChanged", (Microsoft.AspNetCore.Components.EventCallback<double?>)(Microsoft.AspNetCore.Components.EventCallback.Factory.Create((object)this, new System.Func<double?, System.Threading.Tasks.Task>(__v => SetAxis(qid, a => a.Fixed = __v)))));
                                __builder.CloseComponent();
                                __builder.CloseElement();
                            }
                            __builder.CloseElement();
                        }
                        __builder.CloseElement();

                        // When Table returns null, the table area shows only a hint. The axis
                        // controls above stay visible so the settings can be completed.
                        if (tbl == null)
                        {

                            __builder.OpenElement(177, "p");
                            __builder.AddAttribute(178, "class", "mma-empty-hint");
                            __builder.AddContent(179, Loc["plantime.plan.tableHint"]);
                            __builder.CloseElement();
                        }
                        else
                        {
                            // First throws if the table's row parameter is missing from the
                            // document. colP stays null when the table has no column parameter.
                            var rowP = Doc.Parameters.First(x => x.Id == tbl.RowParameterId);
                            var colP = tbl.ColumnParameterId is { } cid ? Doc.Parameters.First(x => x.Id == cid) : null;
                            // outOfRange is indexed [row, column] like tbl.Seconds. Flagged cells
                            // get plantime-plan-out.
                            var outOfRange = PlanTimePlanner.OutOfRange(Doc, tbl);
                            // Standard times are shown only when allowances exist and the toggle
                            // is on. With no allowances, a stored UseStandard has no effect.
                            var standard = hasAllow && Doc.Planning.UseStandard;

                            __builder.OpenElement(180, "div");
                            __builder.AddAttribute(181, "class", "plantime-plan-toolbar");
                            if (hasAllow)
                            {

                                __builder.OpenElement(182, "label");
                                __builder.OpenElement(183, "input");
                                __builder.AddAttribute(184, "type", "checkbox");
                                __builder.AddAttribute(185, "class", "plantime-plan-standard-toggle");
                                __builder.AddAttribute(186, "checked", Doc.Planning.UseStandard);
                                // Any non-bool change value is treated as unchecked.
                                __builder.AddAttribute(187, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => OnEdit.InvokeAsync(new Action<PlanTimePlanning>(pl => { pl.UseStandard = e.Value is bool b && b; }))));
                                __builder.CloseElement();
                                __builder.AddContent(188, " ");
                                __builder.AddContent(189, Loc["plantime.plan.showStandard"]);
                                __builder.CloseElement();
                            }

                            __builder.OpenElement(190, "button");
                            __builder.AddAttribute(191, "type", "button");
                            __builder.AddAttribute(192, "class", "mma-btn plantime-plan-copy");
                            // Copy receives the same table, parameters and standard flag used for
                            // this render, so the clipboard text matches what is shown.
                            __builder.AddAttribute(193, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Copy(tbl, rowP, colP, standard)));
                            __builder.AddContent(194, Loc["plantime.plan.copy"]);
                            __builder.CloseElement();
                            __builder.CloseElement();
                            if (tbl.Capped)
                            {

                                __builder.OpenElement(195, "p");
                                __builder.AddAttribute(196, "class", "plantime-plan-capped");
                                __builder.AddContent(197, Loc.F("plantime.plan.capped", 400));
                                __builder.CloseElement();
                            }
                            // A host-supplied slot receives everything needed to draw the grid.
                            // Without a slot, a plain HTML table with a caption is rendered here.
                            if (Table is { } tableSlot)
                                __builder.AddContent(198, tableSlot(new PlanTimePlanningTableSlot(Doc, tbl, rowP, colP, outOfRange, standard, unit)));
                            else
                            {

                                __builder.OpenElement(199, "p");
                                __builder.AddAttribute(200, "class", "plantime-plan-caption");
                                __builder.AddContent(201, Caption(rowP, colP, unit));
                                __builder.CloseElement();

                                __builder.OpenElement(202, "div");
                                __builder.AddAttribute(203, "class", "plantime-scroll");
                                __builder.OpenElement(204, "table");
                                __builder.AddAttribute(205, "class", "plantime-table plantime-plan-table");
                                __builder.OpenElement(206, "thead");
                                __builder.OpenElement(207, "tr");
                                __builder.AddMarkupContent(-1, "<th class=\"plantime-plan-corner\"></th>");
                                // With no column parameter, the single data column is headed by
                                // the unit's short name. Otherwise each column value is printed
                                // through F.
                                if (colP == null)
                                {

                                    __builder.OpenElement(208, "th");
                                    __builder.AddContent(209, un);
                                    __builder.CloseElement();
                                }
                                else
                                    foreach (var c in tbl.Columns)
                                    {

                                        __builder.OpenElement(210, "th");
                                        __builder.AddAttribute(211, "class", "num-mono");
                                        __builder.AddContent(212, F(c));
                                        __builder.CloseElement();
                                    }
                                __builder.CloseElement();
                                __builder.CloseElement();

                                __builder.OpenElement(213, "tbody");
                                for (var i = 0; i < tbl.Rows.Count; i++)
                                {

                                    __builder.OpenElement(214, "tr");

                                    __builder.OpenElement(215, "th");
                                    __builder.AddAttribute(216, "class", "num-mono");
                                    __builder.AddContent(217, F(tbl.Rows[i]));
                                    __builder.CloseElement();
                                    // The number of cells per row comes from the second dimension
                                    // of Seconds, not from Columns.
                                    for (var j = 0; j < tbl.Seconds.GetLength(1); j++)
                                    {

                                        __builder.OpenElement(218, "td");
                                        __builder.AddAttribute(219, "class", $"plantime-plan-cell num-mono {(outOfRange[i, j] ? "plantime-plan-out" : "")}");
                                        // An empty cell renders as a dash. A filled cell is shown
                                        // in the planning unit, converted to standard time when
                                        // standard is on.
                                        if (tbl.Seconds[i, j] is { } sec)
                                            __builder.AddContent(220, PlanTimeUnits.Format(standard ? PlanTimePlanner.StandardSeconds(Doc.Planning, sec) : sec, unit));
                                        else
                                            __builder.AddContent(221, "–");
                                        __builder.CloseElement();
                                    }
                                    __builder.CloseElement();
                                }
                                __builder.CloseElement();
                                __builder.CloseElement();
                                __builder.CloseElement();
                            }
                        }
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                }
            }
        }
    }

    /// <summary>
    /// Uses invariant culture with up to three decimals and no trailing zeros, so headers and
    /// clipboard text always use a dot as the separator. Examples: 3.0 gives "3", 2.5 gives "2.5",
    /// 1.23456 gives "1.235".
    /// </summary>
    private static string F(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
    /// <summary>
    /// Maps 0 to null so numeric cells show zero as empty.
    /// </summary>
    private static double? Z(double v) => v == 0 ? null : v;
    /// <summary>
    /// Appends the unit in parentheses only when it is non-empty. Example: Name "Length" with Unit
    /// "mm" gives "Length (mm)".
    /// </summary>
    private static string Name(PlanTimeParameter p) => p.Unit.Length > 0 ? $"{p.Name} ({p.Unit})" : p.Name;

    /// <summary>
    /// The arrow marks which parameter runs down the rows and which runs across the columns.
    /// Example: "Length (mm) ↓ \ Width (mm) → (unit)"; without a column it reads "Length (mm) ↓
    /// (unit)".
    /// </summary>
    private static string Caption(PlanTimeParameter rowP, PlanTimeParameter? colP, Z2TimeUnit unit) =>
        colP == null ? $"{Name(rowP)} ↓ ({PlanTimeUnits.Short(unit)})" : $"{Name(rowP)} ↓ \\ {Name(colP)} → ({PlanTimeUnits.Short(unit)})";

    /// <summary>Skutečnou změnu osy předá hostu ([Z]), aby se šla vrátit.</summary>
    private Task SetAxis(Guid pid, Action<PlanTimeTableAxis> change) => OnEdit.InvokeAsync(
        new Action<PlanTimePlanning>(pl =>
        {
            // Works on the PlanTimePlanning the host hands in, not on Doc directly. When the
            // parameter has no axis yet, one is created and appended before the change is applied.
            // The first edit of any field therefore materializes the axis, and its other fields
            // keep their defaults.
            var a = pl.Table.FirstOrDefault(x => x.ParameterId == pid);
            if (a == null)
            {
                a = new PlanTimeTableAxis { ParameterId = pid };
                pl.Table.Add(a);
            }
            change(a);
        }));

    /// <summary>Úmyslná kopie (jako Fliik B) — schránka se při rozkliku nepíše.</summary>
    private async Task Copy(PlanTimeTable table, PlanTimeParameter rowP, PlanTimeParameter? colP, bool standard)
    {
        // The unit is read from Doc when the button is clicked, not taken from the render.
        var unit = Doc.PlanningUnit;
        var sb = new StringBuilder();
        // The header row starts with a tab so the column headers line up after the row-label
        // column.
        if (colP == null) sb.Append('\t').Append(PlanTimeUnits.Short(unit));
        else foreach (var c in table.Columns) sb.Append('\t').Append(F(c));
        for (var i = 0; i < table.Rows.Count; i++)
        {
            // Each row starts on a new line with its formatted row value, followed by
            // tab-separated cells. An empty cell becomes an empty string here, where the screen
            // shows a dash. Example with no column parameter: "\t<unit>\n1\t<time>\n2\t<time>".
            sb.Append('\n').Append(F(table.Rows[i]));
            for (var j = 0; j < table.Seconds.GetLength(1); j++)
                sb.Append('\t').Append(table.Seconds[i, j] is { } sec ? PlanTimeUnits.Format(standard ? PlanTimePlanner.StandardSeconds(Doc.Planning, sec) : sec, unit) : "");
        }
        // Any failure from the clipboard call or the toast is swallowed. The user then sees no
        // confirmation and no error.
        try
        {
            await JS.InvokeVoidAsync("navigator.clipboard.writeText", sb.ToString());
            await Toast.Show(Loc["plantime.plan.copied"]);
        }
        catch (Exception) { }
    }
}
