/*
 * Renders a segment-editing modal by hand in BuildRenderTree, with fields for name, measurement
 * point, default quantity and target interval ε, plus an optional parameter list edited through a
 * nested Z2ParametersEditor. OnInitialized copies the incoming parameters once into private
 * fields, the inputs write back to those fields, and Save sends trimmed and clamped copies to
 * OnSave. Parameter add, update and remove callbacks change the caller's Parameters list directly.
 * The component subscribes to Loc.Changed so it re-renders when the language changes, and Dispose
 * unsubscribes. A backdrop click, Escape or Cancel only raises OnDismiss, so closing the modal is
 * up to the parent.
 */
using CyteMex.UI.Services;

namespace CyteMex.UI.Components;

using System;
using System.Linq;
using System.Globalization;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Collections.Generic;
using CyteMex.UI.Components.Z2;
using Soltelix.Core.Z2;

/// <summary>Modal backdrop s úpravou segmentu: názov + merací bod, default qty
/// a default merný interval ε.</summary>
public class Z2SegmentEditorModal : ComponentBase, IDisposable
{
    [Parameter] public string Title { get; set; } = "";
    [Parameter] public string Name { get; set; } = "";
    [Parameter] public string MeasurementPoint { get; set; } = "";
    [Parameter] public double DefaultQuantity { get; set; } = 1;
    /// <summary>Labely segmentov, ktoré nemá viditeľný kandidát vymeniť → obsadené (Z2BusinessRules).</summary>
    [Parameter] public IReadOnlyCollection<string> TakenLabels { get; set; } = Array.Empty<string>();
    /// <summary>Koľko hodnôt vie segment prezentovať (AF predošlého): hard-required voľby v 0..(N-1)
    /// platia dotiaľ a nad tým default. 0 = nevediem (plánovač — N je neznáme, nech makrá používajú default).</summary>
    [Parameter] public Func<Guid, int> ValueCount { get; set; } = _ => 0;

    /// <summary>
    /// These working copies are bound to the inputs. They are seeded only in OnInitialized, so
    /// parent changes to Name, MeasurementPoint, DefaultQuantity or TargetEpsilon after the first
    /// render do not reach the open modal.
    /// </summary>
    private string _name = "";
    private string _mp = "";
    private double _qty = 1;
    /// <summary>
    /// 5 is the fallback ε, used when TargetEpsilon is not positive and again in Save.
    /// </summary>
    private double _targetEps = 5;

    /// <summary>Uloženie z plánovača: default merný interval ε (strana voliteľná, segment ho má teraz).</summary>
    [Parameter] public double TargetEpsilon { get; set; }
    [Inject] private LocService Loc { get; set; } = default!;

    /// <summary>(name, measurementPoint, defaultQuantity, targetEpsilon).</summary>
    [Parameter] public EventCallback<(string Name, string MeasurementPoint, double DefaultQuantity, double TargetEpsilon)> OnSave { get; set; }
    [Parameter] public EventCallback OnDismiss { get; set; }
    /// <summary>Existujúci segment (edit) — ak je nastavené, modal ponúkne Zmazať.</summary>
    [Parameter] public EventCallback OnDelete { get; set; }
    /// <summary>Závod: zakáž množstvo/ε a mazanie.</summary>
    [Parameter] public bool NamesOnly { get; set; }
    /// <summary>Sekcia, ku ktorej sa priradia novo pridané parametre.</summary>
    [Parameter] public Guid SectionId { get; set; }
    /// <summary>Parametre sekcie (editujú sa rovno v dialógu). Null = bez sekcie parametrov.</summary>
    [Parameter] public List<Z2Parameter>? Parameters { get; set; }

