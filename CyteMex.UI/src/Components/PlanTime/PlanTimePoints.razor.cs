/*
 * Renders the PlanTime points panel: a scrolling table with one row per point (selection,
 * inclusion, time, one column per variable, note, origin, remove), a row of per-variable formula
 * inputs, action buttons, and a dialog that confirms removing the marked points. The component
 * never changes Doc itself: every edit is handed to the parent through a callback, with OnEdit
 * carrying an action that mutates one point, so changes show up only in a later Doc. Only the
 * marked ids and the dialog flag live here. Both are checked against the current points on each
 * parameter set and render, so ids of points that have gone away are ignored.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Soltelix.Core.PlanTime;
using CyteMex.UI.Services;

namespace CyteMex.UI.Components.PlanTime;

/// Bloc de la columna de la dreta: les dades experimentals del PlanTime
/// (<see cref="PlanTimePoint"/>) i l'acció d'afegir-ne un a mà. Mostra
/// totes les variables, incloses les derivades calculades per la fórmula.
public class PlanTimePoints : ComponentBase
{
    /// <summary>
    /// Added as a bare attribute to every element, including the raw markup strings below, so the
    /// component's scoped styles match them; any new element needs it too.
    /// </summary>
    private const string Scope = "b-8feeni3ryr";

    /// <summary>
    /// Gives texts by key with Loc[key], or formatted with arguments through Loc.F(key, ...).
    /// </summary>
    [Inject] private LocService Loc { get; set; } = default!;

    /// <summary>
    /// Read only: edits go out as callbacks, and this component shows the result when the parent
    /// passes Doc again.
    /// </summary>
    [Parameter, EditorRequired] public PlanTimeDocument Doc { get; set; } = new();

    /// <summary>Acció d'afegir-ne un a mà.</summary>
    [Parameter] public EventCallback OnAdd { get; set; }

    /// <summary>
    /// Editar-ne un: l'id del punt editat i l'acció que el canvia.
    /// </summary>
    [Parameter] public EventCallback<(Guid pointId, Action<PlanTimePoint> change)> OnEdit { get; set; }

    /// <summary>Esborrar-ne un.</summary>
    [Parameter] public EventCallback<Guid> OnRemove { get; set; }

    /// <summary>Agafar els punts.</summary>
    [Parameter] public EventCallback OnTakeOver { get; set; }

    /// <summary>L'acció d'agafar els punts és disponible.</summary>
    [Parameter] public bool CanTakeOver { get; set; }

    /// <summary>Enganxar punts des d'una planilla.</summary>
    [Parameter] public EventCallback OnPaste { get; set; }

    /// <summary>Esborrar els punts marcats, d'un cop.</summary>
    [Parameter] public EventCallback<IReadOnlyList<Guid>> OnRemoveMany { get; set; }

    /// <summary>Posar o treure la fórmula d'una variable: id de la variable i text.</summary>
    [Parameter] public EventCallback<(Guid parameterId, string formula)> OnFormula { get; set; }

    /// <summary>
    /// Formats a number with up to three decimals, invariant culture, without trailing zeros:
    /// 1.23456 gives "1.235" and 2.0 gives "2".
    /// </summary>
    private static string F(double v) => v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Els punts marcats, per esborrar-los de l'únic cop.</summary>
    private readonly HashSet<Guid> _selected = new();

    /// <summary>
    /// Whether the remove-many dialog is open. It is set by the remove-selected button and cleared
    /// by Cancel, by RemoveSelected, and by OnParametersSet when nothing marked remains.
    /// </summary>
    private bool _confirm;

    /// <summary>
    /// Counts only points still in Doc, so stale ids left in _selected don't inflate it: with three
    /// ids marked and one point removed elsewhere, this gives 2.
    /// </summary>
    private int SelectedCount => Doc.Points.Count(p => _selected.Contains(p.Id));

    /// <summary>
    /// If the parent removed every marked point while the dialog was open, the flag is dropped
    /// here. Otherwise the dialog would pop up again as soon as a new point is marked.
    /// </summary>
    protected override void OnParametersSet()
    {
        // The render also requires SelectedCount > 0, so this reset affects only what happens
        // later, not the current frame.
        if (_confirm && SelectedCount == 0) _confirm = false;
    }

    /// <summary>
    /// Sequence numbers are fixed per source position and repeat inside loops, as the render tree
    /// diff expects. Keep them constant and increasing when adding elements.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "plantime-points");
        b.AddAttribute(2, Scope);

        // The no-variables hint and the no-points hint are independent, so both can show at once.
        if (Doc.Parameters.Count == 0)
        {
            b.OpenElement(3, "p");
            b.AddAttribute(4, "class", "mma-empty-hint plantime-points-noparams");
            b.AddAttribute(5, Scope);
            b.AddContent(6, Loc["plantime.points.noParams"]);
            b.CloseElement();
        }

        if (Doc.Points.Count == 0)
        {
            b.OpenElement(7, "p");
            b.AddAttribute(8, "class", "mma-empty-hint");
            b.AddAttribute(9, Scope);
            b.AddContent(10, Loc["plantime.points.empty"]);
            b.CloseElement();
        }
        else
        {
            // Derived values are computed once per render and then read cell by cell through
            // values.Value(point, pid).
            var values = PlanTimePlanner.Values(Doc);
            // The same label heads the time column and names each time cell, with the short name
            // of the display unit.
            var timeLabel = Loc.F("plantime.points.time", PlanTimeUnits.Short(Doc.Header.DisplayUnit));

            b.OpenElement(11, "div");
            b.AddAttribute(12, "class", "plantime-scroll");
            b.AddAttribute(13, Scope);
            b.OpenElement(14, "table");
            b.AddAttribute(15, "class", "plantime-table plantime-points-table");
            b.AddAttribute(16, Scope);

            // Capçalera: noms de les columnes.
            b.OpenElement(17, "thead");
            b.AddAttribute(18, Scope);
            b.OpenElement(19, "tr");
            b.AddAttribute(20, Scope);

            b.OpenElement(21, "th");
            b.AddAttribute(22, Scope);
            b.OpenElement(23, "input");
            b.AddAttribute(24, "type", "checkbox");
            b.AddAttribute(25, "class", "mma-check plantime-select-all");
            b.AddAttribute(26, "aria-label", Loc["plantime.points.selectAll"]);
            // Checked only when every current point is marked; the Count guard keeps an empty list
            // from reading as all marked.
            b.AddAttribute(27, "checked", Doc.Points.Count > 0 && Doc.Points.All(p => _selected.Contains(p.Id)));
            // A checkbox change carries a bool, and anything other than true counts as unchecked.
            // Unchecking clears the whole set, stale ids included.
            b.AddAttribute(28, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SelectAll(e.Value is true)));
            b.AddAttribute(29, Scope);
            b.CloseElement();
            b.CloseElement();
            b.AddMarkupContent(30, "\n");

            b.OpenElement(31, "th");
            b.AddAttribute(32, Scope);
            b.AddContent(33, Loc["plantime.points.included"]);
            b.CloseElement();
            b.AddMarkupContent(34, "\n");

            b.OpenElement(35, "th");
            b.AddAttribute(36, Scope);
            b.AddContent(37, timeLabel);
            b.CloseElement();

            foreach (var parameter in Doc.Parameters)
            {
                b.OpenElement(38, "th");
                b.AddAttribute(39, Scope);
                b.AddContent(40, parameter.Name);
                b.AddContent(41, " ");
                // The unit appears in parentheses only when it is non-empty; otherwise an empty
                // string keeps the content sequence the same.
                b.AddContent(42, parameter.Unit.Length > 0 ? "(" + parameter.Unit + ")" : "");
                b.AddContent(43, " ");
                b.OpenElement(44, "span");
                b.AddAttribute(45, "class", "plantime-col-symbol");
                b.AddAttribute(46, Scope);
                b.AddContent(47, Doc.SymbolOf(parameter));
                b.CloseElement();
                b.CloseElement();
            }

            b.OpenElement(48, "th");
            b.AddAttribute(49, Scope);
            b.AddContent(50, Loc["plantime.points.note"]);
            b.CloseElement();
            b.AddMarkupContent(51, "\n");

            b.OpenElement(52, "th");
            b.AddAttribute(53, Scope);
            b.AddContent(54, Loc["plantime.points.origin"]);
            b.CloseElement();
            // The last header cell, for the remove-button column, is written as raw markup, so
            // Scope has to be interpolated by hand.
            b.AddMarkupContent(55, $"\n<th {Scope}></th>");
            b.CloseElement();
            b.AddMarkupContent(56, "\n");

            // Fila de les fórmules, una per variable.
            b.OpenElement(57, "tr");
            b.AddAttribute(58, "class", "plantime-formula-row");
            b.AddAttribute(59, Scope);
            // Three empty cells line up under the select, included and time columns; the three
            // after the loop match note, origin and remove.
            b.AddMarkupContent(60, $"<th {Scope}></th><th {Scope}></th><th {Scope}></th>");
            foreach (var parameter in Doc.Parameters)
            {
                // The id is read into a local at render time, and the change handler below uses
                // that value.
                var pid = parameter.Id;
                b.OpenElement(61, "th");
                b.AddAttribute(62, "data-formula", pid);
                b.AddAttribute(63, Scope);
                b.OpenElement(64, "input");
                b.AddAttribute(65, "class", "mma-input plantime-col-formula");
                b.AddAttribute(66, "placeholder", Loc["plantime.points.formulaNone"]);
                b.AddAttribute(67, "aria-label", Loc.F("plantime.points.formulaOf", parameter.Name));
                b.AddAttribute(68, "value", BindConverter.FormatValue(Doc.FormulaOf(pid)));
                // Sends the variable id and the typed text to the parent; a null from the binder
                // becomes "", so an emptied field still reaches OnFormula.
                b.AddAttribute(69, "onchange", EventCallback.Factory.CreateBinder(this,
                    v => OnFormula.InvokeAsync((pid, v ?? "")), Doc.FormulaOf(pid)));
                // Marks value as updated by this handler, so the renderer keeps the text the user
                // typed in step with the bound value.
                b.SetUpdatesAttributeName("value");
                b.AddAttribute(70, Scope);
                b.CloseElement();
                // A problem line appears only for a variable that has a formula and for which the
                // planner reports a problem.
                if (PlanTimePlanner.HasFormula(Doc, pid))
                {
                    var problem = PlanTimePlanner.FormulaProblemOf(Doc, pid);
                    if (problem != null)
                    {
                        b.OpenElement(71, "small");
                        b.AddAttribute(72, "class", "plantime-col-formula-problem");
                        b.AddAttribute(73, Scope);
                        b.AddContent(74, PlanTimeTexts.FormulaProblem(Loc, problem));
                        b.CloseElement();
                    }
                }
                b.CloseElement();
            }
            b.AddMarkupContent(75, $"<th {Scope}></th><th {Scope}></th><th {Scope}></th>");
            b.CloseElement();
            b.CloseElement();
            b.AddMarkupContent(76, "\n");

            // Cos: un punt per fila.
            b.OpenElement(77, "tbody");
            b.AddAttribute(78, Scope);
            foreach (var point in Doc.Points)
            {
                var id = point.Id;
                b.OpenElement(79, "tr");
                b.AddAttribute(80, "data-point", id);
                // Excluded points get plantime-excluded; included ones get an empty class.
                b.AddAttribute(81, "class", point.Included ? "" : "plantime-excluded");
                b.AddAttribute(82, Scope);

                b.OpenElement(83, "td");
                b.AddAttribute(84, Scope);
                b.OpenElement(85, "input");
                b.AddAttribute(86, "type", "checkbox");
                b.AddAttribute(87, "class", "mma-check plantime-cell-select");
                b.AddAttribute(88, "aria-label", Loc["plantime.points.select"]);
                b.AddAttribute(89, "checked", _selected.Contains(id));
                // Marking only touches the local set; no parent callback runs until the marked
                // points are removed.
                b.AddAttribute(90, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Select(id, e.Value is true)));
                b.AddAttribute(91, Scope);
                b.CloseElement();
                b.CloseElement();
                b.AddMarkupContent(92, "\n");

                b.OpenElement(93, "td");
                b.AddAttribute(94, Scope);
                b.OpenElement(95, "input");
                b.AddAttribute(96, "type", "checkbox");
                b.AddAttribute(97, "class", "mma-check plantime-cell-included");
                b.AddAttribute(98, "checked", point.Included);
                // Unlike marking, inclusion is part of the point, so it goes to the parent as an
                // edit.
                b.AddAttribute(99, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                    e => Change(id, x => x.Included = e.Value is true)));
                b.AddAttribute(100, Scope);
                b.CloseElement();
                b.CloseElement();
                b.AddMarkupContent(101, "\n");

                b.OpenElement(102, "td");
                b.AddAttribute(103, "class", "plantime-cell-time");
                b.AddAttribute(104, Scope);
                b.OpenComponent<PlanTimeNumberCell>(105);
                // Time is stored in seconds and shown in the document's display unit. Edits are
                // converted back with FromUnit, and a cleared cell stores 0 seconds.
                b.AddComponentParameter(106, "Value", (double?)PlanTimeUnits.ToUnit(point.TimeSeconds, Doc.Header.DisplayUnit));
                b.AddComponentParameter(107, "Min", (double?)0d);
                b.AddComponentParameter(108, "Label", timeLabel);
                b.AddComponentParameter(109, "ValueChanged", EventCallback.Factory.Create<double?>(this,
                    v => Change(id, x => x.TimeSeconds = v is { } u ? PlanTimeUnits.FromUnit(u, Doc.Header.DisplayUnit) : 0d)));
                b.CloseComponent();
                b.CloseElement();

                foreach (var parameter in Doc.Parameters)
                {
                    var pid = parameter.Id;
                    // A variable with a formula gets a read-only cell showing the computed value,
                    // or an empty cell when there is none for this point. Other variables get an
                    // editable number cell.
                    if (PlanTimePlanner.HasFormula(Doc, pid))
                    {
                        b.OpenElement(110, "td");
                        b.AddAttribute(111, "class", "plantime-cell-value plantime-cell-derived");
                        b.AddAttribute(112, Scope);
                        b.OpenElement(113, "span");
                        b.AddAttribute(114, "class", "num-mono");
                        b.AddAttribute(115, Scope);
                        b.AddContent(116, values.Value(point, pid) is { } derived ? F(derived) : "");
                        b.CloseElement();
                        b.CloseElement();
                    }
                    else
                    {
                        b.OpenElement(117, "td");
                        b.AddAttribute(118, "class", "plantime-cell-value");
                        b.AddAttribute(119, Scope);
                        b.OpenComponent<PlanTimeNumberCell>(120);
                        // No entry for the variable shows as an empty cell rather than 0.
                        b.AddComponentParameter(121, "Value", point.Values.TryGetValue(pid, out var measured) ? measured : (double?)null);
                        b.AddComponentParameter(122, "Label", parameter.Name);
                        b.AddComponentParameter(123, "ValueChanged", EventCallback.Factory.Create<double?>(this,
                            v => Change(id, x =>
                            {
                                // Clearing the cell removes the key instead of storing a number,
                                // so missing and zero stay distinct.
                                if (v is { } d) x.Values[pid] = d;
                                else x.Values.Remove(pid);
                            })));
                        b.CloseComponent();
                        b.CloseElement();
                    }
                }

                b.OpenElement(124, "td");
                b.AddAttribute(125, Scope);
                b.OpenElement(126, "input");
                b.AddAttribute(127, "class", "mma-input plantime-cell-note");
                b.AddAttribute(128, "value", BindConverter.FormatValue(point.Note));
                // The note is trimmed before storing, and null becomes "".
                b.AddAttribute(129, "onchange", EventCallback.Factory.CreateBinder(this,
                    v => Change(id, x => x.Note = (v ?? "").Trim()), point.Note));
                b.SetUpdatesAttributeName("value");
                b.AddAttribute(130, Scope);
                b.CloseElement();
                b.CloseElement();
                b.AddMarkupContent(131, "\n");

                b.OpenElement(132, "td");
                b.AddAttribute(133, "class", "plantime-cell-origin");
                b.AddAttribute(134, Scope);
                b.AddContent(135, OriginText(point));
                b.CloseElement();
                b.AddMarkupContent(136, "\n");

                b.OpenElement(137, "td");
                b.AddAttribute(138, Scope);
                b.OpenElement(139, "button");
                b.AddAttribute(140, "type", "button");
                b.AddAttribute(141, "class", "mma-btn plantime-point-remove");
                b.AddAttribute(142, "aria-label", Loc["plantime.points.remove"]);
                // A single row is removed at once, without the confirmation used for several.
                b.AddAttribute(143, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnRemove.InvokeAsync(id)));
                b.AddAttribute(144, Scope);
                b.AddMarkupContent(145, "&#128465;");
                b.CloseElement();
                b.CloseElement();
                b.CloseElement();
            }
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
            b.AddMarkupContent(146, "\n");

            b.OpenElement(147, "p");
            b.AddAttribute(148, "class", "mma-empty-hint plantime-points-formula-hint");
            b.AddAttribute(149, Scope);
            b.AddContent(150, Loc["plantime.points.formulaHint"]);
            b.CloseElement();
        }

        // Accions.
        b.OpenElement(151, "div");
        b.AddAttribute(152, "class", "plantime-points-actions");
        b.AddAttribute(153, Scope);

        b.OpenElement(154, "button");
        b.AddAttribute(155, "type", "button");
        b.AddAttribute(156, "class", "mma-btn mma-btn-primary plantime-point-add");
        // Add and paste forward the parent's callbacks directly; this component keeps no state for
        // them.
        b.AddAttribute(157, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnAdd));
        b.AddAttribute(158, Scope);
        b.AddContent(159, Loc["plantime.points.add"]);
        b.CloseElement();
        b.AddMarkupContent(160, "\n");

        b.OpenElement(161, "button");
        b.AddAttribute(162, "type", "button");
        b.AddAttribute(163, "class", "mma-btn plantime-point-paste");
        b.AddAttribute(164, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnPaste));
        b.AddAttribute(165, Scope);
        b.AddContent(166, Loc["plantime.points.paste"]);
        b.CloseElement();
        b.AddMarkupContent(167, "\n");

        b.OpenElement(168, "button");
        b.AddAttribute(169, "type", "button");
        b.AddAttribute(170, "class", "mma-btn plantime-points-remove-selected");
        // Disabled when no current point is marked. The click only opens the dialog; removal waits
        // for confirmation.
        b.AddAttribute(171, "disabled", SelectedCount == 0);
        b.AddAttribute(172, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _confirm = true; }));
        b.AddAttribute(173, Scope);
        b.AddContent(174, Loc.F("plantime.points.removeSelected", SelectedCount));
        b.CloseElement();

        // Take-over is offered only when the parent says it is available.
        if (CanTakeOver)
        {
            b.OpenElement(175, "button");
            b.AddAttribute(176, "type", "button");
            b.AddAttribute(177, "class", "mma-btn plantime-take-over");
            b.AddAttribute(178, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnTakeOver));
            b.AddAttribute(179, Scope);
            b.AddContent(180, Loc["plantime.points.takeOver"]);
            b.CloseElement();
        }
        b.CloseElement();

        // Confirmació d'esborrar els marcats.
        if (_confirm && SelectedCount > 0)
        {
            b.OpenElement(181, "div");
            b.AddAttribute(182, "class", "sdd-modal-backdrop");
            b.AddAttribute(183, Scope);
            b.OpenElement(184, "div");
            b.AddAttribute(185, "class", "sdd-modal plantime-points-remove-dialog");
            b.AddAttribute(186, "role", "dialog");
            b.AddAttribute(187, "aria-modal", "true");
            b.AddAttribute(188, Scope);

            b.OpenElement(189, "div");
            b.AddAttribute(190, "class", "sdd-modal-title");
            b.AddAttribute(191, Scope);
            b.AddContent(192, Loc["plantime.points.removeManyTitle"]);
            b.CloseElement();
            b.AddMarkupContent(193, "\n");

            b.OpenElement(194, "div");
            b.AddAttribute(195, "class", "sdd-modal-text");
            b.AddAttribute(196, Scope);
            // The dialog text shows SelectedCount, which is the same count RemoveSelected will
            // send.
            b.AddContent(197, Loc.F("plantime.points.removeManyText", SelectedCount));
            b.CloseElement();
            b.AddMarkupContent(198, "\n");

            b.OpenElement(199, "div");
            b.AddAttribute(200, "class", "sdd-modal-actions");
            b.AddAttribute(201, Scope);

            b.OpenElement(202, "button");
            b.AddAttribute(203, "type", "button");
            b.AddAttribute(204, "class", "mma-btn plantime-points-remove-cancel");
            b.AddAttribute(205, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _confirm = false; }));
            b.AddAttribute(206, Scope);
            b.AddContent(207, Loc["plantime.cancel"]);
            b.CloseElement();
            b.AddMarkupContent(208, "\n");

            b.OpenElement(209, "button");
            b.AddAttribute(210, "type", "button");
            b.AddAttribute(211, "class", "mma-btn mma-btn-primary plantime-points-remove-confirm");
            b.AddAttribute(212, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RemoveSelected));
            b.AddAttribute(213, Scope);
            b.AddContent(214, Loc["plantime.points.removeConfirm"]);
            b.CloseElement();

            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
        }
        b.CloseElement();
    }

    /// <summary>
    /// Adding an id twice or removing an absent one leaves the set unchanged.
    /// </summary>
    private void Select(Guid id, bool on)
    {
        if (on) _selected.Add(id); else _selected.Remove(id);
    }

    /// <summary>
    /// Marks every current point, or clears the whole set, stale ids included.
    /// </summary>
    private void SelectAll(bool on)
    {
        if (on) foreach (var p in Doc.Points) _selected.Add(p.Id);
        else _selected.Clear();
    }

    /// <summary>
    /// Collects the marked ids that still match points, in document order, and then clears the flag
    /// and the selection before awaiting. The dialog closes and the marks reset even when the
    /// parent handler takes time. With no matching ids, the parent is not called.
    /// </summary>
    private async Task RemoveSelected()
    {
        var ids = Doc.Points.Where(p => _selected.Contains(p.Id)).Select(p => p.Id).ToList();
        _confirm = false;
        _selected.Clear();
        if (ids.Count > 0) await OnRemoveMany.InvokeAsync(ids);
    }

    /// <summary>
    /// Wraps a mutation of one point in an OnEdit call; the parent runs the action against its own
    /// copy of the point with that id.
    /// </summary>
    private Task Change(Guid id, Action<PlanTimePoint> change) => OnEdit.InvokeAsync((id, change));

    /// <summary>
    /// L'origen, escadissat dins de la cel·la: el nom de l'estudi i, en una
    /// visita, la volta on es va mesurar.
    /// </summary>
    private string OriginText(PlanTimePoint pt)
    {
        // No origin gives an empty text. An origin with a cycle number gives the formatted
        // study-and-cycle text; otherwise it gives just the study name, or "" when that is null.
        var o = pt.Origin;
        return o?.CycleNumber is { } n ? Loc.F("plantime.points.originCycle", o.StudyName, n)
            : o?.StudyName ?? "";
    }
}
