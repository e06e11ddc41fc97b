/*
 * Builds the recording tab of the Z2 analysis view straight into a RenderTreeBuilder. It draws a
 * status bar (running clock, cycle, interruption count, ε and the action buttons), an inline
 * editor for rating, quantity and parameters, and the time grid with one table body per section.
 * Last come whichever of the interruption, section-editor and existing-data dialogs are open.
 * Nothing changes data while rendering: changes go through event callbacks into handlers such as
 * OnUndo, OnRating or OnRowClick, or through lambdas that flip view fields like _exportOpen,
 * _qtyToNext and _paramCarryForward. Each callback is created with this component as receiver, so
 * Blazor re-renders after the handler runs, and flipping a field is enough to update the view. The
 * grid takes its rows, per-cycle cells and totals from _formModel; button states and live values
 * come from _session.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Soltelix.Core.Media;
using Soltelix.Core.Z2;
using CyteMex.UI.Services;

namespace CyteMex.UI.Components;

public partial class Z2AnalysisView : ComponentBase, IDisposable
{
    /// <summary>
    /// Only reads state and writes frames into the given builder, so it can run on every render.
    /// The first integer of each builder call is a sequence number that Blazor's diff uses to match
    /// frames between renders. When editing, give each call site its own number and keep the
    /// numbers rising in source order. Inside loops the same number repeating is expected.
    /// </summary>
    private void RenderRecordingTab(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3)
    {
        // Status bar: four read-only spans (F, cycle, interruptions, ε), then the span that holds
        // the action buttons, the export menu and the optional camera button.
        __builder3.OpenElement(67, "div");
        __builder3.AddAttribute(68, "class", "z2-status");
        __builder3.AddAttribute(69, "b-p4zxktefas");
        __builder3.OpenElement(70, "span");
        __builder3.AddAttribute(71, "b-p4zxktefas");
        // The F label is followed by the live clock, formatted through FormatClock in the grid's
        // unit.
        __builder3.AddMarkupContent(72, "<strong b-p4zxktefas>F:</strong> ");
        // The readout component gets the shared _clock and a delegate to FormatClock rather than a
        // ready string. The time text is therefore produced by the readout, not by this render
        // pass.
        __builder3.OpenComponent<Z2ClockReadout>(73);
        __builder3.AddComponentParameter(74, "Clock", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<CyteMex.UI.Services.Z2RecordingClock>(_clock));
        __builder3.AddComponentParameter(75, "Format", (object)new global::System.Func<double,string>(FormatClock));
        __builder3.CloseComponent();
        __builder3.AddContent(76, " ");
        // The same UnitLabel(_gridUnit) text appears after the clock, under the grid's t header
        // and in the footer label. Changing _gridUnit relabels all three together.
        __builder3.AddContent(77, UnitLabel(_gridUnit));
        __builder3.CloseElement();
        __builder3.AddMarkupContent(78, "\r\n            ");
        __builder3.OpenElement(79, "span");
        __builder3.AddAttribute(80, "b-p4zxktefas");
        __builder3.OpenElement(81, "strong");
        __builder3.AddAttribute(82, "b-p4zxktefas");
        __builder3.AddContent(83, Loc["z2.cycle"]);
        __builder3.AddContent(84, ":");
        __builder3.CloseElement();
        __builder3.AddContent(85, " ");
        // The cycle number is shown exactly as the session reports it; this method does no offset
        // or formatting on it.
        __builder3.AddContent(86, _session.CurrentCycle);
        __builder3.CloseElement();
        __builder3.AddMarkupContent(87, "\r\n            ");
        __builder3.OpenElement(88, "span");
        __builder3.AddAttribute(89, "b-p4zxktefas");
        __builder3.OpenElement(90, "strong");
        __builder3.AddAttribute(91, "b-p4zxktefas");
        __builder3.AddContent(92, Loc["z2.tabInterruptions"]);
        __builder3.AddContent(93, ":");
        __builder3.CloseElement();
        __builder3.AddContent(94, " ");
        // The count comes straight from the session. An interruption that is still open in the
        // dialog shows up here only if the session already counts it.
        __builder3.AddContent(95, _session.InterruptionCount);
        __builder3.CloseElement();
        __builder3.AddMarkupContent(96, "\r\n            ");
        __builder3.OpenElement(97, "span");
        __builder3.AddAttribute(98, "b-p4zxktefas");
        __builder3.AddMarkupContent(99, "<strong b-p4zxktefas>ε:</strong> ");
        // SelectedEpsilon is passed as content without a format string, so its default string form
        // is what appears.
        __builder3.AddContent(100, SelectedEpsilon);
        __builder3.CloseElement();
        __builder3.AddMarkupContent(101, "\r\n            ");
        __builder3.OpenElement(102, "span");
        __builder3.AddAttribute(103, "class", "z2-status-actions");
        __builder3.AddAttribute(104, "b-p4zxktefas");
        __builder3.OpenElement(105, "button");
        __builder3.AddAttribute(106, "class", "mma-btn");
        // OnUndo runs only when the button is enabled. The disabled rule below means a stopped
        // session or an empty undo history never reaches it from this button.
        __builder3.AddAttribute(107, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, OnUndo));
        // Undo is disabled when there is nothing to undo, and also after stopping, so a stopped
        // recording stays unchanged.
        __builder3.AddAttribute(108, "disabled", !_session.CanUndo || _session.Stopped);
        __builder3.AddAttribute(109, "title", Loc["z2.undo"]);
        __builder3.AddAttribute(110, "b-p4zxktefas");
        __builder3.AddContent(111, "↰");
        __builder3.OpenElement(112, "span");
        __builder3.AddAttribute(113, "class", "z2-btn-text");
        __builder3.AddAttribute(114, "b-p4zxktefas");
        __builder3.AddContent(115, Loc["z2.undo"]);
        __builder3.CloseElement();
        __builder3.CloseElement();
        __builder3.AddMarkupContent(116, "\r\n                ");
        __builder3.OpenElement(117, "button");
        __builder3.AddAttribute(118, "class", "mma-btn z2-interrupt");
        __builder3.AddAttribute(119, "title", Loc["z2.interrupt"]);
        // Interrupt is only possible while recording runs and no interruption is already open.
        // This keeps interruptions from nesting.
        __builder3.AddAttribute(120, "disabled", _session.Stopped || !_session.Started || _session.InterruptionInProgress);
        // After OnStartInterruption the session is expected to report InterruptionInProgress. That
        // one flag both disables this button and makes the Z2InterruptionModal near the end of
        // this method render.
        __builder3.AddAttribute(121, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, OnStartInterruption));
        __builder3.AddAttribute(122, "b-p4zxktefas");
        __builder3.AddContent(123, "⏸");
        __builder3.OpenElement(124, "span");
        __builder3.AddAttribute(125, "class", "z2-btn-text");
        __builder3.AddAttribute(126, "b-p4zxktefas");
        __builder3.AddContent(127, Loc["z2.interrupt"]);
        __builder3.CloseElement();
        __builder3.CloseElement();
        __builder3.AddMarkupContent(128, "\r\n                ");
        __builder3.OpenElement(129, "button");
        __builder3.AddAttribute(130, "class", "mma-btn");
        // OnStop is the only way to stop from this tab. Once Stopped is true, Undo, Interrupt,
        // Stop, rating, quantity and the parameter steppers all render disabled.
        __builder3.AddAttribute(131, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, OnStop));
        // Stop stays disabled until _dataUnlocked is set, and again once the recording has
        // stopped.
        __builder3.AddAttribute(132, "disabled", _session.Stopped || !_dataUnlocked);
        __builder3.AddAttribute(133, "title", Loc["z2.stop"]);
        __builder3.AddAttribute(134, "b-p4zxktefas");
        __builder3.AddContent(135, "⏹");
        __builder3.OpenElement(136, "span");
        __builder3.AddAttribute(137, "class", "z2-btn-text");
        __builder3.AddAttribute(138, "b-p4zxktefas");
        __builder3.AddContent(139, Loc["z2.stop"]);
        __builder3.CloseElement();
        __builder3.CloseElement();
        __builder3.AddMarkupContent(140, "\r\n                ");
        __builder3.OpenElement(141, "button");
        __builder3.AddAttribute(142, "class", "mma-btn");
        // Reset has no disabled attribute, so it stays clickable in every state, including after
        // stopping, when the other actions are locked.
        __builder3.AddAttribute(143, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, OnReset));
        __builder3.AddAttribute(144, "title", Loc["z2.reset"]);
        __builder3.AddAttribute(145, "b-p4zxktefas");
        __builder3.AddContent(146, "↺");
        __builder3.OpenElement(147, "span");
        __builder3.AddAttribute(148, "class", "z2-btn-text");
        __builder3.AddAttribute(149, "b-p4zxktefas");
        __builder3.AddContent(150, Loc["z2.reset"]);
        __builder3.CloseElement();
        __builder3.CloseElement();
        __builder3.AddMarkupContent(151, "\r\n                ");
        __builder3.OpenElement(152, "span");
        __builder3.AddAttribute(153, "class", "z2-export");
        __builder3.AddAttribute(154, "b-p4zxktefas");
        __builder3.OpenElement(155, "button");
        __builder3.AddAttribute(156, "class", "mma-btn mma-btn-primary");
        // The export button only opens and closes the menu; the actual exports are the menu items.
        __builder3.AddAttribute(157, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => _exportOpen = !_exportOpen));
        __builder3.AddAttribute(158, "title", Loc["z2.exportForm"]);
        __builder3.AddAttribute(159, "b-p4zxktefas");
        __builder3.AddContent(160, "⬇");
        __builder3.OpenElement(161, "span");
        __builder3.AddAttribute(162, "class", "z2-btn-text");
        __builder3.AddAttribute(163, "b-p4zxktefas");
        __builder3.AddContent(164, Loc["z2.export"]);
        __builder3.CloseElement();
        __builder3.AddContent(165, " ▾");
        __builder3.CloseElement();
        // The backdrop and the menu exist only while _exportOpen is true. Setting it false removes
        // both from the tree on the next render instead of hiding them.
        if (_exportOpen)
        {
            // A full backdrop behind the menu closes it on any click outside the menu items.
            __builder3.OpenElement(166, "div");
            __builder3.AddAttribute(167, "class", "z2-export-backdrop");
            __builder3.AddAttribute(168, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => _exportOpen = false));
            __builder3.AddAttribute(169, "b-p4zxktefas");
            __builder3.CloseElement();
            __builder3.AddMarkupContent(170, "\r\n                        ");
            __builder3.OpenElement(171, "div");
            __builder3.AddAttribute(172, "class", "z2-export-menu");
            __builder3.AddAttribute(173, "b-p4zxktefas");
            __builder3.OpenElement(174, "button");
            __builder3.AddAttribute(175, "class", "z2-export-item");
            // The print/PDF item calls ExportPrint directly. This markup does not itself clear
            // _exportOpen when an item is chosen.
            __builder3.AddAttribute(176, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ExportPrint));
            __builder3.AddAttribute(177, "b-p4zxktefas");
            __builder3.AddMarkupContent(178, "&#128424; ");
            __builder3.AddContent(179, Loc["z2.printPdf"]);
            __builder3.CloseElement();
            // Excel export is offered only when an exporter is available; print/PDF is always
            // listed.
            if (_excelExporter != null)
            {
                __builder3.OpenElement(180, "button");
                __builder3.AddAttribute(181, "class", "z2-export-item");
                // ExportExcel is only wired up inside the null check, so it is never reachable
                // from this menu without an exporter.
                __builder3.AddAttribute(182, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ExportExcel));
                __builder3.AddAttribute(183, "b-p4zxktefas");
                __builder3.AddContent(184, "⬇ ");
                __builder3.AddContent(185, Loc["z2.excelExport"]);
                __builder3.CloseElement();
            }
            __builder3.CloseElement();
        }
        // Closes the z2-export span. The camera button that follows sits outside it but inside the
        // actions span.
        __builder3.CloseElement();
        // The camera button is tied to the selected section and disappears when nothing is
        // selected.
        if (_session.SelectedSectionId is { } mediaAnchor)
        {
            // The pattern match unwraps the nullable section id into mediaAnchor, which is then
            // passed as a Guid? AnchorId. Media is thus tied to this analysis (Id) and the
            // selected Z2 section. Selecting another section re-renders the button with the new
            // anchor.
            __builder3.OpenComponent<MediaButton>(186);
            __builder3.AddComponentParameter(187, "Method", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Soltelix.Core.Media.MediaMethod>(Soltelix.Core.Media.MediaMethod.Z2));
            __builder3.AddComponentParameter(188, "AnalysisId", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Guid>(Id));
            __builder3.AddComponentParameter(189, "Small", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
            __builder3.AddComponentParameter(190, "AnchorKind", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Soltelix.Core.Media.MediaAnchorKind>(Soltelix.Core.Media.MediaAnchorKind.Z2Section));
            __builder3.AddComponentParameter(191, "AnchorId", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Nullable<System.Guid>>(mediaAnchor));
            __builder3.CloseComponent();
        }
        // Closes the actions span; the next call closes the whole status bar div.
        __builder3.CloseElement();
        __builder3.CloseElement();
        __builder3.AddMarkupContent(192, "\r\n\r\n        ");
        // Inline editor for the selected section: a rating row, the quantity controls, and the
        // parameter steppers when there are any.
        __builder3.OpenElement(193, "div");
        // The inline editor gets the "disabled" class when no section is selected, greying it out.
        // Each control also checks its own disabled state.
        __builder3.AddAttribute(194, "class", "z2-edit z2-edit-inline " + (_session.SelectedSectionId is null ? "disabled" : ""));
        __builder3.AddAttribute(195, "b-p4zxktefas");
        __builder3.OpenElement(196, "div");
        __builder3.AddAttribute(197, "class", "z2-lg-row");
        __builder3.AddAttribute(198, "b-p4zxktefas");
        // Rating buttons run from 70 to 130 in steps of 5, which gives 13 buttons. The one equal
        // to SelectedRating is highlighted.
        for (int v = 70; v <= 130; v += 5)
        {
            // A C# for loop reuses one variable across iterations. Without this copy, every rating
            // button's lambda would see v's final value, 135.
            int vLocal = v;
            __builder3.OpenElement(199, "button");
            // Only an exact match gets "active". For example, SelectedRating 95 highlights the
            // sixth button (70, 75, 80, 85, 90, 95). A rating that is not a multiple of 5 between
            // 70 and 130 highlights none.
            __builder3.AddAttribute(200, "class", "z2-lg " + (SelectedRating == vLocal ? "active" : ""));
            // Every rating button shares one disabled rule, so the whole row locks together when
            // there is no selection or after stopping.
            __builder3.AddAttribute(201, "disabled", _session.SelectedSectionId is null || _session.Stopped);
            // OnRating receives the copied vLocal, so a click on the button labelled 85 passes 85.
            __builder3.AddAttribute(202, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => OnRating(vLocal)));
            __builder3.AddAttribute(203, "b-p4zxktefas");
            // The label can use v directly because it is read now, during rendering, not later
            // from a lambda like the click handler.
            __builder3.AddContent(204, v);
            __builder3.CloseElement();
        }
        // Quantity controls: label, minus button, number input, plus button, then the mode toggle
        // that decides whether they edit the next cycle or the selected section.
        __builder3.OpenElement(205, "span");
        __builder3.AddAttribute(206, "class", "z2-qty-inline");
        __builder3.AddAttribute(207, "b-p4zxktefas");
        __builder3.OpenElement(208, "span");
        __builder3.AddAttribute(209, "b-p4zxktefas");
        __builder3.AddContent(210, Loc["z2.qty"]);
        __builder3.AddContent(211, ":");
        __builder3.CloseElement();
        __builder3.AddMarkupContent(212, "\r\n                    ");
        __builder3.OpenElement(213, "button");
        __builder3.AddAttribute(214, "class", "mma-btn");
        // && binds tighter than ||. The control is disabled when recording has stopped, or when it
        // is in current-section mode and no section is selected. In next-cycle mode (_qtyToNext),
        // quantity can be set without a selection.
        __builder3.AddAttribute(215, "disabled", _session.Stopped || !_qtyToNext && _session.SelectedSectionId is null);
        // OnQuantityDelta gets only the direction, −1 here and +1 on the plus button; the step
        // size and any lower bound are decided in the handler.
        __builder3.AddAttribute(216, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => OnQuantityDelta(-1)));
        __builder3.AddAttribute(217, "b-p4zxktefas");
        __builder3.AddContent(218, "−");
        __builder3.CloseElement();
        __builder3.AddMarkupContent(219, "\r\n                    ");
        __builder3.OpenElement(220, "input");
        __builder3.AddAttribute(221, "type", "number");
        // step and min are hints for the browser's spinner and validation only. They do not stop
        // OnQuantityInput from receiving other text.
        __builder3.AddAttribute(222, "step", "0.01");
        __builder3.AddAttribute(223, "min", "0.01");
        __builder3.AddAttribute(224, "class", "mma-input num-mono z2-qty-input");
        // Invariant culture with "0.##" keeps a dot decimal separator, which a number input needs
        // in every UI culture. For example, 1.5 shows as "1.5" and 2.0 as "2". The shown value
        // switches between the pending next quantity and the selected section's quantity,
        // following the mode toggle.
        __builder3.AddAttribute(225, "value", (_qtyToNext ? _nextQty : SelectedQuantity).ToString("0.##", CultureInfo.InvariantCulture));
        // The raw string is passed on, and it may be null or empty when the field is cleared.
        // Parsing and range checks happen in OnQuantityInput; the min/step attributes only guide
        // the browser.
        __builder3.AddAttribute(226, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, (Microsoft.AspNetCore.Components.ChangeEventArgs e) => OnQuantityInput(e.Value?.ToString())));
        __builder3.AddAttribute(227, "disabled", _session.Stopped || !_qtyToNext && _session.SelectedSectionId is null);
        __builder3.AddAttribute(228, "b-p4zxktefas");
        __builder3.CloseElement();
        __builder3.AddMarkupContent(229, "\r\n                    ");
        __builder3.OpenElement(230, "button");
        __builder3.AddAttribute(231, "class", "mma-btn");
        // Uses the same three-part disabled rule as the minus button and the input, so all three
        // quantity controls always enable together.
        __builder3.AddAttribute(232, "disabled", _session.Stopped || !_qtyToNext && _session.SelectedSectionId is null);
        __builder3.AddAttribute(233, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => OnQuantityDelta(1)));
        __builder3.AddAttribute(234, "b-p4zxktefas");
        __builder3.AddContent(235, "+");
        __builder3.CloseElement();
        __builder3.AddMarkupContent(236, "\r\n                    ");
        __builder3.OpenElement(237, "button");
        // The "next" class marks next-cycle mode visually. The title and the icon below also
        // switch on the same _qtyToNext flag.
        __builder3.AddAttribute(238, "class", "mma-btn z2-qty-mode-btn " + (_qtyToNext ? "next" : ""));
        // The toggle only flips the local field; the session is not called here. The re-render
        // that follows swaps the shown value between _nextQty and SelectedQuantity and
        // re-evaluates the quantity controls' disabled rule.
        __builder3.AddAttribute(239, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => _qtyToNext = !_qtyToNext));
        __builder3.AddAttribute(240, "title", _qtyToNext ? Loc["z2.qtyNextTitle"] : Loc["z2.qtyCurTitle"]);
        __builder3.AddAttribute(241, "b-p4zxktefas");
        __builder3.AddContent(242, _qtyToNext ? "⏭" : "◉");
        __builder3.CloseElement();
        __builder3.CloseElement();
        // Parameter steppers appear only when parameters are enabled and a section is selected.
        // Otherwise the list is empty and neither the steppers nor the carry-forward toggle
        // render.
        var paramsForSection = ParamsOn && _session.SelectedSectionId is { } psid
            ? Z2Parameters.ForSection(_analysis, psid)
            : (IReadOnlyList<Z2Parameter>)Array.Empty<Z2Parameter>();

        if (paramsForSection.Count > 0)
        {
            // Non-null is guaranteed here: paramsForSection is only non-empty when ParamsOn is
            // true and a section is selected.
            var pSid = _session.SelectedSectionId!.Value;
            foreach (var p in paramsForSection)
            {
                // Parameter id copied for the ValueChanged lambda, so each stepper writes to its
                // own parameter.
                var pid = p.Id;
                // One stepper per parameter of the selected section. Value is the session's last
                // value for that parameter and may be null. Running is the section's running value
                // as a double. Steppers are disabled only by Stopped, because a selection is
                // already required for them to render at all.
                __builder3.OpenComponent<CyteMex.UI.Components.Z2.Z2ParameterStepper>(243);
                __builder3.AddComponentParameter(244, "Parameter", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Soltelix.Core.Z2.Z2Parameter>(p));
                __builder3.AddComponentParameter(245, "Value", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Nullable<double>>(_session.LastValue(pid)));
                __builder3.AddComponentParameter(246, "Running", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<double>(_session.RunningValue(pSid, pid)));
                __builder3.AddComponentParameter(247, "Disabled", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(_session.Stopped));
                // The lambda reads _paramCarryForward when the stepper raises ValueChanged, not
                // when it was rendered. Flipping the toggle therefore affects the next change at
                // once.
                __builder3.AddComponentParameter(248, "ValueChanged", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<double>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<double>(this, (double v) =>
                {
                    // _paramCarryForward decides whether the value applies only to the current
                    // reading or also carries into later ones. The toggle rendered after the
                    // steppers flips it.
                    _session.SetParameterValue(pid, v, _paramCarryForward);
                    // AfterAction runs after every parameter change, with false as its argument,
                    // so parameter edits go through the same follow-up step as the view's other
                    // actions.
                    AfterAction(false);
                })));
                __builder3.CloseComponent();
            }
            // The carry-forward toggle is rendered once after all steppers and applies to every
            // parameter of the section. Like the quantity toggle, it only flips a local field.
            __builder3.OpenElement(249, "button");
            __builder3.AddAttribute(250, "class", "mma-btn z2-qty-mode-btn " + (_paramCarryForward ? "next" : ""));
            __builder3.AddAttribute(251, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => _paramCarryForward = !_paramCarryForward));
            __builder3.AddAttribute(252, "title", _paramCarryForward ? Loc["z2.params.carryForward"] : Loc["z2.params.thisOnly"]);
            __builder3.AddAttribute(253, "b-p4zxktefas");
            __builder3.AddContent(254, _paramCarryForward ? "⏭" : "◉");
            __builder3.CloseElement();
        }
        // Closes the z2-lg-row div; the next call closes the inline editor div.
        __builder3.CloseElement();
        __builder3.CloseElement();
        __builder3.AddMarkupContent(255, "\r\n\r\n        ");
        __builder3.OpenElement(256, "div");
        __builder3.AddAttribute(257, "class", "z2-form-wrap z2-form-app-wrap");
        __builder3.AddAttribute(258, "b-p4zxktefas");
        // _wrapRef is filled in when the wrapper element is rendered. An ElementReference is only
        // usable by code that runs after rendering has completed, not during this method.
        __builder3.AddElementReferenceCapture(259, value => _wrapRef = value);
        __builder3.OpenElement(260, "table");
        __builder3.AddAttribute(261, "class", "z2-form z2-form-app");
        // Table width grows by PwSum for each cycle column, on top of a fixed base of 430 px. For
        // example, with 5 cycles the width is 430 + 5 × PwSum px. The colgroup below adds one 48
        // px column per cycle, so the two must be kept in step when column sizes change.
        __builder3.AddAttribute(262, "style", "width:" + (430 + _formModel.Cycles.Count * PwSum) + "px");
        __builder3.AddAttribute(263, "b-p4zxktefas");
        __builder3.OpenElement(264, "colgroup");
        __builder3.AddAttribute(265, "b-p4zxktefas");
        __builder3.AddMarkupContent(266, "<col style=\"width:44px\" b-p4zxktefas>\r\n                    <col style=\"width:140px\" b-p4zxktefas>\r\n                    <col style=\"width:46px\" b-p4zxktefas>\r\n                    <col style=\"width:42px\" b-p4zxktefas>");
        // The loop variable is unused; only the number of cycles matters here, giving one 48 px
        // column per cycle between the fixed leading and trailing columns.
        foreach (var c in _formModel.Cycles)
        {
            __builder3.AddMarkupContent(267, "<col style=\"width:48px\" b-p4zxktefas>");
        }
        __builder3.AddMarkupContent(268, "<col style=\"width:54px\" b-p4zxktefas>\r\n                    <col style=\"width:58px\" b-p4zxktefas>\r\n                    <col style=\"width:54px\" b-p4zxktefas>");
        __builder3.CloseElement();
        __builder3.AddMarkupContent(269, "\r\n                ");
        __builder3.OpenElement(270, "thead");
        __builder3.AddAttribute(271, "b-p4zxktefas");
        __builder3.OpenElement(272, "tr");
        __builder3.AddAttribute(273, "b-p4zxktefas");
        __builder3.OpenElement(274, "th");
        // When tᵢ is shown, the header has two rows. Fixed columns, cycle numbers and t span both
        // rows, while the sum and average headers take the first row and the tᵢ sum/average
        // headers take the second.
        __builder3.AddAttribute(275, "rowspan", _showTi ? 2 : 1);
        __builder3.AddAttribute(276, "class", "z2-fz-st");
        __builder3.AddAttribute(277, "b-p4zxktefas");
        __builder3.AddContent(278, Loc["z2.colNo"]);
        __builder3.CloseElement();
        __builder3.AddMarkupContent(279, "\r\n                        ");
        __builder3.OpenElement(280, "th");
        __builder3.AddAttribute(281, "rowspan", _showTi ? 2 : 1);
        __builder3.AddAttribute(282, "class", "z2-fz-name");
        __builder3.AddAttribute(283, "b-p4zxktefas");
        __builder3.AddContent(284, Loc["z2.colSectionMm"]);
        __builder3.CloseElement();
        __builder3.AddMarkupContent(285, "\r\n                        ");
        __builder3.OpenElement(286, "th");
        __builder3.AddAttribute(287, "rowspan", _showTi ? 2 : 1);
        __builder3.AddAttribute(288, "class", "z2-fz-kol");
        __builder3.AddAttribute(289, "b-p4zxktefas");
        __builder3.AddContent(290, Loc["z2.colQty"]);
        __builder3.CloseElement();
        __builder3.AddMarkupContent(291, "\r\n                        ");
        __builder3.OpenElement(292, "th");
        __builder3.AddAttribute(293, "rowspan", _showTi ? 2 : 1);
        __builder3.AddAttribute(294, "class", "z2-fz-zy");
        __builder3.AddAttribute(295, "b-p4zxktefas");
        __builder3.AddContent(296, "Zy");
        __builder3.CloseElement();
        // One header cell per cycle, labelled with the cycle value itself. CycleColCss(c) is also
        // used for every body cell in that column, so header and cells share the same column
        // styling.
        foreach (var c in _formModel.Cycles)
        {
            __builder3.OpenElement(297, "th");
            __builder3.AddAttribute(298, "rowspan", _showTi ? 2 : 1);
            __builder3.AddAttribute(299, "class", CycleColCss(c));
            __builder3.AddAttribute(300, "b-p4zxktefas");
            __builder3.AddContent(301, c);
            __builder3.CloseElement();
        }
        // These two header cells have no rowspan. With _showTi they occupy only the first header
        // row, and the second row supplies the tᵢ sum and average headers beneath them.
        __builder3.AddMarkupContent(302, "<th class=\"z2-fz-sum\" b-p4zxktefas>&#8721;L/n</th>\r\n                        ");
        __builder3.AddMarkupContent(303, "<th class=\"z2-fz-avg\" b-p4zxktefas>Avg L</th>\r\n                        ");
        __builder3.OpenElement(304, "th");
        __builder3.AddAttribute(305, "rowspan", _showTi ? 2 : 1);
        __builder3.AddAttribute(306, "class", "z2-fz-t");
        __builder3.AddAttribute(307, "b-p4zxktefas");
        __builder3.AddMarkupContent(308, "t<br b-p4zxktefas>");
        __builder3.OpenElement(309, "small");
        __builder3.AddAttribute(310, "class", "z2-unit");
        __builder3.AddAttribute(311, "b-p4zxktefas");
        __builder3.AddContent(312, UnitLabel(_gridUnit));
        __builder3.CloseElement();
        __builder3.CloseElement();
        __builder3.CloseElement();
        // The second header row holds only two cells, because every other column is covered by a
        // rowspan of 2 from the first row.
        if (_showTi)
        {
            __builder3.OpenElement(313, "tr");
            __builder3.AddAttribute(314, "b-p4zxktefas");
            __builder3.AddMarkupContent(315, "<th class=\"z2-fz-sum\" b-p4zxktefas>&#8721;t<sub b-p4zxktefas>i</sub>/n</th>\r\n                            ");
            __builder3.OpenElement(316, "th");
            __builder3.AddAttribute(317, "class", "z2-fz-avg");
            __builder3.AddAttribute(318, "b-p4zxktefas");
            __builder3.AddContent(319, "Avg t");
            __builder3.AddMarkupContent(320, "<sub b-p4zxktefas>i</sub><br b-p4zxktefas>");
            __builder3.OpenElement(321, "small");
            __builder3.AddAttribute(322, "class", "z2-unit");
            __builder3.AddAttribute(323, "b-p4zxktefas");
            __builder3.AddContent(324, UnitLabel(_gridUnit));
            __builder3.CloseElement();
            __builder3.CloseElement();
            __builder3.CloseElement();
        }
        __builder3.CloseElement();
        // Each section becomes its own tbody, so the whole block of rows can be dropped on, keyed
        // and styled as a unit.
        foreach (var row in _formModel.Rows)
        {
            // foreach gives each iteration its own row, and sid is a fresh local per iteration.
            // Every lambda below therefore captures the id of its own section.
            var sid = row.Section.Id;
            // Computed once per section and reused for every row of the body, so selection or
            // status styling covers all of the section's rows alike.
            var rowCss = SectionRowCss(row.Section);
            // Each section body has these rows in order: L, m, one row per parameter, tᵢ (only
            // when _showTi), then F. span1 covers all of them, so with _showTi and 2 parameters it
            // is 4 + 2 = 6 rows; without tᵢ it is 3 + 2 = 5.
            var span1 = (_showTi ? 4 : 3) + row.Parameters.Count;
            // The name cell spans every row except the last, because the F row puts the
            // measurement point in this column. With _showTi and 2 parameters that is 5 rows,
            // leaving row 6 for the F row.
            var span2 = (_showTi ? 3 : 2) + row.Parameters.Count;
            // With _showTi, Avg L covers only the L, m and parameter rows (2 + params), and the tᵢ
            // row adds its own Avg tᵢ cell with rowspan 2 to cover tᵢ and F. Without tᵢ, Avg L
            // spans the whole body (3 + params). Both cases add up to span1: with 2 parameters, 4
            // + 2 = 6 and 5 = 5.
            var span3 = (_showTi ? 2 : 3) + row.Parameters.Count;

            __builder3.OpenElement(325, "tbody");
            __builder3.AddAttribute(326, "class", "z2-seg");
            // Calling preventDefault on dragover is what lets the browser fire drop on this
            // section. Without it, dropping a dragged row would do nothing.
            __builder3.AddEventPreventDefaultAttribute(327, "ondragover", true);
            // The drop target is the whole section body. OnDrop receives the id of the section
            // dropped onto; the dragged section comes from OnDragStart.
            __builder3.AddAttribute(328, "ondrop", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.DragEventArgs>(this, () => OnDrop(sid)));
            __builder3.AddAttribute(329, "b-p4zxktefas");
            // Keying each section body by its id lets the diff move existing bodies when sections
            // are reordered, instead of re-rendering them in place with the wrong content.
            __builder3.SetKey(sid);
            // The L row is the only row that emits the number, quantity and t cells, and those
            // cells span the whole body via span1. The later rows start directly with their own
            // label cell.
            __builder3.OpenElement(330, "tr");
            __builder3.AddAttribute(331, "class", rowCss);
            // e.Detail is the browser's click count (1 for a single click, 2 for a double click),
            // passed on so OnRowClick can tell the two apart. Every row of the section passes the
            // same sid.
            __builder3.AddAttribute(332, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, (Microsoft.AspNetCore.Components.Web.MouseEventArgs e) => OnRowClick(sid, e.Detail)));
            __builder3.AddAttribute(333, "b-p4zxktefas");
            __builder3.OpenElement(334, "td");
            // span1 makes the number cell reach down through the L, m, parameter, tᵢ and F rows of
            // this section.
            __builder3.AddAttribute(335, "rowspan", span1);
            __builder3.AddAttribute(336, "class", "z2-sum z2-fz-st z2-drag");
            __builder3.AddAttribute(337, "draggable", "true");
            // Dragging starts only from this number cell, which is the only element marked
            // draggable; OnDragStart records sid as the section being moved.
            __builder3.AddAttribute(338, "ondragstart", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.DragEventArgs>(this, () => OnDragStart(sid)));
            // Stops dragstart at the handle cell so that only the section being dragged is
            // recorded.
            __builder3.AddEventStopPropagationAttribute(339, "ondragstart", true);
            __builder3.AddAttribute(340, "title", Loc["z2.dragToReorder"]);
            __builder3.AddAttribute(341, "b-p4zxktefas");
            // Order is zero-based, so the number shown starts at 1.
            __builder3.AddContent(342, row.Section.Order + 1);
            __builder3.CloseElement();
            __builder3.AddMarkupContent(343, "\r\n                            ");
            __builder3.OpenElement(344, "td");
            // span2 stops one row short of the section's end, so the F row can place
            // MeasurementPoint in this same column.
            __builder3.AddAttribute(345, "rowspan", span2);
            __builder3.AddAttribute(346, "class", "z2-sum z2-cell-left z2-fz-name");
            __builder3.AddAttribute(347, "b-p4zxktefas");
            __builder3.OpenElement(348, "span");
            // The dot's class comes from EpsDotCss for this section, and its tooltip is the
            // target-ε title, so the marker reflects the section's ε state next to its name.
            __builder3.AddAttribute(349, "class", "z2-eps-dot " + EpsDotCss(row.Section));
            __builder3.AddAttribute(350, "title", Loc["z2.targetEpsTitle"]);
            __builder3.AddAttribute(351, "b-p4zxktefas");
            __builder3.CloseElement();
            __builder3.AddContent(352, row.Section.Name);
            __builder3.CloseElement();
            __builder3.AddMarkupContent(353, "\r\n                            ");
            __builder3.OpenElement(354, "td");
            // The quantity cell spans the full body like the number cell, showing the section's
            // DefaultQuantity once.
            __builder3.AddAttribute(355, "rowspan", span1);
            __builder3.AddAttribute(356, "class", "z2-sum z2-fz-kol");
            __builder3.AddAttribute(357, "b-p4zxktefas");
            // Unlike the quantity input, this uses the current culture, so the decimal separator
            // follows the UI language.
            __builder3.AddContent(358, row.Section.DefaultQuantity.ToString("0.##"));
            __builder3.CloseElement();
            __builder3.AddMarkupContent(359, "\r\n                            ");
            __builder3.AddMarkupContent(360, "<td class=\"z2-sum z2-fz-zy\" b-p4zxktefas>L</td>");
            // Assumes CellsByCycle has at least as many entries as _formModel.Cycles; the same
            // index i picks both the cell and its cycle's column class.
            for (int i = 0; i < _formModel.Cycles.Count; i++)
            {
                // CellsByCycle is indexed by position in _formModel.Cycles. A null entry means no
                // reading for that cycle and renders as an empty cell.
                var cell = row.CellsByCycle[i];
                __builder3.OpenElement(361, "td");
                __builder3.AddAttribute(362, "class", CycleColCss(_formModel.Cycles[i]));
                __builder3.AddAttribute(363, "b-p4zxktefas");
                // A missing reading renders as an empty string, keeping one cell per cycle so the
                // columns stay aligned.
                __builder3.AddContent(364, cell?.L.ToString() ?? "");
                __builder3.CloseElement();
            }
            __builder3.OpenElement(365, "td");
            __builder3.AddAttribute(366, "class", "z2-sum z2-fz-sum");
            __builder3.AddAttribute(367, "b-p4zxktefas");
            // SumL goes in the ΣL/n column on the L row; the m row puts row.Count in the same
            // column.
            __builder3.AddContent(368, row.SumL.ToString());
            __builder3.CloseElement();
            __builder3.AddMarkupContent(369, "\r\n                            ");
            __builder3.OpenElement(370, "td");
            // span3 sets how far Avg L reaches; see the span3 calculation above for how it meets
            // the tᵢ average cell.
            __builder3.AddAttribute(371, "rowspan", span3);
            __builder3.AddAttribute(372, "class", "z2-sum z2-fz-avg");
            __builder3.AddAttribute(373, "b-p4zxktefas");
            // The average L is rounded up, never down. For example, 3.2 shows as 4.
            __builder3.AddContent(374, Math.Ceiling(row.AvgL).ToString("0"));
            __builder3.CloseElement();
            __builder3.AddMarkupContent(375, "\r\n                            ");
            __builder3.OpenElement(376, "td");
            // The t cell spans the whole body and shows NormalTimeSeconds through Fdec.
            __builder3.AddAttribute(377, "rowspan", span1);
            __builder3.AddAttribute(378, "class", "z2-sum z2-fz-t");
            __builder3.AddAttribute(379, "b-p4zxktefas");
            __builder3.AddContent(380, Fdec(row.NormalTimeSeconds));
            __builder3.CloseElement();
            __builder3.CloseElement();
            __builder3.AddMarkupContent(381, "\r\n                        ");
            // The m row emits only its Zy label, per-cycle cells and the sum cell. Number, name,
            // quantity, Avg L and t are covered by rowspans from the L row.
            __builder3.OpenElement(382, "tr");
            __builder3.AddAttribute(383, "class", rowCss);
            __builder3.AddAttribute(384, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, (Microsoft.AspNetCore.Components.Web.MouseEventArgs e) => OnRowClick(sid, e.Detail)));
            __builder3.AddAttribute(385, "b-p4zxktefas");
            __builder3.AddMarkupContent(386, "<td class=\"z2-sum z2-fz-zy\" b-p4zxktefas>m</td>");
            for (int i = 0; i < _formModel.Cycles.Count; i++)
            {
                var cell = row.CellsByCycle[i];
                __builder3.OpenElement(387, "td");
                __builder3.AddAttribute(388, "class", CycleColCss(_formModel.Cycles[i]));
                __builder3.AddAttribute(389, "b-p4zxktefas");
                // "0.##" drops trailing zeros and keeps at most two decimals: 2.0 shows as "2" and
                // 1.256 as "1.26". The separator follows the current culture.
                __builder3.AddContent(390, cell is null ? "" : cell.M.ToString("0.##"));
                __builder3.CloseElement();
            }
            __builder3.OpenElement(391, "td");
            __builder3.AddAttribute(392, "class", "z2-sum z2-fz-sum");
            __builder3.AddAttribute(393, "b-p4zxktefas");
            // The m row's sum column shows row.Count, and the F row repeats the same value in its
            // sum column.
            __builder3.AddContent(394, row.Count);
            __builder3.CloseElement();
            __builder3.CloseElement();
            foreach (var param in row.Parameters)
            {
                __builder3.OpenElement(395, "tr");
                // Parameter rows keep the section's rowCss so clicks and styling act as part of
                // the section, plus z2-param-row for their own look.
                __builder3.AddAttribute(396, "class", rowCss + " z2-param-row");
                __builder3.AddAttribute(397, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, (Microsoft.AspNetCore.Components.Web.MouseEventArgs e) => OnRowClick(sid, e.Detail)));
                __builder3.AddAttribute(398, "b-p4zxktefas");
                __builder3.OpenElement(399, "td");
                __builder3.AddAttribute(400, "class", "z2-sum z2-fz-zy");
                // The cell shows the short parameter label and puts the full label in the tooltip.
                __builder3.AddAttribute(401, "title", Z2ParameterLabel.Full(param));
                __builder3.AddAttribute(402, "b-p4zxktefas");
                __builder3.AddContent(403, Z2ParameterLabel.Short(param));
                __builder3.CloseElement();
                for (int i = 0; i < _formModel.Cycles.Count; i++)
                {
                    var cell = row.CellsByCycle[i];
                    __builder3.OpenElement(404, "td");
                    __builder3.AddAttribute(405, "class", CycleColCss(_formModel.Cycles[i]));
                    __builder3.AddAttribute(406, "b-p4zxktefas");
                    // ParameterText gets the cell even when it is null, so text for missing
                    // readings is decided there.
                    __builder3.AddContent(407, ParameterText(cell, param));
                    __builder3.CloseElement();
                }
                // Parameter rows leave the sum column empty; only L, m and F rows carry totals.
                __builder3.AddMarkupContent(408, "<td class=\"z2-sum z2-fz-sum\" b-p4zxktefas></td>");
                __builder3.CloseElement();
            }
            if (_showTi)
            {
                __builder3.OpenElement(409, "tr");
                __builder3.AddAttribute(410, "class", rowCss);
                __builder3.AddAttribute(411, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, (Microsoft.AspNetCore.Components.Web.MouseEventArgs e) => OnRowClick(sid, e.Detail)));
                __builder3.AddAttribute(412, "b-p4zxktefas");
                __builder3.AddMarkupContent(413, "<td class=\"z2-sum z2-fz-zy\" b-p4zxktefas>t<sub b-p4zxktefas>i</sub></td>");
                for (int i = 0; i < _formModel.Cycles.Count; i++)
                {
                    var cell = row.CellsByCycle[i];
                    __builder3.OpenElement(414, "td");
                    // Readings taken across an interruption get an extra class to mark them.
                    __builder3.AddAttribute(415, "class", $"{CycleColCss(_formModel.Cycles[i])} {(cell?.Interrupted == true ? "z2-ti-intr" : "")}");
                    __builder3.AddAttribute(416, "b-p4zxktefas");
                    // Per-cycle tᵢ values are always formatted in seconds, whatever _gridUnit is
                    // set to; only the t, Avg tᵢ and footer totals go through Fdec.
                    __builder3.AddContent(417, cell is null ? "" : Z2Time.Format(cell.TiSeconds, Z2TimeUnit.Seconds));
                    __builder3.CloseElement();
                }
                __builder3.OpenElement(418, "td");
                __builder3.AddAttribute(419, "class", "z2-sum z2-fz-sum");
                __builder3.AddAttribute(420, "b-p4zxktefas");
                __builder3.AddContent(421, Z2Time.Format(row.SumTiSeconds, Z2TimeUnit.Seconds));
                __builder3.CloseElement();
                __builder3.AddMarkupContent(422, "\r\n                                ");
                __builder3.OpenElement(423, "td");
                // Rowspan 2 covers this tᵢ row and the F row below it. The F row therefore emits
                // no average cell of its own when _showTi is on.
                __builder3.AddAttribute(424, "rowspan", "2");
                __builder3.AddAttribute(425, "class", "z2-sum z2-fz-avg");
                __builder3.AddAttribute(426, "b-p4zxktefas");
                // AvgTiSeconds goes through Fdec, the same formatter used for the t column, while
                // SumTiSeconds on this row uses Z2Time.Format in seconds.
                __builder3.AddContent(427, Fdec(row.AvgTiSeconds));
                __builder3.CloseElement();
                __builder3.CloseElement();
            }
            // The F row closes every section body. It is the only row that writes into the name
            // column itself, because span2 leaves that column free here.
            __builder3.OpenElement(428, "tr");
            __builder3.AddAttribute(429, "class", rowCss);
            __builder3.AddAttribute(430, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, (Microsoft.AspNetCore.Components.Web.MouseEventArgs e) => OnRowClick(sid, e.Detail)));
            __builder3.AddAttribute(431, "b-p4zxktefas");
            __builder3.OpenElement(432, "td");
            __builder3.AddAttribute(433, "class", "z2-sum z2-cell-left z2-fz-name");
            __builder3.AddAttribute(434, "b-p4zxktefas");
            __builder3.AddContent(435, row.Section.MeasurementPoint);
            __builder3.CloseElement();
            __builder3.AddMarkupContent(436, "\r\n                            ");
            __builder3.AddMarkupContent(437, "<td class=\"z2-sum z2-fz-zy\" b-p4zxktefas>F</td>");
            for (int i = 0; i < _formModel.Cycles.Count; i++)
            {
                var cell = row.CellsByCycle[i];
                __builder3.OpenElement(438, "td");
                __builder3.AddAttribute(439, "class", CycleColCss(_formModel.Cycles[i]));
                __builder3.AddAttribute(440, "b-p4zxktefas");
                // F values, like tᵢ, are formatted in seconds per cycle, and a missing reading
                // renders as an empty cell.
                __builder3.AddContent(441, cell is null ? "" : Z2Time.Format(cell.FSeconds, Z2TimeUnit.Seconds));
                __builder3.CloseElement();
            }
            __builder3.OpenElement(442, "td");
            __builder3.AddAttribute(443, "class", "z2-sum z2-fz-sum");
            __builder3.AddAttribute(444, "b-p4zxktefas");
            __builder3.AddContent(445, row.Count);
            __builder3.CloseElement();
            __builder3.CloseElement();
            __builder3.CloseElement();
        }
        // The add row sits in its own unkeyed tbody after all sections, and it is neither a drop
        // target nor draggable.
        __builder3.OpenElement(446, "tbody");
        __builder3.AddAttribute(447, "class", "z2-seg-add");
        __builder3.AddAttribute(448, "b-p4zxktefas");
        __builder3.OpenElement(449, "tr");
        // OnPlusClick gets the click count, so the handler can react differently to a single or a
        // double click on the add row.
        __builder3.AddAttribute(450, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, (Microsoft.AspNetCore.Components.Web.MouseEventArgs e) => OnPlusClick(e.Detail)));
        __builder3.AddAttribute(451, "b-p4zxktefas");
        __builder3.OpenElement(452, "td");
        // The add row spans the whole table: 4 leading columns, one per cycle, and 3 trailing
        // columns (ΣL/n, Avg L, t).
        __builder3.AddAttribute(453, "colspan", _formModel.Cycles.Count + 7);
        __builder3.AddAttribute(454, "class", "z2-add-cell");
        __builder3.AddAttribute(455, "b-p4zxktefas");
        __builder3.AddMarkupContent(456, "<span class=\"z2-add-plus\" b-p4zxktefas>+</span>");
        __builder3.CloseElement();
        __builder3.CloseElement();
        __builder3.CloseElement();
        __builder3.AddMarkupContent(457, "\r\n                    ");
        __builder3.OpenElement(458, "tbody");
        __builder3.AddAttribute(459, "b-p4zxktefas");
        __builder3.OpenElement(460, "tr");
        __builder3.AddAttribute(461, "b-p4zxktefas");
        __builder3.OpenElement(462, "td");
        // The footer splits the same cycles + 7 columns into cycles + 4 blank columns, a 2-column
        // label and the 1-column total under t. All three must change together if a column is
        // added.
        __builder3.AddAttribute(463, "colspan", _formModel.Cycles.Count + 4);
        __builder3.AddAttribute(464, "class", "z2-foot");
        __builder3.AddAttribute(465, "b-p4zxktefas");
        __builder3.CloseElement();
        __builder3.AddMarkupContent(466, "\r\n                        ");
        __builder3.OpenElement(467, "td");
        __builder3.AddAttribute(468, "colspan", "2");
        __builder3.AddAttribute(469, "class", "z2-foot z2-fz-foot");
        __builder3.AddAttribute(470, "b-p4zxktefas");
        // The footer label and the total beneath the t column use the same unit label as the t
        // header.
        __builder3.AddContent(471, "∑tg [");
        __builder3.AddContent(472, UnitLabel(_gridUnit));
        __builder3.AddContent(473, "]:");
        __builder3.CloseElement();
        __builder3.AddMarkupContent(474, "\r\n                        ");
        __builder3.OpenElement(475, "td");
        __builder3.AddAttribute(476, "class", "z2-foot z2-fz-t");
        __builder3.AddAttribute(477, "b-p4zxktefas");
        // TotalNormalTimeSeconds is formatted through Fdec, like the per-section t values in the
        // same column.
        __builder3.AddContent(478, Fdec(_formModel.TotalNormalTimeSeconds));
        __builder3.CloseElement();
        __builder3.CloseElement();
        __builder3.CloseElement();
        __builder3.CloseElement();
        // This closes the table and then the wrapper div captured as _wrapRef; the dialogs below
        // render after the grid.
        __builder3.CloseElement();
        // The interruption dialog stays open for as long as the session reports an interruption in
        // progress. Its start time comes from the stored hours:minutes text converted to seconds.
        if (_session.InterruptionInProgress)
        {
            // The modal shares the recording clock with the status bar. OnCommitInterruption
            // receives the string the modal confirms, and OnCancelInterruption handles dismissal.
            // The modal stays in the tree only while the session's flag remains set.
            __builder3.OpenComponent<Z2InterruptionModal>(479);
            __builder3.AddComponentParameter(480, "Clock", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<CyteMex.UI.Services.Z2RecordingClock>(_clock));
            __builder3.AddComponentParameter(481, "StartSeconds", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<double>(Z2Time.SecondsFromHm(_interruptionStartHm)));
            __builder3.AddComponentParameter(482, "OnConfirm", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<string>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, OnCommitInterruption)));
            __builder3.AddComponentParameter(483, "OnDismiss", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, OnCancelInterruption)));
            __builder3.CloseComponent();
        }
        // The section editor renders while _editingSection is set. Its fields are seeded from that
        // section on each render.
        if (_editingSection is not null)
        {
            __builder3.OpenComponent<Z2SegmentEditorModal>(484);
            __builder3.AddComponentParameter(485, "Title", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Loc["z2.editSection"]));
            __builder3.AddComponentParameter(486, "SectionId", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Guid>(_editingSection.Id));
            // Parameters are passed as null when parameters are turned off, so the editor shows
            // none.
            __builder3.AddComponentParameter(487, "Parameters", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.List<Soltelix.Core.Z2.Z2Parameter>>(ParamsOn ? _segParams : null));
            // LegacyLabels() supplies the labels the editor treats as already taken.
            __builder3.AddComponentParameter(488, "TakenLabels", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.IReadOnlyCollection<string>>(LegacyLabels()));
            // ValueCount is a delegate, not a number, so each call counts values for a parameter
            // id against the current _analysis at that moment.
            __builder3.AddComponentParameter(489, "ValueCount", (object)new global::System.Func<System.Guid,int>(id => Z2Parameters.ValueCount(_analysis, id)));
            __builder3.AddComponentParameter(490, "Name", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(_editingSection.Name));
            __builder3.AddComponentParameter(491, "MeasurementPoint", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(_editingSection.MeasurementPoint));
            __builder3.AddComponentParameter(492, "DefaultQuantity", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<double>(_editingSection.DefaultQuantity));
            // A section without its own positive target ε uses the analysis-wide _targetEps. A
            // value of 0 or less counts as unset.
            __builder3.AddComponentParameter(493, "TargetEpsilon", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<double>(_editingSection.TargetEpsilon > 0 ? _editingSection.TargetEpsilon : _targetEps));
            // When the analysis is locked, the editor only allows names to change.
            __builder3.AddComponentParameter(494, "NamesOnly", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(IsLocked));
            // OnSaveSegment receives the editor's four values as one (string, string, double,
            // double) tuple.
            __builder3.AddComponentParameter(495, "OnSave", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<System.ValueTuple<string,string,double,double>>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.ValueTuple<string, string, double, double>>(this, OnSaveSegment)));
            // Deletion from the editor goes to OnDeleteFromEditor, and closing without saving goes
            // to OnCancelEdit.
            __builder3.AddComponentParameter(496, "OnDelete", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, OnDeleteFromEditor)));
            __builder3.AddComponentParameter(497, "OnDismiss", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, OnCancelEdit)));
            __builder3.CloseComponent();
        }
        // The existing-data prompt offers three choices: cancel, start on a copy, or clear and
        // start.
        if (_showDataPrompt)
        {
            // Unlike the export backdrop, this backdrop has no click handler, so clicking outside
            // does not close the prompt; one of the three buttons must be chosen.
            __builder3.OpenElement(498, "div");
            __builder3.AddAttribute(499, "class", "z2-modal-backdrop");
            __builder3.AddAttribute(500, "b-p4zxktefas");
            __builder3.OpenElement(501, "div");
            __builder3.AddAttribute(502, "class", "z2-modal");
            __builder3.AddAttribute(503, "b-p4zxktefas");
            __builder3.OpenElement(504, "div");
            __builder3.AddAttribute(505, "class", "z2-modal-title");
            __builder3.AddAttribute(506, "b-p4zxktefas");
            __builder3.AddContent(507, Loc["z2.hasDataTitle"]);
            __builder3.CloseElement();
            __builder3.AddMarkupContent(508, "\r\n                    ");
            __builder3.OpenElement(509, "p");
            __builder3.AddAttribute(510, "class", "z2-modal-text");
            __builder3.AddAttribute(511, "b-p4zxktefas");
            __builder3.AddContent(512, Loc["z2.hasDataText"]);
            __builder3.CloseElement();
            __builder3.AddMarkupContent(513, "\r\n                    ");
            __builder3.OpenElement(514, "div");
            __builder3.AddAttribute(515, "class", "z2-modal-actions");
            __builder3.AddAttribute(516, "b-p4zxktefas");
            __builder3.OpenElement(517, "button");
            __builder3.AddAttribute(518, "class", "mma-btn");
            // Cancel calls CancelDataPrompt, leaving the choice between copying and clearing to
            // the other two buttons.
            __builder3.AddAttribute(519, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, CancelDataPrompt));
            __builder3.AddAttribute(520, "b-p4zxktefas");
            __builder3.AddContent(521, Loc["z2.cancel"]);
            __builder3.CloseElement();
            __builder3.AddMarkupContent(522, "\r\n                        ");
            __builder3.OpenElement(523, "button");
            __builder3.AddAttribute(524, "class", "mma-btn");
            // CreateCopyAndStart handles the copy choice, as a separate handler from clearing.
            __builder3.AddAttribute(525, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, CreateCopyAndStart));
            __builder3.AddAttribute(526, "b-p4zxktefas");
            __builder3.AddContent(527, Loc["z2.createCopy"]);
            __builder3.CloseElement();
            __builder3.AddMarkupContent(528, "\r\n                        ");
            __builder3.OpenElement(529, "button");
            __builder3.AddAttribute(530, "class", "mma-btn mma-btn-primary");
            // Clear and start is the primary-styled button and calls ClearAndStart.
            __builder3.AddAttribute(531, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ClearAndStart));
            __builder3.AddAttribute(532, "b-p4zxktefas");
            __builder3.AddContent(533, Loc["z2.clearStart"]);
            __builder3.CloseElement();
            __builder3.CloseElement();
            __builder3.CloseElement();
            __builder3.CloseElement();
        }
    }
}
