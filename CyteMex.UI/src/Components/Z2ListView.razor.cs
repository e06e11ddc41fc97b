/*
 * Renders the list page for analyses: a create form, the active list narrowed by a folder
 * predicate, a collapsible bin of deleted analyses, and confirmation dialogs for delete, purge,
 * bulk actions and duplication. Every change goes through Store and is followed by RefreshLists,
 * which reloads both lists and empties both selection sets, so each render rebuilds from fresh
 * store data. Dialogs are driven by nullable id fields and bool flags: a click sets the field, the
 * next render shows the dialog, and the confirm or cancel handler acts on the field and clears it.
 * Language and document notifications arrive through InvokeAsync, so reloads and re-renders run on
 * the renderer's dispatcher, and Dispose unhooks both.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using CyteMex.UI.Services;

namespace CyteMex.UI.Components;

/// <summary>
/// The page is routed at /z2; opening a row, and creating a new analysis, both navigate to /z2/{id}
/// with the analysis Guid.
/// </summary>
[Route("/z2")]
public class Z2ListView : ComponentBase, IDisposable
{
    /// <summary>
    /// The framework assigns every [Inject] property before OnInitialized runs; the default!
    /// initializers only silence nullable warnings, so none of these can be used from a
    /// constructor.
    /// </summary>
    [Inject] private MediaService Media { get; set; } = default!;
    [Inject] private CyteMex.UI.Services.Demo.IDemoActivityLogger ActLog { get; set; } = default!;
    [Inject] private CyteMex.UI.Services.Demo.DemoLimits Limits { get; set; } = default!;
    [Inject] private StoreEvents Events { get; set; } = default!;
    [Inject] private LocService Loc { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private IZ2Store Store { get; set; } = default!;
    [Inject] private AuthState State { get; set; } = default!;

    /// <summary>
    /// _analyses holds the active analyses and _deleted the ones in the bin; RefreshLists replaces
    /// both lists wholesale rather than editing them in place, so dialog lookups always see the
    /// last reload.
    /// </summary>
    private List<Soltelix.Core.Z2.Z2Analysis> _analyses = new();
    private string _newName = "";
    private string _error = "";
    /// <summary>
    /// _deleteId, _purgeId and _dupId each open one confirmation dialog while non-null: the row
    /// button stores its id, the render looks that id up again in the matching list, and the
    /// confirm or cancel handler sets it back to null.
    /// </summary>
    private Guid? _deleteId;
    private Guid? _purgeId;
    /// <summary>
    /// Starts as accept-all, so every analysis shows until FolderFilter reports a predicate through
    /// OnFolderFilter; the render applies it to each analysis Id.
    /// </summary>
    private Func<Guid, bool> _folderMatch = _ => true;
    /// <summary>
    /// Selections are not trimmed when the folder filter changes, so ids hidden by the current
    /// filter still count in the bar and are still deleted by BulkDelete.
    /// </summary>
    private readonly HashSet<Guid> _selected = new();       // bulk delete (active)
    private readonly HashSet<Guid> _selectedBin = new();    // bulk restore/purge (bin)
    /// <summary>
    /// These flags only show the bulk confirm dialogs; the ids acted on come from the selection
    /// sets at confirm time, not from when the flag was set.
    /// </summary>
    private bool _bulkDeleteAsk, _bulkPurgeAsk;
    private List<Soltelix.Core.Z2.Z2Analysis> _deleted = new();
    private bool _binOpen;          // bin closed by default
    private Guid? _dupId;
    /// <summary>
    /// When true, an info dialog with a single OK button renders; AiReport sets it, and OK clears
    /// it without any store call.
    /// </summary>
    private bool _aiAsk;

    /// <summary>
    /// Each builder call takes a constant sequence number tied to its place in this method, and
    /// loops reuse the same numbers on every pass; the renderer diffs frames by these numbers, so a
    /// new call needs its own constant and must never be computed at runtime.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // Without module access only the notice renders, and the method returns before the outer
        // container opens, so open and close calls stay balanced; the lists have still been loaded
        // by OnInitialized.
        if (!Soltelix.Core.Auth.ModuleAccess.IsEnabled(State.CurrentUser, Soltelix.Core.Auth.TenantModules.Z2))
        {
            __builder.OpenComponent<ModuleOffNotice>(0); __builder.AddComponentParameter(1, "Module", "Z2"); __builder.CloseComponent();
            return;
        }
        // The outer container stays open until the very end of the method, so the bin card and
        // every dialog render inside it.
        __builder.OpenElement(2, "div");
        __builder.AddAttribute(3, "class", "mma-container mma-list-page");


        __builder.OpenElement(4, "div");
        __builder.AddAttribute(5, "class", "mma-list-header");
        __builder.AddAttribute(6, "data-tour", "z2-page");
        __builder.OpenElement(7, "h1");
        __builder.AddAttribute(8, "class", "mma-list-title");
        __builder.AddContent(9, Loc["z2.title"]);
        __builder.CloseElement();

        __builder.AddMarkupContent(10, "\r\n        ");
        __builder.OpenElement(11, "p");
        __builder.AddAttribute(12, "class", "mma-list-subtitle");
        __builder.AddContent(13, Loc["z2.subtitle"]);
        __builder.CloseElement();
        __builder.CloseElement();



        __builder.AddMarkupContent(14, "\r\n\r\n    \r\n    ");
        __builder.OpenElement(15, "div");
        __builder.AddAttribute(16, "class", "mma-card");
        __builder.OpenElement(17, "div");
        __builder.AddAttribute(18, "class", "mma-eyebrow");
        __builder.AddContent(19, Loc["z2.newAnalysis"]);
        __builder.CloseElement();

        __builder.AddMarkupContent(20, "\r\n        ");
        __builder.OpenElement(21, "div");
        __builder.AddAttribute(22, "class", "mma-input-row");
        // The keydown handler sits on the row div, so Enter pressed in the text input bubbles up
        // to it; that path ignores the button's disabled state, which is why CreateAnalysis
        // repeats the blank-name check.
        __builder.AddAttribute(23, "onkeydown", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyDown));

        __builder.OpenElement(24, "input");
        __builder.AddAttribute(25, "type", "text");
        __builder.AddAttribute(26, "class", "mma-input mma-input-flex");
        __builder.AddAttribute(27, "placeholder", Loc["z2.namePh"]);
        __builder.AddAttribute(28, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(
                _newName));
        // Each input event writes the text back into _newName, so the disabled check and the Enter
        // path both see every keystroke; SetUpdatesAttributeName marks value as changed by the
        // element itself.
        __builder.AddAttribute(29, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => _newName = __value, _newName));
        __builder.SetUpdatesAttributeName("value");
        __builder.CloseElement();

        __builder.AddMarkupContent(30, "\r\n            ");
        __builder.OpenElement(31, "button");
        __builder.AddAttribute(32, "class", "mma-btn mma-btn-primary");
        __builder.AddAttribute(33, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<MouseEventArgs>(this, CreateAnalysis));
        // Disabled for empty or whitespace-only names, the same test CreateAnalysis uses as its
        // guard.
        __builder.AddAttribute(34, "disabled", string.IsNullOrWhiteSpace(_newName));
        __builder.AddContent(35, Loc["z2.newAnalysisBtn"]);
        __builder.CloseElement();
        __builder.CloseElement();

        // _error is set only by the cap checks in CreateAnalysis and Duplicate and cleared only by
        // a successful create, so the message stays on screen through later duplicates, deletes
        // and restores.
        if (!string.IsNullOrEmpty(_error))
        {
            __builder.OpenElement(36, "p");
            __builder.AddAttribute(37, "class", "mma-error");
            __builder.AddContent(38, _error);
            __builder.CloseElement();
        }
        __builder.CloseElement();

        __builder.AddMarkupContent(39, "\r\n\r\n    \r\n    ");
        __builder.OpenElement(40, "div");
        __builder.AddAttribute(41, "class", "mma-card");
        __builder.OpenElement(42, "div");
        __builder.AddAttribute(43, "class", "mma-eyebrow");
        __builder.AddContent(44, Loc["z2.analyses"]);
        __builder.CloseElement();

        __builder.AddMarkupContent(45, "\r\n        ");
        __builder.OpenComponent<FolderFilter>(46);
        __builder.AddComponentParameter(47, "FilterChanged", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<System.Func<System.Guid, System.Boolean>>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.Func<System.Guid, System.Boolean>>(this, OnFolderFilter)));
        __builder.CloseComponent();
        // Rebuilt on every render from _analyses through the current folder predicate; an empty
        // result, whether there are no analyses or the filter excludes them all, shows the same
        // hint and hides the bulk bar.
        var visible = (_analyses.Where(a => _folderMatch(a.Id)).ToList());
        if (visible.Count == 0)
        {
            __builder.OpenElement(48, "p");
            __builder.AddAttribute(49, "class", "mma-empty-hint");
            __builder.AddContent(50, Loc["z2.noAnalyses"]);
            __builder.CloseElement();
        }
        else
        {

            // Shown only while at least one row is ticked; its button only raises the confirm
            // flag, and BulkDelete does the work after confirmation.
            if (_selected.Count > 0)
            {
                __builder.OpenElement(51, "div");
                __builder.AddAttribute(52, "class", "mma-input-row");
                __builder.AddAttribute(53, "style", "margin-bottom:0.5rem;align-items:center");

                __builder.OpenElement(54, "span");
                __builder.AddContent(55, Loc.F("list.selected", _selected.Count));
                __builder.CloseElement();

                __builder.AddMarkupContent(56, "\r\n                    ");
                __builder.OpenElement(57, "button");
                __builder.AddAttribute(58, "class", "mma-btn");
                __builder.AddAttribute(59, "style", "color:#c62828");
                __builder.AddAttribute(60, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<MouseEventArgs>(this, () => _bulkDeleteAsk = true));
                __builder.AddContent(61, Loc["list.delSelected"]);
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.OpenElement(62, "ul");
            __builder.AddAttribute(63, "class", "mma-study-list");

            foreach (var a in visible)
            {
                // Every handler in this row captures this copy of the id, so each checkbox and
                // button acts on its own analysis.
                var aid = a.Id;

                __builder.OpenElement(64, "li");
                __builder.AddAttribute(65, "class", "mma-study-item");

                __builder.OpenElement(66, "input");
                __builder.AddAttribute(67, "type", "checkbox");
                __builder.AddAttribute(68, "class", "mma-check");
                __builder.AddAttribute(69, "aria-label", a.Name);
                // The checked state is read from _selected on each render; because RefreshLists
                // empties the set, any store change unticks every row.
                __builder.AddAttribute(70, "checked", _selected.Contains(aid));
                __builder.AddAttribute(71, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, (Microsoft.AspNetCore.Components.ChangeEventArgs e) => ToggleSel(_selected, aid, e)));
                __builder.CloseElement();

                __builder.AddMarkupContent(72, "\r\n                        ");
                __builder.OpenElement(73, "div");
                __builder.AddAttribute(74, "class", "mma-study-info");
                __builder.OpenElement(75, "div");
                __builder.AddAttribute(76, "class", "mma-study-name");
                __builder.AddContent(77, a.Name);
                __builder.CloseElement();

                __builder.AddMarkupContent(78, "\r\n                            ");
                __builder.OpenElement(79, "div");
                __builder.AddAttribute(80, "class", "mma-study-meta");
                // CreatedUtc is converted to the local time zone of the process running the
                // component and shown as day.month.year hours:minutes.
                __builder.AddContent(81, a.CreatedUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm"));
                __builder.AddMarkupContent(82, "\r\n                                &mdash;\r\n                                ");
                // The section and measurement counts fill the localized meta template.
                __builder.AddContent(83, Loc.F("z2.listMeta", a.Sections.Count, a.Measurements.Count));
                __builder.CloseElement();
                __builder.CloseElement();

                __builder.AddMarkupContent(84, "\r\n                        ");
                __builder.OpenElement(85, "button");
                __builder.AddAttribute(86, "class", "mma-btn mma-btn-primary mma-open-btn");
                // Opening navigates straight away with the captured id; no reload is needed
                // because the page changes.
                __builder.AddAttribute(87, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo($"/z2/{aid}")));
                __builder.AddContent(88, Loc["z2.open"]);
                __builder.CloseElement();

                __builder.AddMarkupContent(89, "\r\n                        ");
                __builder.OpenElement(90, "button");
                __builder.AddAttribute(91, "class", "mma-btn");
                __builder.AddAttribute(92, "title", Loc["list.aiReport"]);
                __builder.AddAttribute(93, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<MouseEventArgs>(this, AiReport));
                __builder.AddContent(94, "✨ AI");
                __builder.CloseElement();

                __builder.AddMarkupContent(95, "\r\n                        ");
                __builder.OpenElement(96, "button");
                __builder.AddAttribute(97, "class", "mma-btn");
                __builder.AddAttribute(98, "title", Loc["list.dup"]);
                // Duplicating does not act on click; it stores the id so the dialog below can
                // offer a copy with or without data.
                __builder.AddAttribute(99, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<MouseEventArgs>(this, () => _dupId = aid));
                __builder.AddContent(100, "⧉");
                __builder.CloseElement();

                __builder.AddMarkupContent(101, "\r\n                        ");
                __builder.OpenElement(102, "button");
                __builder.AddAttribute(103, "class", "mma-btn");
                __builder.AddAttribute(104, "style", "color:#c62828");
                __builder.AddAttribute(105, "title", Loc["list.delete"]);
                // A single delete also goes through a dialog: the id is stored here and
                // ConfirmDelete acts on it.
                __builder.AddAttribute(106, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<MouseEventArgs>(this, () => _deleteId = aid));
                __builder.AddMarkupContent(107, "&#128465;");
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }
        __builder.CloseElement();

        if (_aiAsk)
        {
            __builder.OpenElement(108, "div");
            __builder.AddAttribute(109, "class", "sdd-modal-backdrop");

            __builder.OpenElement(110, "div");
            __builder.AddAttribute(111, "class", "sdd-modal");

            __builder.OpenElement(112, "div");
            __builder.AddAttribute(113, "class", "sdd-modal-title");
            __builder.AddContent(114, "✨ ");
            __builder.AddContent(115, Loc["list.aiReport"]);
            __builder.CloseElement();

            __builder.AddMarkupContent(116, "\r\n                ");
            __builder.OpenElement(117, "p");
            __builder.AddAttribute(118, "class", "sdd-modal-text");
            __builder.AddContent(119, Loc["demo.aiNotAvailable"]);
            __builder.CloseElement();

            __builder.AddMarkupContent(120, "\r\n                ");
            __builder.OpenElement(121, "div");
            __builder.AddAttribute(122, "class", "sdd-modal-actions");
            __builder.OpenElement(123, "button");
            __builder.AddAttribute(124, "class", "mma-btn mma-btn-primary");
            __builder.AddAttribute(125, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<MouseEventArgs>(this, () => _aiAsk = false));
            __builder.AddContent(126, Loc["list.ok"]);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();

            __builder.CloseElement();
        }

        // The id is looked up again in _analyses, so if a reload has removed that analysis no
        // dialog renders.
        if (_dupId is { } __d0)
        {
            var dupId = __d0;
            var dup = _analyses.FirstOrDefault(a => a.Id == dupId);
            if (dup is not null)
            {
                __builder.OpenElement(127, "div");
                __builder.AddAttribute(128, "class", "sdd-modal-backdrop");

                __builder.OpenElement(129, "div");
                __builder.AddAttribute(130, "class", "sdd-modal");

                __builder.OpenElement(131, "div");
                __builder.AddAttribute(132, "class", "sdd-modal-title");
                __builder.AddContent(133, Loc["list.dupTitle"]);
                __builder.CloseElement();

                __builder.AddMarkupContent(134, "\r\n                ");
                __builder.OpenElement(135, "p");
                __builder.AddAttribute(136, "class", "sdd-modal-text");
                __builder.AddContent(137, Loc.F("list.dupText", dup.Name));
                __builder.CloseElement();

                __builder.AddMarkupContent(138, "\r\n                ");
                __builder.OpenElement(139, "div");
                __builder.AddAttribute(140, "class", "sdd-modal-actions");
                __builder.OpenElement(141, "button");
                __builder.AddAttribute(142, "class", "mma-btn");
                __builder.AddAttribute(143, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<MouseEventArgs>(this, () => _dupId = null));
                __builder.AddContent(144, Loc["z2.cancel"]);
                __builder.CloseElement();

                __builder.AddMarkupContent(145, "\r\n                    ");
                __builder.OpenElement(146, "button");
                __builder.AddAttribute(147, "class", "mma-btn");
                // Both confirm buttons call Duplicate, which clears _dupId itself; false and true
                // choose whether the copy carries the source's data.
                __builder.AddAttribute(148, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<MouseEventArgs>(this, () => Duplicate(false)));
                __builder.AddContent(149, Loc["list.dupWithout"]);
                __builder.CloseElement();

                __builder.AddMarkupContent(150, "\r\n                    ");
                __builder.OpenElement(151, "button");
                __builder.AddAttribute(152, "class", "mma-btn mma-btn-primary");
                __builder.AddAttribute(153, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<MouseEventArgs>(this, () => Duplicate(true)));
                __builder.AddContent(154, Loc["list.dupWith"]);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
            }
        }

        // Same pattern as the duplicate dialog; the text shows the measurement count so the user
        // sees how much goes to the bin.
        if (_deleteId is { } __d1)
        {
            var delId = __d1;
            var target = _analyses.FirstOrDefault(a => a.Id == delId);
            if (target is not null)
            {
                __builder.OpenElement(155, "div");
                __builder.AddAttribute(156, "class", "sdd-modal-backdrop");

                __builder.OpenElement(157, "div");
                __builder.AddAttribute(158, "class", "sdd-modal");

                __builder.OpenElement(159, "div");
                __builder.AddAttribute(160, "class", "sdd-modal-title");
                __builder.AddContent(161, Loc["list.delTitle"]);
                __builder.CloseElement();

                __builder.AddMarkupContent(162, "\r\n                ");
                __builder.OpenElement(163, "p");
                __builder.AddAttribute(164, "class", "sdd-modal-text");
                __builder.AddContent(165, Loc.F("z2.delText", target.Name, target.Measurements.Count));
                __builder.CloseElement();

                __builder.AddMarkupContent(166, "\r\n                ");
                __builder.OpenElement(167, "div");
                __builder.AddAttribute(168, "class", "sdd-modal-actions");
                __builder.OpenElement(169, "button");
                __builder.AddAttribute(170, "class", "mma-btn");
                __builder.AddAttribute(171, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<MouseEventArgs>(this, () => _deleteId = null));
                __builder.AddContent(172, Loc["z2.cancel"]);
                __builder.CloseElement();

                __builder.AddMarkupContent(173, "\r\n                    ");
                __builder.OpenElement(174, "button");
                __builder.AddAttribute(175, "class", "mma-btn mma-btn-primary");
                __builder.AddAttribute(176, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmDelete));
                __builder.AddContent(177, Loc["z2.delete"]);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
            }
        }

        // The bin card exists only while _deleted is non-empty; clicking its header flips
        // _binOpen, and aria-expanded mirrors that flag for assistive technology.
        if (_deleted.Count > 0)
        {
            __builder.OpenElement(178, "div");
            __builder.AddAttribute(179, "class", "mma-card");
            __builder.OpenElement(180, "div");
            __builder.AddAttribute(181, "class", "mma-eyebrow");
            __builder.AddAttribute(182, "style", "display:flex;align-items:center;justify-content:space-between;cursor:pointer;margin-bottom:0");
            __builder.AddAttribute(183, "role", "button");
            __builder.AddAttribute(184, "aria-expanded", _binOpen);
            __builder.AddAttribute(185, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<MouseEventArgs>(this, () => _binOpen = !_binOpen));

            __builder.OpenElement(186, "span");
            __builder.AddContent(187, Loc.F("list.bin", _deleted.Count));
            __builder.CloseElement();

            __builder.AddMarkupContent(188, "\r\n                ");
            __builder.OpenElement(189, "span");
            __builder.AddAttribute(190, "aria-hidden", "true");
            __builder.AddContent(191, _binOpen ? "▾" : "▸");
            __builder.CloseElement();
            __builder.CloseElement();

            // While the bin is closed its rows and checkboxes are not rendered, but _selectedBin
            // keeps any ticks until the next reload.
            if (_binOpen)
            {
                if (_selectedBin.Count > 0)
                {
                    __builder.OpenElement(192, "div");
                    __builder.AddAttribute(193, "class", "mma-input-row");
                    __builder.AddAttribute(194, "style", "margin:0.6rem 0 0;align-items:center");

                    __builder.OpenElement(195, "span");
                    __builder.AddContent(196, Loc.F("list.selected", _selectedBin.Count));
                    __builder.CloseElement();

                    __builder.AddMarkupContent(197, "\r\n                    ");
                    __builder.OpenElement(198, "button");
                    __builder.AddAttribute(199, "class", "mma-btn");
                    // Restoring the selection runs at once without a dialog, while purging the
                    // selection asks first through _bulkPurgeAsk.
                    __builder.AddAttribute(200, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<MouseEventArgs>(this, BulkRestore));
                    __builder.AddContent(201, Loc["list.restoreSelected"]);
                    __builder.CloseElement();

                    __builder.AddMarkupContent(202, "\r\n                    ");
                    __builder.OpenElement(203, "button");
                    __builder.AddAttribute(204, "class", "mma-btn");
                    __builder.AddAttribute(205, "style", "color:#c62828");
                    __builder.AddAttribute(206, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<MouseEventArgs>(this, () => _bulkPurgeAsk = true));
                    __builder.AddContent(207, Loc["list.purgeSelected"]);
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                __builder.OpenElement(208, "ul");
                __builder.AddAttribute(209, "class", "mma-study-list");
                __builder.AddAttribute(210, "style", "margin-top:0.6rem");

                // Bin rows ignore the folder predicate: every deleted analysis is listed whatever
                // filter is active.
                foreach (var a in _deleted)
                {
                    var aid = a.Id;

                    __builder.OpenElement(211, "li");
                    __builder.AddAttribute(212, "class", "mma-study-item");

                    __builder.OpenElement(213, "input");
                    __builder.AddAttribute(214, "type", "checkbox");
                    __builder.AddAttribute(215, "class", "mma-check");
                    __builder.AddAttribute(216, "aria-label", a.Name);
                    __builder.AddAttribute(217, "checked", _selectedBin.Contains(aid));
                    __builder.AddAttribute(218, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, (Microsoft.AspNetCore.Components.ChangeEventArgs e) => ToggleSel(_selectedBin, aid, e)));
                    __builder.CloseElement();

                    __builder.AddMarkupContent(219, "\r\n                        ");
                    __builder.OpenElement(220, "div");
                    __builder.AddAttribute(221, "class", "mma-study-info");
                    __builder.OpenElement(222, "div");
                    __builder.AddAttribute(223, "class", "mma-study-name");
                    __builder.AddContent(224, a.Name);
                    __builder.CloseElement();

                    __builder.AddMarkupContent(225, "\r\n                            ");
                    __builder.OpenElement(226, "div");
                    __builder.AddAttribute(227, "class", "mma-study-meta");
                    __builder.AddContent(228, a.CreatedUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm"));
                    __builder.AddMarkupContent(229, "\r\n                                &mdash;\r\n                                ");
                    __builder.AddContent(230, Loc.F("z2.listMeta", a.Sections.Count, a.Measurements.Count));
                    __builder.CloseElement();
                    __builder.CloseElement();

                    __builder.AddMarkupContent(231, "\r\n                        ");
                    __builder.OpenElement(232, "button");
                    __builder.AddAttribute(233, "class", "mma-btn");
                    // Restore acts directly on the captured id; the removal button next to it only
                    // stores _purgeId for the purge dialog.
                    __builder.AddAttribute(234, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<MouseEventArgs>(this, () => Restore(aid)));
                    __builder.AddContent(235, Loc["list.restore"]);
                    __builder.CloseElement();

                    __builder.AddMarkupContent(236, "\r\n                        ");
                    __builder.OpenElement(237, "button");
                    __builder.AddAttribute(238, "class", "mma-btn");
                    __builder.AddAttribute(239, "style", "color:#c62828");
                    __builder.AddAttribute(240, "title", Loc["list.purge"]);
                    __builder.AddAttribute(241, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<MouseEventArgs>(this, () => _purgeId = aid));
                    __builder.AddMarkupContent(242, "&#128465;");
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }

        // The count in the text is read at render time from _selected, the same set BulkDelete
        // walks on confirm.
        if (_bulkDeleteAsk)
        {
            __builder.OpenElement(243, "div");
            __builder.AddAttribute(244, "class", "sdd-modal-backdrop");

            __builder.OpenElement(245, "div");
            __builder.AddAttribute(246, "class", "sdd-modal");

            __builder.OpenElement(247, "div");
            __builder.AddAttribute(248, "class", "sdd-modal-title");
            __builder.AddContent(249, Loc["list.delTitle"]);
            __builder.CloseElement();

            __builder.AddMarkupContent(250, "\r\n                ");
            __builder.OpenElement(251, "p");
            __builder.AddAttribute(252, "class", "sdd-modal-text");
            __builder.AddContent(253, Loc.F("list.delSelectedText", _selected.Count));
            __builder.CloseElement();

            __builder.AddMarkupContent(254, "\r\n                ");
            __builder.OpenElement(255, "div");
            __builder.AddAttribute(256, "class", "sdd-modal-actions");
            __builder.OpenElement(257, "button");
            __builder.AddAttribute(258, "class", "mma-btn");
            __builder.AddAttribute(259, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<MouseEventArgs>(this, () => _bulkDeleteAsk = false));
            __builder.AddContent(260, Loc["z2.cancel"]);
            __builder.CloseElement();

            __builder.AddMarkupContent(261, "\r\n                    ");
            __builder.OpenElement(262, "button");
            __builder.AddAttribute(263, "class", "mma-btn mma-btn-primary");
            __builder.AddAttribute(264, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<MouseEventArgs>(this, BulkDelete));
            __builder.AddContent(265, Loc["z2.delete"]);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }

        // The count comes from _selectedBin, the same set BulkPurge copies when the purge button
        // is clicked.
        if (_bulkPurgeAsk)
        {
            __builder.OpenElement(266, "div");
            __builder.AddAttribute(267, "class", "sdd-modal-backdrop");

            __builder.OpenElement(268, "div");
            __builder.AddAttribute(269, "class", "sdd-modal");

            __builder.OpenElement(270, "div");
            __builder.AddAttribute(271, "class", "sdd-modal-title");
            __builder.AddContent(272, Loc["list.delTitle"]);
            __builder.CloseElement();

            __builder.AddMarkupContent(273, "\r\n                ");
            __builder.OpenElement(274, "p");
            __builder.AddAttribute(275, "class", "sdd-modal-text");
            __builder.AddContent(276, Loc.F("list.purgeSelectedText", _selectedBin.Count));
            __builder.CloseElement();

            __builder.AddMarkupContent(277, "\r\n                ");
            __builder.OpenElement(278, "div");
            __builder.AddAttribute(279, "class", "sdd-modal-actions");
            __builder.OpenElement(280, "button");
            __builder.AddAttribute(281, "class", "mma-btn");
            __builder.AddAttribute(282, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<MouseEventArgs>(this, () => _bulkPurgeAsk = false));
            __builder.AddContent(283, Loc["z2.cancel"]);
            __builder.CloseElement();

            __builder.AddMarkupContent(284, "\r\n                    ");
            __builder.OpenElement(285, "button");
            __builder.AddAttribute(286, "class", "mma-btn mma-btn-primary");
            __builder.AddAttribute(287, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<MouseEventArgs>(this, BulkPurge));
            __builder.AddContent(288, Loc["list.purge"]);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }

        // The target is looked up in _deleted, not _analyses, so only items already in the bin can
        // reach ConfirmPurge.
        if (_purgeId is { } __d2)
        {
            var purgeId = __d2;
            var target = _deleted.FirstOrDefault(a => a.Id == purgeId);
            if (target is not null)
            {
                __builder.OpenElement(289, "div");
                __builder.AddAttribute(290, "class", "sdd-modal-backdrop");

                __builder.OpenElement(291, "div");
                __builder.AddAttribute(292, "class", "sdd-modal");

                __builder.OpenElement(293, "div");
                __builder.AddAttribute(294, "class", "sdd-modal-title");
                __builder.AddContent(295, Loc["list.delTitle"]);
                __builder.CloseElement();

                __builder.AddMarkupContent(296, "\r\n                ");
                __builder.OpenElement(297, "p");
                __builder.AddAttribute(298, "class", "sdd-modal-text");
                __builder.AddContent(299, Loc.F("list.purgeText", target.Name));
                __builder.CloseElement();

                __builder.AddMarkupContent(300, "\r\n                ");
                __builder.OpenElement(301, "div");
                __builder.AddAttribute(302, "class", "sdd-modal-actions");
                __builder.OpenElement(303, "button");
                __builder.AddAttribute(304, "class", "mma-btn");
                __builder.AddAttribute(305, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<MouseEventArgs>(this, () => _purgeId = null));
                __builder.AddContent(306, Loc["z2.cancel"]);
                __builder.CloseElement();

                __builder.AddMarkupContent(307, "\r\n                    ");
                __builder.OpenElement(308, "button");
                __builder.AddAttribute(309, "class", "mma-btn mma-btn-primary");
                __builder.AddAttribute(310, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmPurge));
                __builder.AddContent(311, Loc["list.purge"]);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
            }
        }
        __builder.CloseElement();
    }

    /// <summary>
    /// FolderFilter passes a predicate over analysis ids; storing it and calling StateHasChanged
    /// makes the next render recompute the visible list.
    /// </summary>
    private void OnFolderFilter(Func<Guid, bool> f) { _folderMatch = f; StateHasChanged(); }

    /// <summary>
    /// Both events are hooked before the first load, and the initial RefreshLists fills both lists
    /// so the first render already has data.
    /// </summary>
    protected override void OnInitialized()
    {
        Loc.Changed += OnLocChanged;
        Events.DocumentsChanged += OnDocumentsChanged;
        RefreshLists();
    }

    /// Reload active + deleted from the store, drop any stale selection.
    private void RefreshLists()
    {
        // ToList builds new lists from the store's sequences, so later store calls do not change
        // what a render in progress enumerates.
        _analyses = Store.GetAnalyses().ToList();
        _deleted = Store.GetDeletedAnalyses().ToList();
        // Both sets are emptied on every reload, including reloads raised through
        // DocumentsChanged, so ids from an older list never reach a bulk action.
        _selected.Clear();
        _selectedBin.Clear();
    }

    private static void ToggleSel(HashSet<Guid> set, Guid id, Microsoft.AspNetCore.Components.ChangeEventArgs e)
    {
        // Any value other than boolean true, including null, removes the id; as the sets are
        // HashSets, repeated adds or removes have no further effect.
        if (e.Value is bool b && b) set.Add(id); else set.Remove(id);
    }

    private void BulkDelete()
    {
        // Each ticked id is sent to the bin one at a time, and the log detail carries the count,
        // so three ticked rows log z2:3.
        foreach (var id in _selected) Store.DeleteAnalysis(id);
        ActLog.Log("analysis-delete", "z2:" + _selected.Count);
        _bulkDeleteAsk = false;
        // Emptying _selected here also hides the bulk bar on the next render.
        RefreshLists();
    }

    private void BulkRestore()
    {
        // Every ticked bin item is restored without confirmation and the count is logged, so two
        // items give z2:2; the reload then moves them back into _analyses.
        foreach (var id in _selectedBin) Store.RestoreAnalysis(id);
        ActLog.Log("analysis-restore", "z2:" + _selectedBin.Count);
        RefreshLists();
    }

    /// <summary>
    /// The record is purged before its media is deleted, one id at a time, and each media delete is
    /// awaited before the next id starts. The loop walks a copy of the ids that were selected when
    /// the user confirmed, so a reload during an await does not change it.
    /// </summary>
    private async System.Threading.Tasks.Task BulkPurge()
    {
        var ids = _selectedBin.ToList();
        foreach (var id in ids)
        {
            // If a media delete throws, the loop stops, ids already handled stay purged, and the
            // flag, log entry and reload after it are skipped.
            Store.PurgeAnalysis(id);
            await Media.DeleteForAnalysisAsync(id);
        }
        ActLog.Log("analysis-purge", "z2:" + ids.Count);
        _bulkPurgeAsk = false;
        RefreshLists();
    }

    /// <summary>
    /// Opens the info dialog and records the click in the activity log.
    /// </summary>
    private void AiReport() { _aiAsk = true; ActLog.Log("ai-report", "z2"); }

    /// <summary>
    /// InvokeAsync runs StateHasChanged on the renderer's dispatcher, whichever thread raises
    /// Changed.
    /// </summary>
    private void OnLocChanged() => InvokeAsync(StateHasChanged);

    public void Dispose()
    {
        // Removes exactly the handlers added in OnInitialized, so neither service keeps a
        // reference to this component.
        Loc.Changed -= OnLocChanged;
        Events.DocumentsChanged -= OnDocumentsChanged;
    }

    /// <summary>
    /// The reload and the render run together inside InvokeAsync on the renderer's dispatcher;
    /// every notification reloads both lists in full and clears both selections.
    /// </summary>
    private void OnDocumentsChanged(IReadOnlyList<Guid> ids) => InvokeAsync(() =>
    {
        RefreshLists();
        StateHasChanged();
    });

    private async System.Threading.Tasks.Task CreateAnalysis()
    {
        // Blank names return silently, and the name sent to the store is trimmed, so surrounding
        // spaces never reach it.
        if (string.IsNullOrWhiteSpace(_newName)) return;
        // The cap is checked against the number of active analyses only; bin items are not
        // counted. On a hit _error shows the localized message, the attempt is logged, and
        // _newName is kept so the user can retry.
        if (Limits.AnalysesFull(_analyses.Count))
        {
            _error = Loc["demo.capAnalyses"]; ActLog.Log("cap", "analyses:z2"); return;
        }
        _error = "";
        var analysis = Store.CreateAnalysis(_newName.Trim());
        ActLog.Log("analysis-create", "z2");
        RefreshLists();
        _newName = "";
        // An async event handler renders at its first incomplete await, so this pause lets the
        // cleared input and refreshed list render once before navigation.
        await System.Threading.Tasks.Task.Delay(50);
        // Navigates to the new analysis using the Id returned by the store.
        Nav.NavigateTo($"/z2/{analysis.Id}");
    }

    private void ConfirmDelete()
    {
        // Does nothing when no delete is pending; otherwise the stored id is taken once and
        // cleared after the store call.
        if (_deleteId is not { } id) return;
        Store.DeleteAnalysis(id);
        ActLog.Log("analysis-delete", "z2");
        _deleteId = null;          // lands in the bin — not purged
        RefreshLists();
    }

    private void Restore(Guid id)
    {
        Store.RestoreAnalysis(id);
        ActLog.Log("analysis-restore", "z2");
        RefreshLists();
    }

    private async System.Threading.Tasks.Task ConfirmPurge()
    {
        if (_purgeId is not { } id) return;
        // The record is purged before its media; if the awaited media call throws, _purgeId stays
        // set and _deleted is not reloaded, so the dialog remains open.
        Store.PurgeAnalysis(id);
        await Media.DeleteForAnalysisAsync(id);   // bytes follow the record
        ActLog.Log("analysis-purge", "z2");
        _purgeId = null;
        RefreshLists();
    }

    private void Duplicate(bool withData)
    {
        // _dupId is cleared before any other check, so the dialog closes on every path, including
        // a missing source or a reached cap.
        if (_dupId is not { } id) return;
        var src = _analyses.FirstOrDefault(a => a.Id == id);
        _dupId = null;
        if (src is null) return;
        // Same cap rule as CreateAnalysis, counted on active analyses; a hit sets _error and no
        // copy is made.
        if (Limits.AnalysesFull(_analyses.Count)) { _error = Loc["demo.capAnalyses"]; ActLog.Log("cap", "analyses:z2"); return; }
        // The copy's name comes from the localized copy-prefix template applied to the source
        // name; the store receives the id, not the object found here.
        Store.DuplicateAnalysis(id, withData, Loc.F("list.copyPrefix", src.Name));
        // The log detail records which button was chosen, +data for a copy with data and -data
        // without.
        ActLog.Log("analysis-duplicate", withData ? "z2:+data" : "z2:-data");
        RefreshLists();
    }

    private async System.Threading.Tasks.Task OnKeyDown(KeyboardEventArgs e)
    {
        // Only the Enter key creates an analysis; other keys pass through, and the input binding
        // still updates _newName.
        if (e.Key == "Enter") await CreateAnalysis();
    }
}