    /// <summary>
    /// Sequence numbers are fixed per source position, and conditional blocks keep their own
    /// numbers. This lets the renderer diff correctly whether or not the hint, parameter or delete
    /// sections are present.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "z2-modal-backdrop");
        // A click on the backdrop outside the dialog dismisses it.
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Dismiss));

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "z2-modal");
        // Stops clicks inside the dialog from bubbling to the backdrop, which would otherwise
        // dismiss on every click.
        builder.AddEventStopPropagationAttribute(5, "onclick", true);
        builder.AddAttribute(6, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, (KeyboardEventArgs e) =>
        {
            // Keydown bubbles up from any focused input, so Escape dismisses from anywhere in the
            // dialog.
            if (e.Key == "Escape") Dismiss();
        }));

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "z2-modal-title");
        builder.AddContent(9, string.IsNullOrEmpty(Title) ? Loc["z2.editSection"] : Title);
        builder.CloseElement();

        // Názov segmentu
        builder.OpenElement(10, "label");
        builder.AddAttribute(11, "class", "z2-modal-label");
        builder.AddAttribute(12, "for", "z2-seg-name");
        builder.AddContent(13, Loc["z2.segName"]);
        builder.AddContent(14, ":");
        builder.CloseElement();
        builder.OpenElement(15, "input");
        builder.AddAttribute(16, "id", "z2-seg-name");
        builder.AddAttribute(17, "class", "mma-input");
        builder.AddAttribute(18, "style", "width:100%");
        builder.AddAttribute(19, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, (KeyboardEventArgs e) =>
        {
            // Enter saves only when the name is not blank, which is the same condition that
            // disables the Save button.
            if (e.Key == "Enter") SaveIfValid();
        }));
        builder.AddAttribute(20, "value", BindConverter.FormatValue(_name));
        // Binding on oninput instead of onchange updates _name on every keystroke. This keeps the
        // Save button's disabled state current while typing.
        builder.AddAttribute(21, "oninput", EventCallback.Factory.CreateBinder(this, (string v) => _name = v, _name));
        // Tells the renderer that this handler updates "value", so its own value attribute does
        // not overwrite what the user is typing.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();

        // Merací bod
        builder.OpenElement(22, "label");
        builder.AddAttribute(23, "class", "z2-modal-label");
        builder.AddAttribute(24, "for", "z2-seg-mp");
        builder.AddContent(25, Loc["z2.measPoint"]);
        builder.AddContent(26, ":");
        builder.CloseElement();
        builder.OpenElement(27, "input");
        builder.AddAttribute(28, "id", "z2-seg-mp");
        builder.AddAttribute(29, "class", "mma-input");
        builder.AddAttribute(30, "style", "width:100%");
        builder.AddAttribute(31, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, (KeyboardEventArgs e) =>
        {
            if (e.Key == "Enter") SaveIfValid();
        }));
        builder.AddAttribute(32, "value", BindConverter.FormatValue(_mp));
        builder.AddAttribute(33, "oninput", EventCallback.Factory.CreateBinder(this, (string v) => _mp = v, _mp));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();

        // Default množstvo
        builder.OpenElement(34, "label");
        builder.AddAttribute(35, "class", "z2-modal-label");
        builder.AddAttribute(36, "for", "z2-seg-qty");
        builder.AddContent(37, Loc["z2.defQty"]);
        builder.AddContent(38, ":");
        builder.CloseElement();
        builder.OpenElement(39, "input");
        builder.AddAttribute(40, "id", "z2-seg-qty");
        builder.AddAttribute(41, "type", "number");
        builder.AddAttribute(42, "step", "0.01");
        builder.AddAttribute(43, "min", "0.01");
        builder.AddAttribute(44, "class", "mma-input");
        builder.AddAttribute(45, "style", "width:100%");
        // NamesOnly only disables the input. Save still sends _qty and _targetEps, which then keep
        // their initial values.
        builder.AddAttribute(46, "disabled", NamesOnly);
        // Invariant culture keeps the decimal point that HTML number inputs use, whatever the UI
        // culture. Writing 1.5 as "1,5" would not be accepted by the input.
        builder.AddAttribute(47, "value", BindConverter.FormatValue(_qty, CultureInfo.InvariantCulture));
        // Numeric fields bind on onchange, so the value is committed when the input is changed and
        // committed, not per keystroke.
        builder.AddAttribute(48, "onchange", EventCallback.Factory.CreateBinder(this, (double v) => _qty = v, _qty, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();

        // Merný interval ε
        builder.OpenElement(49, "label");
        builder.AddAttribute(50, "class", "z2-modal-label");
        builder.AddAttribute(51, "for", "z2-seg-eps");
        builder.AddContent(52, Loc["z2.targetInterval"]);
        builder.AddContent(53, " ε (%):");
        builder.CloseElement();
        builder.OpenElement(54, "input");
        builder.AddAttribute(55, "id", "z2-seg-eps");
        builder.AddAttribute(56, "type", "number");
        builder.AddAttribute(57, "step", "0.5");
        builder.AddAttribute(58, "min", "0.1");
        builder.AddAttribute(59, "class", "mma-input");
        builder.AddAttribute(60, "style", "width:100%");
        builder.AddAttribute(61, "disabled", NamesOnly);
        builder.AddAttribute(62, "value", BindConverter.FormatValue(_targetEps, CultureInfo.InvariantCulture));
        builder.AddAttribute(63, "onchange", EventCallback.Factory.CreateBinder(this, (double v) => _targetEps = v, _targetEps, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();

        if (NamesOnly)
        {
            builder.OpenElement(64, "p");
            builder.AddAttribute(65, "class", "z2-modal-hint");
            builder.AddContent(66, Loc["z2.namesOnlyHint"]);
            builder.CloseElement();
        }

        // The closures below capture this same list instance. Adds, updates and removes therefore
        // apply to the caller's list at once, and Cancel does not undo them.
        var ps = Parameters;
        if (ps != null)
        {
            builder.OpenElement(67, "div");
            builder.AddAttribute(68, "class", "z2-params-editor");
            builder.OpenComponent<Z2ParametersEditor>(69);
            builder.AddComponentParameter(70, "Title", Loc["z2.params.sectionTitle"]);
            // The child receives the list as read-only; it changes the list only through the
            // OnAdd, OnUpdate and OnRemove callbacks.
            builder.AddComponentParameter(71, "Parameters", (IReadOnlyList<Z2Parameter>)ps);
            builder.AddComponentParameter(72, "TakenLabels", TakenLabels);
            builder.AddComponentParameter(73, "ValueCount", ValueCount);
            builder.AddComponentParameter(74, "OnAdd", EventCallback.Factory.Create<(string Name, string Symbol, string Unit, double Default)>(this,
                ((string Name, string Symbol, string Unit, double Default) p) =>
                {
                    // A new parameter gets a fresh Guid and this modal's SectionId.
                    ps.Add(new Z2Parameter
                    {
                        Id = Guid.NewGuid(),
                        SectionId = SectionId,
                        Name = p.Name,
                        Symbol = p.Symbol,
                        Unit = p.Unit,
                        Default = p.Default
                    });
                }));
            builder.AddComponentParameter(75, "OnUpdate", EventCallback.Factory.Create<(Guid Id, string Name, string Symbol, string Unit, double Default)>(this,
                ((Guid Id, string Name, string Symbol, string Unit, double Default) p) =>
                {
                    // An update whose Id is not in the list is silently ignored.
                    var existing = ps.FirstOrDefault(x => x.Id == p.Id);
                    if (existing != null)
                    {
                        existing.Name = p.Name;
                        existing.Symbol = p.Symbol;
                        existing.Unit = p.Unit;
                        existing.Default = p.Default;
                    }
                }));
            builder.AddComponentParameter(76, "OnRemove", EventCallback.Factory.Create<Guid>(this, (Guid pid) =>
            {
                // RemoveAll drops every entry with that Id, so duplicates would all go.
                ps.RemoveAll(x => x.Id == pid);
            }));
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.OpenElement(77, "div");
        builder.AddAttribute(78, "class", "z2-modal-actions");
        // Delete appears only when the parent wired OnDelete and the modal is not in names-only
        // mode.
        if (OnDelete.HasDelegate && !NamesOnly)
        {
            builder.OpenElement(79, "button");
            builder.AddAttribute(80, "class", "mma-btn z2-modal-delete");
            // The button invokes the parent's OnDelete directly, with no confirmation step.
            builder.AddAttribute(81, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnDelete));
            builder.AddContent(82, Loc["z2.deleteSection"]);
            builder.CloseElement();
        }
        builder.OpenElement(83, "button");
        builder.AddAttribute(84, "class", "mma-btn");
        builder.AddAttribute(85, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Dismiss));
        builder.AddContent(86, Loc["z2.cancel"]);
        builder.CloseElement();
        builder.AddMarkupContent(87, " ");
        builder.OpenElement(88, "button");
        builder.AddAttribute(89, "class", "mma-btn mma-btn-primary");
        builder.AddAttribute(90, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
        // Save stays disabled while the name is empty or whitespace, so both the button and
        // SaveIfValid keep the same rule.
        builder.AddAttribute(91, "disabled", string.IsNullOrWhiteSpace(_name));
        builder.AddContent(92, Loc["z2.save"]);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        // Subscribes before the first render; Dispose removes the handler.
        Loc.Changed += OnLocChanged;
        _name = Name;
        _mp = MeasurementPoint;
        _qty = DefaultQuantity;
        // A TargetEpsilon of 0 (the unset default) or any negative value becomes 5, while 2.5
        // stays 2.5.
        _targetEps = TargetEpsilon > 0 ? TargetEpsilon : 5;
    }
    /// <summary>
    /// InvokeAsync marshals the re-render onto the renderer's context, because Changed may be
    /// raised from elsewhere.
    /// </summary>
    private void OnLocChanged() => InvokeAsync(StateHasChanged);
    /// <summary>
    /// Unsubscribing keeps the service from holding and re-rendering a disposed modal.
    /// </summary>
    public void Dispose() => Loc.Changed -= OnLocChanged;

    /// <summary>
    /// Values are normalised on the way out. For example, "  A1 " becomes "A1", a quantity of 0 or
    /// -3 becomes 1, and ε of -1 becomes 5. Whitespace in the name is trimmed here even though
    /// SaveIfValid and the button only test for blankness.
    /// </summary>
    private Task Save() => OnSave.InvokeAsync((_name.Trim(), _mp.Trim(), _qty <= 0 ? 1 : _qty,
        _targetEps > 0 ? _targetEps : 5));
    private Task SaveIfValid() => string.IsNullOrWhiteSpace(_name) ? Task.CompletedTask : Save();
    /// <summary>
    /// Only notifies the parent and leaves the private fields and the Parameters list untouched.
    /// </summary>
    private Task Dismiss() => OnDismiss.InvokeAsync();
}
