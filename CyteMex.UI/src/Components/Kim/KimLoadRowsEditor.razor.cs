/*
 * Renders a hand-built Blazor table of load rows, one row per load with a name, mass, frequency,
 * include flag and delete button, followed by totals, threshold notes and add and use buttons.
 * Rows are never changed here. Each field edit is parsed, passed through the clamping helpers, and
 * raised through OnEdit as a lambda bound to the row's id, while deletes, adds and transfers are
 * raised as their own callbacks. The totals and the transfer state are recomputed from Rows on
 * every render, so they reflect whatever list the parent passes in next.
 */
using System.Globalization;
using Soltelix.Core.Kim;
using CyteMex.UI.Services;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace CyteMex.UI.Components.Kim;

/// <summary>
/// The editor behind the load-rows table: one compact row per load —
/// name, mass, frequency and whether the row counts toward the composite.
/// </summary>
/// <remarks>
/// <para>
/// Every change in a row is routed to the page (over <see cref="OnEdit"/>): parameters
/// only flow one way, so an inline edit is handed up as a mutation the page applies.
/// The numbers are guarded here: a non-finite value becomes 0, the rest are clamped
/// into their ranges and rounded.
/// </para>
/// </remarks>
public class KimLoadRowsEditor : ComponentBase
{
    /// <summary>Scoped-style attribute shared with the component's stylesheet.</summary>
    private const string Scope = "b-sy8la7u4yy";

    /// <summary>
    /// Supplies every visible string and aria-label through its key indexer; the capped note uses F
    /// with an argument array.
    /// </summary>
    [Inject] private LocService Loc { get; set; } = default!;

    // ----- usage -------------------------------------------------------------

    /// <summary>The composite-load description being edited, in display order.</summary>
    [Parameter, EditorRequired] public IReadOnlyList<KimLoadRow> Rows { get; set; } = Array.Empty<KimLoadRow>();

    /// <summary>Fired by the add button.</summary>
    [Parameter] public EventCallback OnAdd { get; set; }

    /// <summary>Fired on every edited field with its row id and a mutation to apply to it.</summary>
    [Parameter] public EventCallback<(Guid Id, Action<KimLoadRow> Change)> OnEdit { get; set; }

    /// <summary>Fired by a row's delete button with that row's id.</summary>
    [Parameter] public EventCallback<Guid> OnRemove { get; set; }

    /// <summary>Fired by the use button, which is enabled only when the rows can be transferred.</summary>
    [Parameter] public EventCallback OnTransfer { get; set; }

    /// <summary>
    /// The mutation only runs if the handler of OnEdit invokes it on the row with that id. The
    /// returned task lets the event binder await the handler.
    /// </summary>
    private Task Change(Guid id, Action<KimLoadRow> change) => OnEdit.InvokeAsync((id, change));

