/*
 * Renders the page that lists SDD analyses and lets the user create, open, duplicate, delete,
 * restore and purge them, or import one from an XML file. Both the live list and the recycle-bin
 * list are loaded from the injected store into fields. Every change goes through the store, and
 * RefreshLists then reloads both lists and clears both selection sets. The confirmation dialogs
 * are driven by nullable ids and bool flags: a click sets the field, the next render shows the
 * dialog, and the confirm handler acts on it and clears it. The component subscribes to language
 * and document-change events when it initializes and unsubscribes in Dispose, and both handlers
 * re-render through InvokeAsync.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Soltelix.Core.Auth;
using Soltelix.Core.Sdd;
using CyteMex.UI.Services;

namespace CyteMex.UI.Components;

/// <summary>
/// The page is routed at /sdd and builds its markup by hand in BuildRenderTree. Every constant
/// passed to the builder is a sequence number that the render diff uses to match elements between
/// renders. Each number must therefore stay fixed for its position in the source, and the numbers
/// inside the foreach loops are reused on every iteration.
/// </summary>
[Route("/sdd")]
public class SddListView : ComponentBase, IDisposable
{
    /// <summary>
    /// The store is the only source for both the live list and the deleted list, and every mutating
    /// handler calls it before reloading.
    /// </summary>
    [Inject] private ISddStore Store { get; set; } = default!;
    [Inject] private ICategoryStore CategoryStore { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private global::CyteMex.UI.Services.LocService Loc { get; set; } = default!;
    [global::Microsoft.AspNetCore.Components.Inject] private global::CyteMex.UI.Services.StoreEvents Events { get; set; } = default!;
    [global::Microsoft.AspNetCore.Components.Inject] private global::CyteMex.UI.Services.BusyService Busy { get; set; } = default!;
    [Inject] private global::CyteMex.UI.Services.Demo.DemoLimits Limits { get; set; } = default!;
    [Inject] private global::CyteMex.UI.Services.Demo.IDemoActivityLogger ActLog { get; set; } = default!;
    [global::Microsoft.AspNetCore.Components.Inject] private global::CyteMex.UI.Services.MediaService Media { get; set; } = default!;
    /// <summary>
    /// This is the live analyses snapshot. It is replaced, never edited in place, by RefreshLists
    /// and by CreateAnalysis. Its Count is what the demo cap checks use, so it counts every
    /// analysis and ignores the folder filter.
    /// </summary>
    private List<SddAnalysis> _analyses = new();
    /// <summary>
    /// This field is bound to the name input. A name that is empty or only whitespace disables the
    /// create button and makes CreateAnalysis return without doing anything.
    /// </summary>
    private string _newName = "";
    /// <summary>
    /// This error shows under the create row. It is set by the demo cap check in both
    /// CreateAnalysis and Duplicate, so a cap hit during duplication also appears here.
    /// </summary>
    private string _error = "";

    /// <summary>
    /// The folder predicate starts by accepting every id, so all analyses are shown until
    /// FolderFilter reports a filter.
    /// </summary>
    private Func<Guid, bool> _folderMatch = _ => true;
    /// <summary>
    /// These ids are ticked in the live list. RefreshLists clears the set after every store change,
    /// including changes announced through DocumentsChanged, so ticks do not survive a reload.
    /// </summary>
    private readonly HashSet<Guid> _selected = new();
    /// <summary>
    /// These ids are ticked in the recycle bin. The set is kept apart from _selected so that
    /// restore and purge act only on bin rows.
    /// </summary>
    private readonly HashSet<Guid> _selectedBin = new();
    private List<SddAnalysis> _deleted = new();
    /// <summary>
    /// Each flag opens one confirmation dialog or notice. No code clears the other flags when one
    /// is set, so several dialogs could render at once, each with its own backdrop.
    /// </summary>
    private bool _bulkDeleteAsk, _bulkPurgeAsk, _aiAsk;
    /// <summary>
    /// These ids open the delete, purge and duplicate dialogs. A dialog renders only while its id
    /// still resolves to an item in the list it is looked up in. If a reload removes that item, the
    /// dialog disappears while the id stays set.
    /// </summary>
    private Guid? _deleteId, _purgeId, _dupId;
    /// <summary>
    /// The recycle bin starts collapsed. The header click toggles this flag, and aria-expanded
    /// mirrors it.
    /// </summary>
    private bool _binOpen = false;

    /// <summary>
    /// This import error is kept apart from _error so that it shows inside the import card rather
    /// than under the create row.
    /// </summary>
    private string _importError = "";
    [Inject] private global::CyteMex.UI.Services.AuthState State { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // When the SDD module is off for the current user, only the notice is rendered and nothing
        // else is built. OnInitialized still loads both lists in this case.
        if (!ModuleAccess.IsEnabled(State.CurrentUser, TenantModules.Sdd))
        {
            builder.OpenComponent<ModuleOffNotice>(0);
            builder.AddComponentParameter(1, "Module", "SDD");
            builder.CloseComponent();
            return;
        }

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "mma-container mma-list-page");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "mma-list-header");
        builder.AddAttribute(6, "data-tour", "sdd-page");
        builder.OpenElement(7, "h1");
        builder.AddAttribute(8, "class", "mma-list-title");
        builder.AddContent(9, Loc["list.title"]);
        builder.CloseElement();
        builder.AddMarkupContent(10, "\r\n        ");
        builder.OpenElement(11, "p");
        builder.AddAttribute(12, "class", "mma-list-subtitle");
        builder.AddContent(13, Loc["list.subtitle"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(14, "\r\n\r\n    \r\n    ");

        // New analysis
        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "mma-card");
        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "mma-eyebrow");
        builder.AddContent(19, Loc["list.new"]);
        builder.CloseElement();
        builder.AddMarkupContent(20, "\r\n        ");
        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "mma-input-row");
        // The keydown handler sits on the row rather than on the input, so Enter pressed in the
        // input bubbles up to it. OnKeyDown reacts only to Enter, and CreateAnalysis still rejects
        // a blank name.
        builder.AddAttribute(23, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyDown));
        builder.OpenElement(24, "input");
        builder.AddAttribute(25, "type", "text");
        builder.AddAttribute(26, "class", "mma-input mma-input-flex");
        builder.AddAttribute(27, "placeholder", Loc["list.namePh"]);
        builder.AddAttribute(28, "value", BindConverter.FormatValue(_newName));
        // The binder writes _newName on every input event, not on change, so the disabled state of
        // the create button updates as the user types.
        builder.AddAttribute(29, "oninput", EventCallback.Factory.CreateBinder(this, v => _newName = v, _newName));
        // This marks value as written by the oninput handler, so the renderer does not overwrite
        // text the user is still typing with a stale value.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(30, "\r\n            ");
        builder.OpenElement(31, "button");
        builder.AddAttribute(32, "class", "mma-btn mma-btn-primary");
        builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CreateAnalysis));
        builder.AddAttribute(34, "disabled", string.IsNullOrWhiteSpace(_newName));
        builder.AddContent(35, Loc["list.newBtn"]);
        builder.CloseElement();
        builder.CloseElement();
        // The error paragraph exists only while _error is non-empty. CreateAnalysis clears _error
        // on a successful create.
        if (!string.IsNullOrEmpty(_error))
        {
            builder.OpenElement(36, "p");
            builder.AddAttribute(37, "class", "mma-error");
            builder.AddContent(38, _error);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(39, "\r\n\r\n    \r\n    ");

        // Analyses list
        builder.OpenElement(40, "div");
        builder.AddAttribute(41, "class", "mma-card");
        builder.OpenElement(42, "div");
        builder.AddAttribute(43, "class", "mma-eyebrow");
        builder.AddContent(44, Loc["list.analyses"]);
        builder.CloseElement();
        builder.AddMarkupContent(45, "\r\n        ");
        builder.OpenComponent<FolderFilter>(46);
        // FolderFilter hands back a predicate over analysis ids. OnFolderFilter stores it and
        // re-renders, and the next render applies it when building the visible list.
        builder.AddComponentParameter(47, "FilterChanged", EventCallback.Factory.Create<Func<Guid, bool>>(this, OnFolderFilter));
        builder.CloseComponent();

        // The filter is applied on every render against the full list. Neither _analyses nor the
        // selection set is narrowed, so ids ticked earlier stay selected even while the filter
        // hides their rows.
        var visible = _analyses.Where(a => _folderMatch(a.Id)).ToList();
        // The empty hint appears when the filter leaves nothing to show, not only when the store
        // holds no analyses.
        if (visible.Count == 0)
        {
            builder.OpenElement(48, "p");
            builder.AddAttribute(49, "class", "mma-empty-hint");
            builder.AddContent(50, Loc["list.empty"]);
            builder.CloseElement();
        }
        else
        {
            // The bulk bar appears once anything is ticked. Its count and the later bulk delete
            // both use the whole _selected set, including ids the folder filter now hides.
            if (_selected.Count > 0)
            {
                builder.OpenElement(51, "div");
                builder.AddAttribute(52, "class", "mma-input-row");
                builder.AddAttribute(53, "style", "margin-bottom:0.5rem;align-items:center");
                builder.OpenElement(54, "span");
                builder.AddContent(55, Loc.F("list.selected", _selected.Count));
                builder.CloseElement();
                builder.AddMarkupContent(56, "\r\n                    ");
                builder.OpenElement(57, "button");
                builder.AddAttribute(58, "class", "mma-btn");
                builder.AddAttribute(59, "style", "color:#c62828");
                // This click only opens the confirmation. BulkDelete does the deleting.
                builder.AddAttribute(60, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _bulkDeleteAsk = true));
                builder.AddContent(61, Loc["list.delSelected"]);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.OpenElement(62, "ul");
            builder.AddAttribute(63, "class", "mma-study-list");
            foreach (var analysis in visible)
            {
                // The id is copied into a local so that each row's lambdas capture that row's own
                // id.
                var aid = analysis.Id;
                builder.OpenElement(64, "li");
                builder.AddAttribute(65, "class", "mma-study-item");
                builder.OpenElement(66, "input");
                builder.AddAttribute(67, "type", "checkbox");
                builder.AddAttribute(68, "class", "mma-check");
                builder.AddAttribute(69, "aria-label", analysis.Name);
                builder.AddAttribute(70, "checked", _selected.Contains(aid));
                // A checkbox change adds or removes this row's id in the live selection. See
                // ToggleSel for how a null value is handled.
                builder.AddAttribute(71, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => ToggleSel(_selected, aid, e)));
                builder.CloseElement();
                builder.AddMarkupContent(72, "\r\n                        ");
                builder.OpenElement(73, "div");
                builder.AddAttribute(74, "class", "mma-study-info");
                builder.OpenElement(75, "div");
                builder.AddAttribute(76, "class", "mma-study-name");
                builder.AddContent(77, analysis.Name);
                builder.CloseElement();
                builder.AddMarkupContent(78, "\r\n                            ");
                builder.OpenElement(79, "div");
                builder.AddAttribute(80, "class", "mma-study-meta");
                // CreatedUtc is converted to the local time zone of the process rendering the
                // component and shown day-first with a 24-hour clock. For example, 14:05 on the
                // third of March shows as 03.03.2025 14:05.
                builder.AddContent(81, analysis.CreatedUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm"));
                builder.AddMarkupContent(82, "\r\n                                &mdash;\r\n                                ");
                // The meta line shows two counts: the number of systems, and the events summed
                // across all of them. For example, two systems holding 3 and 4 events give 2 and
                // 7.
                builder.AddContent(83, Loc.F("list.meta", analysis.Systems.Count, analysis.Systems.Sum(s => s.Events.Count)));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(84, "\r\n                        ");
                builder.OpenElement(85, "button");
                builder.AddAttribute(86, "class", "mma-btn mma-btn-primary mma-open-btn");
                // Opening navigates to the detail route, which carries the analysis id as the path
                // segment.
                builder.AddAttribute(87, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo($"/sdd/{aid}")));
                builder.AddContent(88, Loc["list.open"]);
                builder.CloseElement();
                builder.AddMarkupContent(89, "\r\n                        ");
                builder.OpenElement(90, "button");
                builder.AddAttribute(91, "class", "mma-btn");
                builder.AddAttribute(92, "title", Loc["list.aiReport"]);
                // The AI button is not tied to this row. It only opens the shared notice and logs
                // the request.
                builder.AddAttribute(93, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AiReport));
                builder.AddContent(94, "✨ AI");
                builder.CloseElement();
                builder.AddMarkupContent(95, "\r\n                        ");
                builder.OpenElement(96, "button");
                builder.AddAttribute(97, "class", "mma-btn");
                builder.AddAttribute(98, "title", Loc["list.dup"]);
                // This sets _dupId, which opens the duplicate dialog. The dialog then offers
                // copying with or without data.
                builder.AddAttribute(99, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _dupId = aid));
                builder.AddContent(100, "⧉");
                builder.CloseElement();
                builder.AddMarkupContent(101, "\r\n                        ");
                builder.OpenElement(102, "button");
                builder.AddAttribute(103, "class", "mma-btn");
                builder.AddAttribute(104, "style", "color:#c62828");
                builder.AddAttribute(105, "title", Loc["list.delete"]);
                // This only opens the delete confirmation for this row. ConfirmDelete does the
                // deleting.
                builder.AddAttribute(106, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _deleteId = aid));
                builder.AddMarkupContent(107, "&#128465;");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();

        // AI report notice
        if (_aiAsk)
        {
            builder.OpenElement(108, "div");
            builder.AddAttribute(109, "class", "sdd-modal-backdrop");
            builder.OpenElement(110, "div");
            builder.AddAttribute(111, "class", "sdd-modal");
            builder.OpenElement(112, "div");
            builder.AddAttribute(113, "class", "sdd-modal-title");
            builder.AddContent(114, "✨ ");
            builder.AddContent(115, Loc["list.aiReport"]);
            builder.CloseElement();
            builder.AddMarkupContent(116, "\r\n                ");
            builder.OpenElement(117, "p");
            builder.AddAttribute(118, "class", "sdd-modal-text");
            builder.AddContent(119, Loc["demo.aiNotAvailable"]);
            builder.CloseElement();
            builder.AddMarkupContent(120, "\r\n                ");
            builder.OpenElement(121, "div");
            builder.AddAttribute(122, "class", "sdd-modal-actions");
            builder.OpenElement(123, "button");
            builder.AddAttribute(124, "class", "mma-btn mma-btn-primary");
            builder.AddAttribute(125, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _aiAsk = false));
            builder.AddContent(126, Loc["list.ok"]);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // Delete confirmation
        if (_deleteId is { } delId && _analyses.FirstOrDefault(a => a.Id == delId) is { } toDelete)
        {
            builder.OpenElement(127, "div");
            builder.AddAttribute(128, "class", "sdd-modal-backdrop");
            builder.OpenElement(129, "div");
            builder.AddAttribute(130, "class", "sdd-modal");
            builder.OpenElement(131, "div");
            builder.AddAttribute(132, "class", "sdd-modal-title");
            builder.AddContent(133, Loc["list.delTitle"]);
            builder.CloseElement();
            builder.AddMarkupContent(134, "\r\n                ");
            builder.OpenElement(135, "p");
            builder.AddAttribute(136, "class", "sdd-modal-text");
            // The event total is the same sum as in the row meta line, across all systems of the
            // analysis.
            builder.AddContent(137, Loc.F("list.delText", toDelete.Name, toDelete.Systems.Sum(s => s.Events.Count)));
            builder.CloseElement();
            builder.AddMarkupContent(138, "\r\n                ");
            builder.OpenElement(139, "div");
            builder.AddAttribute(140, "class", "sdd-modal-actions");
            builder.OpenElement(141, "button");
            builder.AddAttribute(142, "class", "mma-btn");
            // Cancel clears the pending id only. Nothing is sent to the store.
            builder.AddAttribute(143, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _deleteId = null));
            builder.AddContent(144, Loc["sdd.cancel"]);
            builder.CloseElement();
            builder.AddMarkupContent(145, "\r\n                    ");
            builder.OpenElement(146, "button");
            builder.AddAttribute(147, "class", "mma-btn mma-btn-primary");
            builder.AddAttribute(148, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmDelete));
            builder.AddContent(149, Loc["sdd.del"]);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // Recycle bin
        if (_deleted.Count > 0)
        {
            builder.OpenElement(150, "div");
            builder.AddAttribute(151, "class", "mma-card");
            builder.OpenElement(152, "div");
            builder.AddAttribute(153, "class", "mma-eyebrow");
            builder.AddAttribute(154, "style", "display:flex;align-items:center;justify-content:space-between;cursor:pointer;margin-bottom:0");
            builder.AddAttribute(155, "role", "button");
            builder.AddAttribute(156, "aria-expanded", _binOpen);
            builder.AddAttribute(157, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _binOpen = !_binOpen));
            builder.OpenElement(158, "span");
            builder.AddContent(159, Loc.F("list.bin", _deleted.Count));
            builder.CloseElement();
            builder.AddMarkupContent(160, "\r\n                ");
            builder.OpenElement(161, "span");
            builder.AddAttribute(162, "aria-hidden", "true");
            builder.AddContent(163, _binOpen ? "▾" : "▸");
            builder.CloseElement();
            builder.CloseElement();
            // Bin rows, and the bin's bulk bar, are built only while the bin is open. Ticks in
            // _selectedBin persist while it is collapsed.
            if (_binOpen)
            {
                if (_selectedBin.Count > 0)
                {
                    builder.OpenElement(164, "div");
                    builder.AddAttribute(165, "class", "mma-input-row");
                    builder.AddAttribute(166, "style", "margin:0.6rem 0 0;align-items:center");
                    builder.OpenElement(167, "span");
                    builder.AddContent(168, Loc.F("list.selected", _selectedBin.Count));
                    builder.CloseElement();
                    builder.AddMarkupContent(169, "\r\n                    ");
                    builder.OpenElement(170, "button");
                    builder.AddAttribute(171, "class", "mma-btn");
                    // Restore runs at once, with no confirmation. Purge asks first through
                    // _bulkPurgeAsk.
                    builder.AddAttribute(172, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, BulkRestore));
                    builder.AddContent(173, Loc["list.restoreSelected"]);
                    builder.CloseElement();
                    builder.AddMarkupContent(174, "\r\n                    ");
                    builder.OpenElement(175, "button");
                    builder.AddAttribute(176, "class", "mma-btn");
                    builder.AddAttribute(177, "style", "color:#c62828");
                    builder.AddAttribute(178, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _bulkPurgeAsk = true));
                    builder.AddContent(179, Loc["list.purgeSelected"]);
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.OpenElement(180, "ul");
                builder.AddAttribute(181, "class", "mma-study-list");
                builder.AddAttribute(182, "style", "margin-top:0.6rem");
                // The bin list is not passed through the folder filter, so every deleted analysis
                // is listed.
                foreach (var analysis in _deleted)
                {
                    var aid = analysis.Id;
                    builder.OpenElement(183, "li");
                    builder.AddAttribute(184, "class", "mma-study-item");
                    builder.OpenElement(185, "input");
                    builder.AddAttribute(186, "type", "checkbox");
                    builder.AddAttribute(187, "class", "mma-check");
                    builder.AddAttribute(188, "aria-label", analysis.Name);
                    builder.AddAttribute(189, "checked", _selectedBin.Contains(aid));
                    // This toggles the id in the bin selection, not in the live one.
                    builder.AddAttribute(190, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => ToggleSel(_selectedBin, aid, e)));
                    builder.CloseElement();
                    builder.AddMarkupContent(191, "\r\n                        ");
                    builder.OpenElement(192, "div");
                    builder.AddAttribute(193, "class", "mma-study-info");
                    builder.OpenElement(194, "div");
                    builder.AddAttribute(195, "class", "mma-study-name");
                    builder.AddContent(196, analysis.Name);
                    builder.CloseElement();
                    builder.AddMarkupContent(197, "\r\n                            ");
                    builder.OpenElement(198, "div");
                    builder.AddAttribute(199, "class", "mma-study-meta");
                    builder.AddContent(200, analysis.CreatedUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm"));
                    builder.AddMarkupContent(201, "\r\n                                &mdash;\r\n                                ");
                    builder.AddContent(202, Loc.F("list.meta", analysis.Systems.Count, analysis.Systems.Sum(s => s.Events.Count)));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(203, "\r\n                        ");
                    builder.OpenElement(204, "button");
                    builder.AddAttribute(205, "class", "mma-btn");
                    // A single restore acts immediately and reloads the lists. See Restore.
                    builder.AddAttribute(206, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Restore(aid)));
                    builder.AddContent(207, Loc["list.restore"]);
                    builder.CloseElement();
                    builder.AddMarkupContent(208, "\r\n                        ");
                    builder.OpenElement(209, "button");
                    builder.AddAttribute(210, "class", "mma-btn");
                    builder.AddAttribute(211, "style", "color:#c62828");
                    builder.AddAttribute(212, "title", Loc["list.purge"]);
                    // This opens the purge confirmation, which ConfirmPurge carries out.
                    builder.AddAttribute(213, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _purgeId = aid));
                    builder.AddMarkupContent(214, "&#128465;");
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // Duplicate dialog
        if (_dupId is { } dupId && _analyses.FirstOrDefault(a => a.Id == dupId) is { } toDuplicate)
        {
            builder.OpenElement(215, "div");
            builder.AddAttribute(216, "class", "sdd-modal-backdrop");
            builder.OpenElement(217, "div");
            builder.AddAttribute(218, "class", "sdd-modal");
            builder.OpenElement(219, "div");
            builder.AddAttribute(220, "class", "sdd-modal-title");
            builder.AddContent(221, Loc["list.dupTitle"]);
            builder.CloseElement();
            builder.AddMarkupContent(222, "\r\n                ");
            builder.OpenElement(223, "p");
            builder.AddAttribute(224, "class", "sdd-modal-text");
            builder.AddContent(225, Loc.F("list.dupText", toDuplicate.Name));
            builder.CloseElement();
            builder.AddMarkupContent(226, "\r\n                ");
            builder.OpenElement(227, "div");
            builder.AddAttribute(228, "class", "sdd-modal-actions");
            builder.OpenElement(229, "button");
            builder.AddAttribute(230, "class", "mma-btn");
            builder.AddAttribute(231, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _dupId = null));
            builder.AddContent(232, Loc["sdd.cancel"]);
            builder.CloseElement();
            builder.AddMarkupContent(233, "\r\n                    ");
            builder.OpenElement(234, "button");
            builder.AddAttribute(235, "class", "mma-btn");
            // The false and true arguments pick a copy without data or with data. Duplicate logs
            // them as -data and +data.
            builder.AddAttribute(236, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Duplicate(false)));
            builder.AddContent(237, Loc["list.dupWithout"]);
            builder.CloseElement();
            builder.AddMarkupContent(238, "\r\n                    ");
            builder.OpenElement(239, "button");
            builder.AddAttribute(240, "class", "mma-btn mma-btn-primary");
            builder.AddAttribute(241, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Duplicate(true)));
            builder.AddContent(242, Loc["list.dupWith"]);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // Purge confirmation
        if (_purgeId is { } purgeId && _deleted.FirstOrDefault(a => a.Id == purgeId) is { } toPurge)
        {
            builder.OpenElement(243, "div");
            builder.AddAttribute(244, "class", "sdd-modal-backdrop");
            builder.OpenElement(245, "div");
            builder.AddAttribute(246, "class", "sdd-modal");
            builder.OpenElement(247, "div");
            builder.AddAttribute(248, "class", "sdd-modal-title");
            builder.AddContent(249, Loc["list.delTitle"]);
            builder.CloseElement();
            builder.AddMarkupContent(250, "\r\n                ");
            builder.OpenElement(251, "p");
            builder.AddAttribute(252, "class", "sdd-modal-text");
            builder.AddContent(253, Loc.F("list.purgeText", toPurge.Name));
            builder.CloseElement();
            builder.AddMarkupContent(254, "\r\n                ");
            builder.OpenElement(255, "div");
            builder.AddAttribute(256, "class", "sdd-modal-actions");
            builder.OpenElement(257, "button");
            builder.AddAttribute(258, "class", "mma-btn");
            builder.AddAttribute(259, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _purgeId = null));
            builder.AddContent(260, Loc["sdd.cancel"]);
            builder.CloseElement();
            builder.AddMarkupContent(261, "\r\n                    ");
            builder.OpenElement(262, "button");
            builder.AddAttribute(263, "class", "mma-btn mma-btn-primary");
            builder.AddAttribute(264, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmPurge));
            builder.AddContent(265, Loc["list.purge"]);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // Bulk delete confirmation
        if (_bulkDeleteAsk)
        {
            builder.OpenElement(266, "div");
            builder.AddAttribute(267, "class", "sdd-modal-backdrop");
            builder.OpenElement(268, "div");
            builder.AddAttribute(269, "class", "sdd-modal");
            builder.OpenElement(270, "div");
            builder.AddAttribute(271, "class", "sdd-modal-title");
            builder.AddContent(272, Loc["list.delTitle"]);
            builder.CloseElement();
            builder.AddMarkupContent(273, "\r\n                ");
            builder.OpenElement(274, "p");
            builder.AddAttribute(275, "class", "sdd-modal-text");
            // The count shown here is the full selection size, which may include rows that the
            // folder filter hides.
            builder.AddContent(276, Loc.F("list.delSelectedText", _selected.Count));
            builder.CloseElement();
            builder.AddMarkupContent(277, "\r\n                ");
            builder.OpenElement(278, "div");
            builder.AddAttribute(279, "class", "sdd-modal-actions");
            builder.OpenElement(280, "button");
            builder.AddAttribute(281, "class", "mma-btn");
            builder.AddAttribute(282, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _bulkDeleteAsk = false));
            builder.AddContent(283, Loc["sdd.cancel"]);
            builder.CloseElement();
            builder.AddMarkupContent(284, "\r\n                    ");
            builder.OpenElement(285, "button");
            builder.AddAttribute(286, "class", "mma-btn mma-btn-primary");
            builder.AddAttribute(287, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, BulkDelete));
            builder.AddContent(288, Loc["sdd.del"]);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // Bulk purge confirmation
        if (_bulkPurgeAsk)
        {
            builder.OpenElement(289, "div");
            builder.AddAttribute(290, "class", "sdd-modal-backdrop");
            builder.OpenElement(291, "div");
            builder.AddAttribute(292, "class", "sdd-modal");
            builder.OpenElement(293, "div");
            builder.AddAttribute(294, "class", "sdd-modal-title");
            builder.AddContent(295, Loc["list.delTitle"]);
            builder.CloseElement();
            builder.AddMarkupContent(296, "\r\n                ");
            builder.OpenElement(297, "p");
            builder.AddAttribute(298, "class", "sdd-modal-text");
            // This is the bin selection count, the same set that BulkPurge snapshots.
            builder.AddContent(299, Loc.F("list.purgeSelectedText", _selectedBin.Count));
            builder.CloseElement();
            builder.AddMarkupContent(300, "\r\n                ");
            builder.OpenElement(301, "div");
            builder.AddAttribute(302, "class", "sdd-modal-actions");
            builder.OpenElement(303, "button");
            builder.AddAttribute(304, "class", "mma-btn");
            builder.AddAttribute(305, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _bulkPurgeAsk = false));
            builder.AddContent(306, Loc["sdd.cancel"]);
            builder.CloseElement();
            builder.AddMarkupContent(307, "\r\n                    ");
            builder.OpenElement(308, "button");
            builder.AddAttribute(309, "class", "mma-btn mma-btn-primary");
            builder.AddAttribute(310, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, BulkPurge));
            builder.AddContent(311, Loc["list.purge"]);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // XML import (hidden in demo mode)
        if (!Limits.Enabled)
        {
            builder.OpenElement(312, "div");
            builder.AddAttribute(313, "class", "mma-card");
            builder.OpenElement(314, "div");
            builder.AddAttribute(315, "class", "mma-eyebrow");
            builder.AddContent(316, Loc["list.import"]);
            builder.CloseElement();
            builder.AddMarkupContent(317, "\r\n            ");
            builder.OpenElement(318, "p");
            builder.AddAttribute(319, "class", "mma-empty-hint");
            builder.AddAttribute(320, "style", "margin-top:0");
            builder.AddContent(321, Loc["list.importHint"]);
            builder.CloseElement();
            builder.AddMarkupContent(322, "\r\n            ");
            builder.OpenElement(323, "label");
            builder.AddAttribute(324, "class", "mma-btn mma-btn-primary");
            builder.AddAttribute(325, "style", "display:inline-block;cursor:pointer");
            builder.AddContent(326, Loc["list.importBtn"]);
            builder.AddMarkupContent(327, "\r\n                ");
            builder.OpenComponent<InputFile>(328);
            // InputFile is hidden with display:none inside the label, so clicking the styled label
            // opens the file picker. Only .xml is suggested, but the accept value is a browser
            // hint and does not enforce the type.
            builder.AddComponentParameter(329, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, OnImportFile));
            builder.AddComponentParameter(330, "accept", ".xml");
            builder.AddComponentParameter(331, "style", "display:none");
            builder.CloseComponent();
            builder.CloseElement();
            if (!string.IsNullOrEmpty(_importError))
            {
                builder.OpenElement(332, "p");
                builder.AddAttribute(333, "class", "mma-error");
                builder.AddContent(334, _importError);
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// The event subscriptions made here are matched by the unsubscriptions in Dispose. Without
    /// them the singleton-style services would keep calling into a disposed component.
    /// </summary>
    protected override void OnInitialized()
    {
        Loc.Changed += OnLocChanged;
        Events.DocumentsChanged += OnDocumentsChanged;
        // Both lists are loaded once here. After this they are reloaded only by handlers in this
        // component and by DocumentsChanged.
        RefreshLists();
    }

    /// <summary>
    /// This reloads both lists from the store and clears both selections. Every mutating handler
    /// calls it after changing the store, so any log line that needs a selection count must be
    /// written before this call.
    /// </summary>
    private void RefreshLists()
    {
        _analyses = Store.GetAnalyses().ToList();
        _deleted = Store.GetDeletedAnalyses().ToList();
        _selected.Clear();
        _selectedBin.Clear();
    }

    /// <summary>
    /// This stores the predicate and re-renders so that the visible list is recomputed right away.
    /// </summary>
    private void OnFolderFilter(Func<Guid, bool> f) { _folderMatch = f; StateHasChanged(); }

    /// <summary>
    /// A null checkbox value is treated as unchecked, so the id is removed. Adding an id twice or
    /// removing one that is absent leaves the set unchanged.
    /// </summary>
    private static void ToggleSel(HashSet<Guid> set, Guid id, ChangeEventArgs e)
    { if ((bool)(e.Value ?? false)) set.Add(id); else set.Remove(id); }

    /// <summary>
    /// This deletes each live selected id in turn. The log records the selection size, and it must
    /// come before RefreshLists clears _selected, or the logged count would be zero.
    /// </summary>
    private void BulkDelete()
    {
        foreach (var id in _selected) Store.DeleteAnalysis(id);
        ActLog.Log("analysis-delete", $"sdd:{_selected.Count}");
        _bulkDeleteAsk = false; RefreshLists();
    }
    /// <summary>
    /// This restores every ticked bin id, with no confirmation. The count is logged before
    /// RefreshLists clears the bin selection.
    /// </summary>
    private void BulkRestore()
    {
        foreach (var id in _selectedBin) Store.RestoreAnalysis(id);
        ActLog.Log("analysis-restore", $"sdd:{_selectedBin.Count}");
        RefreshLists();
    }
    /// <summary>
    /// The work is sequential: each id is purged from the store, and its media is deleted and
    /// awaited before the next id starts. If a media deletion throws, the loop stops and the flag
    /// and lists are left as they were.
    /// </summary>
    private async Task BulkPurge()
    {
        var ids = _selectedBin.ToList();
        foreach (var id in ids)
        {
            Store.PurgeAnalysis(id);
            await Media.DeleteForAnalysisAsync(id);
        }
        // The count comes from the snapshot taken before the loop, so it is the number of ids
        // that were purged.
        ActLog.Log("analysis-purge", $"sdd:{ids.Count}");
        _bulkPurgeAsk = false; RefreshLists();
    }

    /// <summary>
    /// This only opens the notice and writes an activity entry. No analysis data is sent anywhere.
    /// </summary>
    private void AiReport()
    {
        _aiAsk = true;
        ActLog.Log("ai-report", "sdd");
    }

    /// <summary>
    /// Language changes can arrive outside the renderer's dispatcher, so the re-render is
    /// marshalled through InvokeAsync.
    /// </summary>
    private void OnLocChanged() => InvokeAsync(StateHasChanged);
    /// <summary>
    /// This unhooks both handlers subscribed in OnInitialized.
    /// </summary>
    public void Dispose() { Loc.Changed -= OnLocChanged; Events.DocumentsChanged -= OnDocumentsChanged; }
    /// <summary>
    /// The changed ids are ignored. Any document change reloads both lists in full on the
    /// dispatcher, which also clears the user's current ticks.
    /// </summary>
    private void OnDocumentsChanged(IReadOnlyList<Guid> ids)
        => InvokeAsync(() => { RefreshLists(); StateHasChanged(); });

    /// <summary>
    /// This creates an analysis with the trimmed name, reloads the live list and clears the input,
    /// then navigates to the new analysis's page. It returns early on a blank name or when the demo
    /// cap is reached.
    /// </summary>
    private async Task CreateAnalysis()
    {
        if (string.IsNullOrWhiteSpace(_newName)) return;
        // The cap is checked against the full live count. For example, if the cap is 5 and 5
        // analyses exist, the call reports full, the error is set, and the cap hit is logged
        // instead of creating a sixth analysis.
        if (Limits.AnalysesFull(_analyses.Count))
        {
            _error = Loc["demo.capAnalyses"];
            ActLog.Log("cap", "analyses:sdd");
            return;
        }
        
        _error = "";
        // The name is trimmed before it is stored, so a name typed as "  Test  " is saved as
        // "Test".
        var analysis = Store.CreateAnalysis(_newName.Trim());
        ActLog.Log("analysis-create", "sdd");
        _analyses = Store.GetAnalyses().ToList();
        _newName = "";
        // Awaiting lets the event handler's intermediate render run, showing the cleared input and
        // error, before navigation leaves the page.
        await Task.Delay(50);
        Nav.NavigateTo($"/sdd/{analysis.Id}");
    }

    /// <summary>
    /// The handler ignores every key except Enter. CreateAnalysis does its own blank-name and cap
    /// checks.
    /// </summary>
    private async Task OnKeyDown(KeyboardEventArgs e)
    { if (e.Key == "Enter") await CreateAnalysis(); }

    /// <summary>
    /// This deletes the analysis held in _deleteId. The deleted analysis then shows up in the bin
    /// after the reload.
    /// </summary>
    private void ConfirmDelete()
    {
        // If no id is pending, nothing happens. This guards against a second click after the
        // dialog has already closed.
        if (_deleteId is not { } id) return;
        Store.DeleteAnalysis(id);
        ActLog.Log("analysis-delete", "sdd");
        _deleteId = null;
        RefreshLists();
    }

    /// <summary>
    /// This restores one binned analysis right away. Its current bin ticks are cleared by the
    /// reload.
    /// </summary>
    private void Restore(Guid id)
    {
        Store.RestoreAnalysis(id);
        ActLog.Log("analysis-restore", "sdd");
        RefreshLists();
    }
    /// <summary>
    /// The store purge runs first, and only then is the analysis's media deleted. The dialog id is
    /// cleared and the lists reloaded only after both succeed.
    /// </summary>
    private async Task ConfirmPurge()
    {
        if (_purgeId is not { } id) return;
        Store.PurgeAnalysis(id);
        await Media.DeleteForAnalysisAsync(id);
        ActLog.Log("analysis-purge", "sdd");
        _purgeId = null;
        RefreshLists();
    }
    /// <summary>
    /// _dupId is cleared before the other checks, so the dialog closes even when the source has
    /// vanished or the cap blocks the copy. A cap hit is reported through _error under the create
    /// row.
    /// </summary>
    private void Duplicate(bool withData)
    {
        if (_dupId is not { } id) return;
        // The source is resolved again from the live list, because a reload may have removed the
        // analysis since the dialog opened.
        var src = _analyses.FirstOrDefault(a => a.Id == id);
        _dupId = null;
        if (src == null) return;
        if (Limits.AnalysesFull(_analyses.Count))
        {
            _error = Loc["demo.capAnalyses"];
            ActLog.Log("cap", "analyses:sdd");
            return;
        }
        // The copy's name is built from the localized copy prefix applied to the source name.
        // withData decides whether the source's data is carried over.
        Store.DuplicateAnalysis(id, withData, Loc.F("list.copyPrefix", src.Name));
        ActLog.Log("analysis-duplicate", withData ? "sdd:+data" : "sdd:-data");
        RefreshLists();
    }

    /// <summary>
    /// This reads the chosen XML file and imports it as a new analysis, then navigates to it. Any
    /// failure while reading or importing is shown as the import error.
    /// </summary>
    private async Task OnImportFile(InputFileChangeEventArgs e)
    {
        // StateHasChanged is called explicitly so the cap message shows before the handler
        // returns.
        if (Limits.AnalysesFull(_analyses.Count))
        {
            _importError = Loc["demo.capAnalyses"];
            ActLog.Log("cap", "analyses:sdd");
            StateHasChanged();
            return;
        }
        _importError = "";
        // The busy scope is disposed when the method exits, whether the import succeeds or throws.
        using var busy = Busy.Begin();
        // This renders the busy state and the cleared error before the long read and import begin.
        StateHasChanged();
        try
        {
            // The read limit is 20,971,520 bytes, which is 20 × 1024 × 1024, or 20 MiB.
            // OpenReadStream throws for a larger file, and the catch below turns that into the
            // import error.
            using var reader = new StreamReader(e.File.OpenReadStream(20_971_520));
            var xml = await reader.ReadToEndAsync();
            // The importer receives both stores, so it can create the analysis and any categories
            // it needs. It returns the id used for navigation.
            var r = Services.SddXmlImporter.Import(xml, Store, CategoryStore);
            Nav.NavigateTo($"/sdd/{r.AnalysisId}");
        }
        catch (Exception ex)
        {
            // The exception message is shown to the user through the localized import-error text,
            // and the page stays where it is.
            _importError = Loc.F("list.importErr", ex.Message);
            StateHasChanged();
        }
    }
}
