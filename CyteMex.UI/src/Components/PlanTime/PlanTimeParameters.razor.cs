/*
 * Renders the parameter list of a PlanTimeDocument as an editable table with an add button and a
 * removal dialog, without changing the document itself. Edits to name, unit or symbol go out
 * through OnEdit as a parameter id plus a mutator, and the parent applies them. Adding is handed
 * to OnAdd. Removal first goes through AskRemove: a parameter with no values is removed at once,
 * otherwise its id is kept in _ask, the dialog renders, and Cancel or ConfirmRemove clear it
 * again. _ask is the only state the component holds between renders.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Soltelix.Core.PlanTime;
using CyteMex.UI.Services;

namespace CyteMex.UI.Components.PlanTime;

/// <summary>Parameter list on its own screen. Rows are addressed by the parameter's
/// stable id.</summary>
public class PlanTimeParameters : ComponentBase
{
    /// <summary>
    /// Defaults to an empty document, so a render before the parent sets it shows the empty hint.
    /// </summary>
    [Parameter] [EditorRequired] public PlanTimeDocument Doc { get; set; } = new();
    [Parameter] public EventCallback OnAdd { get; set; }
    /// <summary>id + mutator. Parameters are stored by stable instance id, so a
    /// straight duplicate name (extensible sets can repeat a label) can't hijack rows.</summary>
    [Parameter] public EventCallback<(Guid Id, Action<PlanTimeParameter> Change)> OnEdit { get; set; }
    [Parameter] public EventCallback<Guid> OnRemove { get; set; }

    /// <summary>
    /// The parent decides how to apply the mutator; it receives the id and must find the matching
    /// parameter itself.
    /// </summary>
    private Task Change(Guid id, Action<PlanTimeParameter> change) => OnEdit.InvokeAsync((id, change));

    [Inject] private LocService Loc { get; set; } = null!;
    /// <summary>
    /// Id of the parameter awaiting confirmation; null means no dialog is shown.
    /// </summary>
    private Guid? _ask;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "plantime-params");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "mma-eyebrow");
        builder.AddContent(6, Loc["plantime.params.title"]);
        builder.CloseElement();

        // With no parameters the hint is shown and the header is skipped, but the table and an
        // empty tbody are still rendered.
        if (Doc.Parameters.Count == 0)
        {
            builder.OpenElement(7, "p");
            builder.AddAttribute(8, "class", "mma-empty-hint");
            builder.AddContent(10, Loc["plantime.params.empty"]);
            builder.CloseElement();
        }

        builder.OpenElement(11, "table");
        builder.AddAttribute(12, "class", "plantime-table");
        if (Doc.Parameters.Count > 0)
        {
            builder.OpenElement(14, "thead");
            builder.OpenElement(16, "tr");
            builder.OpenElement(18, "th");
            builder.AddContent(20, Loc["plantime.params.name"]);
            builder.CloseElement();
            builder.OpenElement(21, "th");
            builder.AddContent(23, Loc["plantime.params.unit"]);
            builder.CloseElement();
            builder.OpenElement(24, "th");
            builder.AddContent(26, Loc["plantime.params.symbol"]);
            builder.CloseElement();
            builder.AddMarkupContent(27, "<th></th>");
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(28, "tbody");
        foreach (var param in Doc.Parameters)
        {
            // Handlers capture this Guid, not the parameter object, so an edit or removal refers
            // to the parameter by id when it fires.
            var id = param.Id;
            builder.OpenElement(30, "tr");
            builder.AddAttribute(31, "data-param", id);

            builder.OpenElement(33, "td");
            builder.OpenElement(35, "input");
            builder.AddAttribute(36, "class", "mma-input plantime-param-name");
            builder.AddAttribute(37, "value", BindConverter.FormatValue(param.Name));
            // Input is trimmed and null becomes an empty string before the mutator assigns it.
            builder.AddAttribute(38, "onchange", EventCallback.Factory.CreateBinder<string>(this,
                v => Change(id, x => x.Name = (v ?? "").Trim()), param.Name));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(41, "td");
            builder.OpenElement(43, "input");
            builder.AddAttribute(44, "class", "mma-input plantime-param-unit");
            builder.AddAttribute(45, "value", BindConverter.FormatValue(param.Unit));
            builder.AddAttribute(46, "onchange", EventCallback.Factory.CreateBinder<string>(this,
                v => Change(id, x => x.Unit = (v ?? "").Trim()), param.Unit));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(49, "td");
            builder.OpenElement(51, "input");
            builder.AddAttribute(52, "class", "mma-input plantime-param-symbol");
            // The placeholder shows Doc.SymbolOf(param) while the symbol box is empty.
            builder.AddAttribute(53, "placeholder", Doc.SymbolOf(param));
            builder.AddAttribute(54, "value", BindConverter.FormatValue(param.Symbol));
            builder.AddAttribute(55, "onchange", EventCallback.Factory.CreateBinder<string>(this,
                v => Change(id, x => x.Symbol = (v ?? "").Trim()), param.Symbol));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(58, "td");
            builder.OpenElement(60, "button");
            builder.AddAttribute(61, "type", "button");
            builder.AddAttribute(62, "class", "mma-btn plantime-param-remove");
            // Appending the parameter name gives each remove button a distinct accessible label.
            builder.AddAttribute(63, "aria-label", Loc["plantime.params.remove"] + " – " + param.Name);
            // Clicks go through AskRemove rather than straight to OnRemove, so parameters that
            // hold values get a confirmation first.
            builder.AddAttribute(64, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AskRemove(id)));
            builder.AddContent(66, Loc["plantime.params.remove"]);
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(68, "button");
        builder.AddAttribute(69, "type", "button");
        builder.AddAttribute(70, "class", "mma-btn mma-btn-primary plantime-param-add");
        // The add button only raises OnAdd; any new row comes from the parent updating Doc.
        builder.AddAttribute(71, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnAdd));
        builder.AddContent(73, Loc["plantime.params.add"]);
        builder.CloseElement();
        builder.CloseElement();

        // The dialog needs both a pending id and a parameter that still has that id in Doc. If the
        // parameter is gone, nothing renders, although _ask stays set.
        if (_ask is { } ask && Doc.Parameters.FirstOrDefault(p => p.Id == ask) is { } asked)
        {
            builder.OpenElement(74, "div");
            builder.AddAttribute(75, "class", "sdd-modal-backdrop");
            builder.OpenElement(77, "div");
            builder.AddAttribute(78, "class", "sdd-modal");
            builder.AddAttribute(79, "role", "dialog");
            builder.AddAttribute(80, "aria-modal", "true");

            builder.OpenElement(82, "div");
            builder.AddAttribute(83, "class", "sdd-modal-title");
            builder.AddContent(85, Loc["plantime.params.removeTitle"]);
            builder.CloseElement();

            builder.OpenElement(87, "div");
            builder.AddAttribute(88, "class", "sdd-modal-text plantime-param-remove-text");
            // The message is filled with the parameter name and its value count, e.g. a name and 3
            // when three values would be lost.
            builder.AddContent(90, Loc.F("plantime.params.removeText", asked.Name, Doc.ValueCount(ask)));
            builder.CloseElement();

            builder.OpenElement(92, "div");
            builder.AddAttribute(93, "class", "sdd-modal-actions");
            builder.OpenElement(95, "button");
            builder.AddAttribute(96, "type", "button");
            builder.AddAttribute(97, "class", "mma-btn");
            // Clearing _ask is enough to close the dialog, because an EventCallback created with
            // this re-renders the component after the handler.
            builder.AddAttribute(98, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _ask = null; }));
            builder.AddContent(100, Loc["plantime.cancel"]);
            builder.CloseElement();
            builder.OpenElement(102, "button");
            builder.AddAttribute(103, "type", "button");
            builder.AddAttribute(104, "class", "mma-btn mma-btn-primary plantime-param-remove-confirm");
            builder.AddAttribute(105, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmRemove));
            builder.AddContent(107, Loc["plantime.params.remove"]);
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }
    }

    private Task AskRemove(Guid id)
    {
        // Zero values means nothing is lost, so the parameter is removed without a dialog; any
        // count above zero stores the id and waits for confirmation.
        if (Doc.ValueCount(id) == 0) return OnRemove.InvokeAsync(id);
        _ask = id; // parameter still carries data → confirm first
        return Task.CompletedTask;
    }

    private Task ConfirmRemove()
    {
        // Without a pending id there is nothing to confirm, so a second click after the dialog has
        // closed does nothing.
        if (_ask is not { } id) return Task.CompletedTask;
        // Cleared before the callback, so the next render drops the dialog whatever the parent
        // does with the removal.
        _ask = null;
        return OnRemove.InvokeAsync(id);
    }
}