    // ----- view --------------------------------------------------------------

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Both totals are computed once per render from the current Rows and then reused by the
        // summary line, its data attributes and the two threshold notes, so all of them agree.
        var compositeMass = KimLoadComposition.CompositeMass(Rows);
        var totalFrequency = KimLoadComposition.TotalFrequency(Rows);

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "kim-loadrows");
        builder.AddAttribute(2, "data-form", "LoadRows");
        // In a hand-written render tree the isolation attribute is not added automatically, so
        // every element carries Scope as a valueless attribute for the component's stylesheet
        // selectors to match.
        builder.AddAttribute(3, Scope);

        builder.OpenElement(4, "h4");
        builder.AddAttribute(5, "class", "kim-group");
        builder.AddAttribute(6, Scope);
        builder.AddContent(7, Loc["kim.loadRows.title"]);
        builder.CloseElement();

        // With no rows, the table is replaced by a hint, but the add button, summary and use
        // button below still render.
        if (Rows.Count == 0)
        {
            builder.OpenElement(8, "p");
            builder.AddAttribute(9, "class", "mma-empty-hint kim-loadrows-empty");
            builder.AddAttribute(10, Scope);
            builder.AddContent(11, Loc["kim.loadRows.empty"]);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "kim-loadrows-scroll");
            builder.AddAttribute(14, Scope);

            builder.OpenElement(15, "table");
            builder.AddAttribute(16, "class", "kim-loadrows-table");
            builder.AddAttribute(17, Scope);

            builder.OpenElement(18, "thead");
            builder.AddAttribute(19, Scope);
            builder.OpenElement(20, "tr");
            builder.AddAttribute(21, Scope);

            // Sequence numbers are fixed literals tied to source positions, which the diff relies
            // on. The gaps between them are harmless.
            builder.OpenElement(22, "th");
            builder.AddAttribute(23, "scope", "col");
            builder.AddAttribute(24, Scope);
            builder.AddContent(25, Loc["kim.loadRows.name"]);
            builder.CloseElement();

            builder.OpenElement(27, "th");
            builder.AddAttribute(28, "scope", "col");
            builder.AddAttribute(29, Scope);
            builder.AddContent(30, Loc["kim.loadRows.massKg"]);
            builder.CloseElement();

            builder.OpenElement(32, "th");
            builder.AddAttribute(33, "scope", "col");
            builder.AddAttribute(34, Scope);
            builder.AddContent(35, Loc["kim.loadRows.frequency"]);
            builder.CloseElement();

            builder.OpenElement(37, "th");
            builder.AddAttribute(38, "scope", "col");
            builder.AddAttribute(39, Scope);
            builder.AddContent(40, Loc["kim.loadRows.include"]);
            builder.CloseElement();

            // This header cell sits above the delete column and is emitted as raw markup, so the
            // scope attribute has to be interpolated into the string.
            builder.AddMarkupContent(41, $"<th scope=\"col\" {Scope}></th>");

            builder.CloseElement(); // tr
            builder.CloseElement(); // thead

            builder.OpenElement(43, "tbody");
            builder.AddAttribute(44, Scope);

            // Every row reuses the same sequence numbers, so the rows are told apart only by the
            // key set below.
            for (var index = 0; index < Rows.Count; index++)
            {
                var row = Rows[index];
                // This 1-based position is used only as the delete label's fallback when a row has
                // no name.
                var position = index + 1;

                builder.OpenElement(45, "tr");
                builder.AddAttribute(46, "data-id", row.Id);
                builder.AddAttribute(47, Scope);
                // Keying by row id lets the diff match rows across inserts and removals, so inputs
                // and focus stay with the right row instead of shifting by index. Blazor throws if
                // two sibling rows share a key.
                builder.SetKey(row.Id);

                // name
                builder.OpenElement(48, "td");
                builder.AddAttribute(49, Scope);
                builder.OpenElement(50, "input");
                builder.AddAttribute(51, "class", "mma-input");
                builder.AddAttribute(52, "data-field", "name");
                builder.AddAttribute(53, "aria-label", Loc["kim.loadRows.name"]);
                builder.AddAttribute(54, "value", BindConverter.FormatValue(row.Name));
                // The lambdas capture row, which is declared inside the loop body, so each closure
                // sees its own row rather than the last one. A null value becomes empty and the
                // name is trimmed, so "  Box " is stored as "Box".
                builder.AddAttribute(55, "onchange", EventCallback.Factory.CreateBinder(this,
                    (string? value) => Change(row.Id, x => x.Name = (value ?? "").Trim()),
                    row.Name));
                // Like @bind, this tells the renderer that onchange updates the value property, so
                // the next diff compares against what the browser holds.
                builder.SetUpdatesAttributeName("value");
                builder.AddAttribute(56, Scope);
                builder.CloseElement();
                builder.CloseElement();

                // mass
                builder.OpenElement(58, "td");
                builder.AddAttribute(59, Scope);
                builder.OpenElement(60, "input");
                builder.AddAttribute(61, "type", "number");
                builder.AddAttribute(62, "class", "mma-input kim-loadrows-number");
                builder.AddAttribute(63, "data-field", "massKg");
                // min, max and step are browser hints only. The values that actually reach the row
                // are bounded by Mass, whose limits match these attributes.
                builder.AddAttribute(64, "min", "0");
                builder.AddAttribute(65, "max", "100");
                builder.AddAttribute(66, "step", "0.01");
                builder.AddAttribute(67, "inputmode", "decimal");
                builder.AddAttribute(68, "aria-label", Loc["kim.loadRows.massKg"]);
                // A stored 0 is shown as a blank field via Shown, and invariant culture keeps the
                // decimal point the number input expects, e.g. 12.5 renders as "12.5".
                builder.AddAttribute(69, "value", BindConverter.FormatValue(Shown(row.MassKg), CultureInfo.InvariantCulture));
                // An empty field binds as null and Mass turns it into 0. Other examples: 150
                // becomes 100, -3 becomes 0, and 7.126 becomes 7.13.
                builder.AddAttribute(70, "onchange", EventCallback.Factory.CreateBinder(this,
                    (double? value) => Change(row.Id, x => x.MassKg = Mass(value)),
                    Shown(row.MassKg), CultureInfo.InvariantCulture));
                builder.SetUpdatesAttributeName("value");
                builder.AddAttribute(71, Scope);
                builder.CloseElement();
                builder.CloseElement();

                // frequency
                builder.OpenElement(73, "td");
                builder.AddAttribute(74, Scope);
                builder.OpenElement(75, "input");
                builder.AddAttribute(76, "type", "number");
                builder.AddAttribute(77, "class", "mma-input kim-loadrows-number");
                builder.AddAttribute(78, "data-field", "frequency");
                // As with mass, these attributes only guide the browser; Count enforces the 0–2500
                // whole-number range on the bound value.
                builder.AddAttribute(79, "min", "0");
                builder.AddAttribute(80, "max", "2500");
                builder.AddAttribute(81, "step", "1");
                builder.AddAttribute(82, "inputmode", "numeric");
                builder.AddAttribute(83, "aria-label", Loc["kim.loadRows.frequency"]);
                builder.AddAttribute(84, "value", BindConverter.FormatValue(Shown(row.Frequency), CultureInfo.InvariantCulture));
                // Count rounds before clamping, e.g. 12.5 becomes 13, 2499.5 becomes 2500, 3000
                // becomes 2500, and null or NaN becomes 0.
                builder.AddAttribute(85, "onchange", EventCallback.Factory.CreateBinder(this,
                    (double? value) => Change(row.Id, x => x.Frequency = Count(value)),
                    Shown(row.Frequency), CultureInfo.InvariantCulture));
                builder.SetUpdatesAttributeName("value");
                builder.AddAttribute(86, Scope);
                builder.CloseElement();
                builder.CloseElement();

                // include
                builder.OpenElement(88, "td");
                builder.AddAttribute(89, "class", "kim-loadrows-check");
                builder.AddAttribute(90, Scope);
                builder.OpenElement(91, "label");
                builder.AddAttribute(92, "class", "kim-loadrows-include");
                builder.AddAttribute(93, Scope);
                builder.OpenElement(94, "input");
                builder.AddAttribute(95, "type", "checkbox");
                builder.AddAttribute(96, "class", "mma-check");
                builder.AddAttribute(97, "data-field", "include");
                // A false value makes Blazor omit the checked attribute. This input uses a plain
                // callback rather than a binder, so no updates-attribute name is set.
                builder.AddAttribute(98, "checked", row.Include);
                builder.AddAttribute(99, "aria-label", Loc["kim.loadRows.include"]);
                // For a checkbox, the change event's Value arrives as a bool. Any other shape is
                // treated as unchecked.
                builder.AddAttribute(100, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                    (ChangeEventArgs e) => Change(row.Id, x => x.Include = e.Value is bool on && on)));
                builder.AddAttribute(101, Scope);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                // delete
                builder.OpenElement(103, "td");
                builder.AddAttribute(104, Scope);
                builder.OpenElement(105, "button");
                builder.AddAttribute(106, "type", "button");
                builder.AddAttribute(107, "class", "mma-btn kim-loadrow-delete");
                // Unnamed rows fall back to their position, so deleting the third unnamed row is
                // announced as the delete text followed by " – 3".
                builder.AddAttribute(108, "aria-label",
                    Loc["kim.loadRows.delete"] + " – " + (row.Name.Length > 0 ? row.Name : position.ToString()));
                // Removal is raised by id rather than index, so it stays correct even if the list
                // is reordered before the handler runs.
                builder.AddAttribute(109, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                    () => OnRemove.InvokeAsync(row.Id)));
                builder.AddAttribute(110, Scope);
                builder.AddContent(111, Loc["kim.loadRows.delete"]);
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement(); // tr
            }

            builder.CloseElement(); // tbody
            builder.CloseElement(); // table
            builder.CloseElement(); // scroll
        }

        builder.OpenElement(112, "button");
        builder.AddAttribute(113, "type", "button");
        builder.AddAttribute(114, "class", "mma-btn kim-loadrow-add");
        // This passes the parent's callback straight through; the click arguments are not
        // forwarded to it.
        builder.AddAttribute(115, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnAdd));
        builder.AddAttribute(116, Scope);
        builder.AddContent(117, Loc["kim.loadRows.add"]);
        builder.CloseElement();

        builder.OpenElement(119, "p");
        builder.AddAttribute(120, "class", "kim-loadrows-sum");
        // These data attributes hold invariant-culture copies of the totals, unlike the visible
        // figures below.
        builder.AddAttribute(121, "data-mass", compositeMass.ToString(CultureInfo.InvariantCulture));
        builder.AddAttribute(122, "data-frequency", totalFrequency.ToString(CultureInfo.InvariantCulture));
        builder.AddAttribute(123, Scope);
        builder.AddContent(124, Loc["kim.loadRows.compositeMass"]);
        builder.AddContent(125, ": ");
        builder.OpenElement(126, "strong");
        builder.AddAttribute(127, Scope);
        // The "0.##" format uses the current culture and shows at most two decimals, e.g. 12.5
        // renders as "12.5" and 3 renders as "3".
        builder.AddContent(128, compositeMass.ToString("0.##"));
        builder.AddContent(129, " kg");
        builder.CloseElement();
        builder.AddMarkupContent(130, " · ");
        builder.AddContent(131, Loc["kim.loadRows.totalFrequency"]);
        builder.AddContent(132, ": ");
        builder.OpenElement(133, "strong");
        builder.AddAttribute(134, Scope);
        builder.AddContent(135, totalFrequency);
        builder.CloseElement();
        builder.CloseElement();

        // Each row is capped at 2500 by Count, but the sum can still exceed that, e.g. two rows of
        // 1500 give 3000. The note is passed the same limit as its format argument.
        if (totalFrequency > 2500)
        {
            builder.OpenElement(136, "p");
            builder.AddAttribute(137, "class", "kim-note kim-loadrows-capped");
            builder.AddAttribute(138, Scope);
            builder.AddContent(139, Loc.F("kim.loadRows.capped", new object[] { 2500 }));
            builder.CloseElement();
        }

        // A single row can trigger this on its own, because a row's mass may go up to 100 kg while
        // the composite threshold here is 25 kg.
        if (compositeMass > 25d)
        {
            builder.OpenElement(140, "p");
            builder.AddAttribute(141, "class", "kim-note kim-loadrows-tooheavy");
            builder.AddAttribute(142, Scope);
            builder.AddContent(143, Loc["kim.loadRows.tooHeavy"]);
            builder.CloseElement();
        }

        builder.OpenElement(144, "p");
        builder.AddAttribute(145, "class", "kim-note");
        builder.AddAttribute(146, Scope);
        builder.AddContent(147, Loc["kim.loadRows.hint"]);
        builder.CloseElement();

        builder.OpenElement(149, "button");
        builder.AddAttribute(150, "type", "button");
        builder.AddAttribute(151, "class", "mma-btn mma-btn-primary kim-loadrows-use");
        // CanTransfer is re-evaluated on every render from Rows. When it returns true, the false
        // value makes Blazor drop the disabled attribute entirely.
        builder.AddAttribute(152, "disabled", !KimLoadComposition.CanTransfer(Rows));
        builder.AddAttribute(153, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnTransfer));
        builder.AddAttribute(154, Scope);
        builder.AddContent(155, Loc["kim.loadRows.use"]);
        builder.CloseElement();

        builder.CloseElement(); // div
    }

    /// <summary>A stored zero renders blank.</summary>
    private static double? Shown(double value) => value == 0d ? null : value;

    /// <summary>0 ≤ mass ≤ 100 kg, two decimals.</summary>
    private static double Mass(double? entered) =>
        Math.Round(Math.Clamp(entered is { } m && double.IsFinite(m) ? m : 0d, 0d, 100d), 2,
            MidpointRounding.AwayFromZero) + 0d; // + 0 folds a rounded -0 into 0

    /// <summary>0 ≤ frequency ≤ 2500, integral.</summary>
    private static int Count(double? entered) =>
        (int)Math.Clamp(Math.Round(entered is { } f && double.IsFinite(f) ? f : 0d, MidpointRounding.AwayFromZero),
            0d, 2500d);
}
