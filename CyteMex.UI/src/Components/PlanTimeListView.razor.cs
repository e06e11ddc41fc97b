/*
 * Renders the PlanTime document list page from a hand-built render tree. The page has a row for
 * creating a document, a folder-filtered list of active documents, a collapsible bin of deleted
 * ones, and confirmation dialogs. Every store change (create, delete, restore, purge, duplicate)
 * is followed by Refresh, which rereads both lists from IPlanTimeStore and clears both selections,
 * so the component keeps no document edits of its own. Dialogs are driven by nullable id fields
 * and two bool flags: list buttons only set them, and the matching confirm handler does the work
 * and resets them. Purges also remove media through MediaService, and each action is logged.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Soltelix.Core.Auth;
using Soltelix.Core.MasterData;
using Soltelix.Core.PlanTime;
using CyteMex.UI.Services;
using CyteMex.UI.Services.Demo;

namespace CyteMex.UI.Components;


/// <summary>
/// Routable page at /plantime; it has no markup file, so all output comes from BuildRenderTree
/// below, and IDisposable exists only to drop the localisation subscription.
/// </summary>
[Route("/plantime")]
public class PlanTimeListView : ComponentBase, IDisposable
{
    [Inject] private IPlanTimeStore Store { get; set; } = default!;
    [Inject] private MediaService Media { get; set; } = default!;
    [Inject] private LocService Loc { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private IDemoActivityLogger ActLog { get; set; } = default!;
    [Inject] private DemoLimits Limits { get; set; } = default!;
    [Inject] private IMasterDataStore Master { get; set; } = default!;
    /// <summary>
    /// Stays null when loading master data throws in OnInitialized; TaskName then yields no task
    /// name for any document.
    /// </summary>
    private MasterData? _master;
    [Inject] private AuthState State { get; set; } = default!;

    /// <summary>
    /// Both lists are replaced wholesale by Refresh rather than edited in place, so they always
    /// mirror the store's last answer.
    /// </summary>
    private List<PlanTimeDocument> _docs = [];
    private List<PlanTimeDocument> _deleted = [];
    private bool _binOpen;
    private string _newName = "";
    private string _error = "";
    /// <summary>
    /// Each non-null id opens its own dialog and names the document it acts on; a dialog renders
    /// only while that id is still found in the matching list.
    /// </summary>
    private Guid? _deleteId, _purgeId, _dupId;
    /// <summary>
    /// Selected ids for the active list and for the bin; Refresh empties both, so selection never
    /// survives a store change.
    /// </summary>
    private readonly HashSet<Guid> _selected = [];
    private readonly HashSet<Guid> _selectedBin = [];
    /// <summary>
    /// Bulk confirmations need no id because they act on the current selection set at confirm time.
    /// </summary>
    private bool _bulkDeleteAsk;
    private bool _bulkPurgeAsk;

    /// <summary>
    /// The default predicate accepts every id, so all documents show until FolderFilter reports a
    /// folder choice.
    /// </summary>
    private Func<Guid, bool> _folderMatch = _ => true;
    /// <summary>
    /// The predicate is applied on every render rather than cached, so swapping it and re-rendering
    /// is enough to refilter the list.
    /// </summary>
    private void OnFolderFilter(Func<Guid, bool> f) { _folderMatch = f; StateHasChanged(); }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // When the module is off for the current user only the notice renders and the method
        // returns early, so none of the list, dialogs or bin appear.
        if (!ModuleAccess.IsEnabled(State.CurrentUser, TenantModules.PlanTime))
        {
            builder.OpenComponent<ModuleOffNotice>(0);
            builder.AddComponentParameter(1, "Module", Loc["nav.methodPlanTime"]);
            builder.CloseComponent();
            return;
        }

        // The root div stays open until the very end of the method, so every modal below is
        // rendered inside it.
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "mma-container mma-list-page");

        // Заголовок страницы
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "mma-list-header");
        builder.OpenElement(6, "h1");
        builder.AddAttribute(7, "class", "mma-list-title");
        builder.AddContent(8, Loc["plantime.title"]);
        builder.CloseElement();
        builder.OpenElement(10, "p");
        builder.AddAttribute(11, "class", "mma-list-subtitle");
        builder.AddContent(12, Loc["plantime.subtitle"]);
        builder.CloseElement();
        builder.CloseElement();

        // Новый документ
        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "mma-card");
        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "mma-eyebrow");
        builder.AddContent(18, Loc["plantime.new"]);
        builder.CloseElement();
        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "mma-input-row");
        // The key handler sits on the row rather than the input, so Enter pressed in the text box
        // bubbles up here and runs Create.
        builder.AddAttribute(22, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyDown));
        builder.OpenElement(23, "input");
        builder.AddAttribute(24, "type", "text");
        builder.AddAttribute(25, "class", "mma-input mma-input-flex");
        builder.AddAttribute(26, "placeholder", Loc["plantime.namePh"]);
        // Manual two-way binding: the value attribute, an oninput binder and
        // SetUpdatesAttributeName together let the renderer know the browser already changed
        // "value", and binding on input means _newName updates on every keystroke.
        builder.AddAttribute(27, "value", BindConverter.FormatValue(_newName));
        builder.AddAttribute(28, "oninput", EventCallback.Factory.CreateBinder(this, v => _newName = v!, _newName));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.OpenElement(30, "button");
        builder.AddAttribute(31, "class", "mma-btn mma-btn-primary");
        builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Create));
        // Because _newName updates per keystroke, the button is enabled as soon as a
        // non-whitespace character is typed; Create checks the same rule again for the Enter path.
        builder.AddAttribute(33, "disabled", string.IsNullOrWhiteSpace(_newName));
        builder.AddContent(34, Loc["plantime.newBtn"]);
        builder.CloseElement();
        builder.CloseElement();
        // _error is shown inside the create card; it is set by the cap check in both Create and
        // Duplicate and is cleared only by a successful Create.
        if (!string.IsNullOrEmpty(_error))
        {
            builder.OpenElement(35, "p");
            builder.AddAttribute(36, "class", "mma-error");
            builder.AddContent(37, _error);
            builder.CloseElement();
        }
        builder.CloseElement();

        // Список документов
        builder.OpenElement(39, "div");
        builder.AddAttribute(40, "class", "mma-card");
        builder.OpenElement(41, "div");
        builder.AddAttribute(42, "class", "mma-eyebrow");
        builder.AddContent(43, Loc["plantime.documents"]);
        builder.CloseElement();
        builder.OpenComponent<FolderFilter>(45);
        builder.AddComponentParameter(46, "FilterChanged", EventCallback.Factory.Create<Func<Guid, bool>>(this, OnFolderFilter));
        builder.CloseComponent();

        // Filtering runs against the folder predicate each render; if it hides every document, the
        // empty hint shows even though _docs is not empty.
        var visible = _docs.Where(d => _folderMatch(d.Id)).ToList();
        if (visible.Count == 0)
        {
            builder.OpenElement(47, "p");
            builder.AddAttribute(48, "class", "mma-empty-hint");
            builder.AddContent(49, Loc["plantime.none"]);
            builder.CloseElement();
        }
        else
        {
            // The bar shows whenever anything is selected, and because a filter change does not
            // clear _selected, ids hidden by the filter are still counted here and deleted by
            // BulkDelete.
            if (_selected.Count > 0)
            {
                builder.OpenElement(50, "div");
                builder.AddAttribute(51, "class", "mma-input-row");
                builder.AddAttribute(52, "style", "margin-bottom:0.5rem;align-items:center");
                builder.OpenElement(53, "span");
                builder.AddContent(54, Loc.F("list.selected", _selected.Count));
                builder.CloseElement();
                builder.OpenElement(56, "button");
                builder.AddAttribute(57, "class", "mma-btn");
                builder.AddAttribute(58, "style", "color:#c62828");
                builder.AddAttribute(59, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _bulkDeleteAsk = true));
                builder.AddContent(60, Loc["list.delSelected"]);
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(61, "ul");
            builder.AddAttribute(62, "class", "mma-study-list");
            foreach (var doc in visible)
            {
                // Closures below capture this local id, so each row's buttons act on their own
                // document and not on the loop variable.
                var id = doc.Id;
                // The same sequence numbers repeat for every row; with no keys set, the renderer
                // matches rows by position when diffing.
                builder.OpenElement(63, "li");
                builder.AddAttribute(64, "class", "mma-study-item");
                builder.OpenElement(65, "input");
                builder.AddAttribute(66, "type", "checkbox");
                builder.AddAttribute(67, "class", "mma-check");
                builder.AddAttribute(68, "aria-label", doc.Name);
                builder.AddAttribute(69, "checked", _selected.Contains(id));
                builder.AddAttribute(70, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => ToggleSel(_selected, id, e)));
                builder.CloseElement();
                builder.OpenElement(72, "div");
                builder.AddAttribute(73, "class", "mma-study-info");
                builder.OpenElement(74, "div");
                builder.AddAttribute(75, "class", "mma-study-name");
                builder.AddContent(76, doc.Name);
                builder.CloseElement();
                builder.OpenElement(78, "div");
                builder.AddAttribute(79, "class", "mma-study-meta");
                // The stored UTC time is shown in the server's local zone as day.month.year
                // hours:minutes.
                builder.AddContent(80, doc.CreatedUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm"));
                builder.AddMarkupContent(81, " &mdash; ");
                builder.AddContent(82, Meta(doc));
                // The task designation is appended only when TaskName resolves a name; otherwise
                // the meta line ends after the counts.
                var task = TaskName(doc);
                if (task != null)
                {
                    builder.AddContent(83, " — ");
                    builder.AddContent(84, task);
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(86, "button");
                builder.AddAttribute(87, "class", "mma-btn mma-btn-primary mma-open-btn");
                // Opening goes to the detail route for this document id; nothing on this page
                // loads the document itself.
                builder.AddAttribute(88, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo($"/plantime/{id}")));
                builder.AddContent(89, Loc["plantime.open"]);
                builder.CloseElement();
                builder.OpenElement(91, "button");
                builder.AddAttribute(92, "class", "mma-btn plantime-dup");
                builder.AddAttribute(93, "title", Loc["list.dup"]);
                // Setting _dupId only opens the duplicate dialog; copying happens in Duplicate.
                builder.AddAttribute(94, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _dupId = id));
                builder.AddContent(95, "⧉");
                builder.CloseElement();
                builder.OpenElement(97, "button");
                builder.AddAttribute(98, "class", "mma-btn plantime-del");
                builder.AddAttribute(99, "style", "color:#c62828");
                builder.AddAttribute(100, "title", Loc["plantime.list.delete"]);
                // Setting _deleteId only opens the confirmation; nothing is deleted until
                // ConfirmDelete.
                builder.AddAttribute(101, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _deleteId = id));
                builder.AddMarkupContent(102, "&#128465;");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();

        // Диалог дублирования
        if (_dupId is { } dupId && _docs.FirstOrDefault(d => d.Id == dupId) is { } dupDoc)
        {
            builder.OpenElement(103, "div");
            builder.AddAttribute(104, "class", "sdd-modal-backdrop");
            builder.OpenElement(105, "div");
            builder.AddAttribute(106, "class", "sdd-modal");
            builder.OpenElement(107, "div");
            builder.AddAttribute(108, "class", "sdd-modal-title");
            builder.AddContent(109, Loc["plantime.list.dupTitle"]);
            builder.CloseElement();
            builder.OpenElement(111, "p");
            builder.AddAttribute(112, "class", "sdd-modal-text");
            builder.AddContent(113, Loc.F("plantime.list.dupText", dupDoc.Name));
            builder.CloseElement();
            builder.OpenElement(115, "div");
            builder.AddAttribute(116, "class", "sdd-modal-actions");
            builder.OpenElement(117, "button");
            builder.AddAttribute(118, "class", "mma-btn");
            builder.AddAttribute(119, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _dupId = null));
            builder.AddContent(120, Loc["plantime.cancel"]);
            builder.CloseElement();
            builder.OpenElement(122, "button");
            builder.AddAttribute(123, "class", "mma-btn plantime-dup-without");
            // The two buttons differ only in the withData flag passed to Duplicate, which the
            // store receives unchanged.
            builder.AddAttribute(124, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Duplicate(false)));
            builder.AddContent(125, Loc["plantime.list.dupWithout"]);
            builder.CloseElement();
            builder.OpenElement(127, "button");
            builder.AddAttribute(128, "class", "mma-btn mma-btn-primary plantime-dup-with");
            builder.AddAttribute(129, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Duplicate(true)));
            builder.AddContent(130, Loc["plantime.list.dupWith"]);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // Диалог удаления в корзину
        if (_deleteId is { } delId && _docs.FirstOrDefault(d => d.Id == delId) is { } delDoc)
        {
            builder.OpenElement(131, "div");
            builder.AddAttribute(132, "class", "sdd-modal-backdrop");
            builder.OpenElement(133, "div");
            builder.AddAttribute(134, "class", "sdd-modal");
            builder.OpenElement(135, "div");
            builder.AddAttribute(136, "class", "sdd-modal-title");
            builder.AddContent(137, Loc["plantime.list.delTitle"]);
            builder.CloseElement();
            builder.OpenElement(139, "p");
            builder.AddAttribute(140, "class", "sdd-modal-text");
            builder.AddContent(141, Loc.F("plantime.delText", delDoc.Name));
            builder.CloseElement();
            builder.OpenElement(143, "div");
            builder.AddAttribute(144, "class", "sdd-modal-actions");
            builder.OpenElement(145, "button");
            builder.AddAttribute(146, "class", "mma-btn");
            builder.AddAttribute(147, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _deleteId = null));
            builder.AddContent(148, Loc["plantime.cancel"]);
            builder.CloseElement();
            builder.OpenElement(150, "button");
            builder.AddAttribute(151, "class", "mma-btn mma-btn-primary plantime-confirm-del");
            builder.AddAttribute(152, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmDelete));
            builder.AddContent(153, Loc["plantime.delete"]);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // Корзина
        if (_deleted.Count > 0)
        {
            builder.OpenElement(154, "div");
            builder.AddAttribute(155, "class", "mma-card");
            builder.OpenElement(156, "div");
            builder.AddAttribute(157, "class", "mma-eyebrow plantime-bin-toggle");
            builder.AddAttribute(158, "style", "display:flex;align-items:center;justify-content:space-between;cursor:pointer;margin-bottom:0");
            builder.AddAttribute(159, "role", "button");
            // aria-expanded mirrors _binOpen, and the click handler flips that flag and so also
            // switches the arrow glyph.
            builder.AddAttribute(160, "aria-expanded", _binOpen);
            builder.AddAttribute(161, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _binOpen = !_binOpen));
            builder.OpenElement(162, "span");
            builder.AddContent(163, Loc.F("list.bin", _deleted.Count));
            builder.CloseElement();
            builder.OpenElement(165, "span");
            builder.AddAttribute(166, "aria-hidden", "true");
            builder.AddContent(167, _binOpen ? "▾" : "▸");
            builder.CloseElement();
            builder.CloseElement();

            // Bin rows and the bin selection bar render only while the bin is expanded.
            if (_binOpen)
            {
                if (_selectedBin.Count > 0)
                {
                    builder.OpenElement(168, "div");
                    builder.AddAttribute(169, "class", "mma-input-row");
                    builder.AddAttribute(170, "style", "margin:0.6rem 0 0;align-items:center");
                    builder.OpenElement(171, "span");
                    builder.AddContent(172, Loc.F("list.selected", _selectedBin.Count));
                    builder.CloseElement();
                    builder.OpenElement(174, "button");
                    builder.AddAttribute(175, "class", "mma-btn");
                    // Bulk restore runs straight away, with no confirmation, unlike bulk purge,
                    // which first sets _bulkPurgeAsk.
                    builder.AddAttribute(176, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, BulkRestore));
                    builder.AddContent(177, Loc["list.restoreSelected"]);
                    builder.CloseElement();
                    builder.OpenElement(179, "button");
                    builder.AddAttribute(180, "class", "mma-btn");
                    builder.AddAttribute(181, "style", "color:#c62828");
                    builder.AddAttribute(182, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _bulkPurgeAsk = true));
                    builder.AddContent(183, Loc["list.purgeSelected"]);
                    builder.CloseElement();
                    builder.CloseElement();
                }

                builder.OpenElement(184, "ul");
                builder.AddAttribute(185, "class", "mma-study-list");
                builder.AddAttribute(186, "style", "margin-top:0.6rem");
                foreach (var doc in _deleted)
                {
                    // Captured per row for the restore, purge and checkbox closures, as in the
                    // active list.
                    var id = doc.Id;
                    builder.OpenElement(187, "li");
                    builder.AddAttribute(188, "class", "mma-study-item");
                    builder.OpenElement(189, "input");
                    builder.AddAttribute(190, "type", "checkbox");
                    builder.AddAttribute(191, "class", "mma-check");
                    builder.AddAttribute(192, "aria-label", doc.Name);
                    builder.AddAttribute(193, "checked", _selectedBin.Contains(id));
                    builder.AddAttribute(194, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => ToggleSel(_selectedBin, id, e)));
                    builder.CloseElement();
                    builder.OpenElement(196, "div");
                    builder.AddAttribute(197, "class", "mma-study-info");
                    builder.OpenElement(198, "div");
                    builder.AddAttribute(199, "class", "mma-study-name");
                    builder.AddContent(200, doc.Name);
                    builder.CloseElement();
                    builder.OpenElement(202, "div");
                    builder.AddAttribute(203, "class", "mma-study-meta");
                    builder.AddContent(204, doc.CreatedUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm"));
                    builder.AddContent(205, " — ");
                    builder.AddContent(206, Meta(doc));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.OpenElement(208, "button");
                    builder.AddAttribute(209, "class", "mma-btn plantime-restore");
                    // Restoring a single row is immediate; only purging asks for confirmation.
                    builder.AddAttribute(210, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Restore(id)));
                    builder.AddContent(211, Loc["list.restore"]);
                    builder.CloseElement();
                    builder.OpenElement(213, "button");
                    builder.AddAttribute(214, "class", "mma-btn plantime-purge");
                    builder.AddAttribute(215, "style", "color:#c62828");
                    builder.AddAttribute(216, "title", Loc["list.purge"]);
                    builder.AddAttribute(217, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _purgeId = id));
                    builder.AddMarkupContent(218, "&#128465;");
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // Подтверждение массового удаления
        if (_bulkDeleteAsk)
        {
            builder.OpenElement(219, "div");
            builder.AddAttribute(220, "class", "sdd-modal-backdrop");
            builder.OpenElement(221, "div");
            builder.AddAttribute(222, "class", "sdd-modal");
            builder.OpenElement(223, "div");
            builder.AddAttribute(224, "class", "sdd-modal-title");
            builder.AddContent(225, Loc["plantime.list.delTitle"]);
            builder.CloseElement();
            builder.OpenElement(227, "p");
            builder.AddAttribute(228, "class", "sdd-modal-text");
            builder.AddContent(229, Loc.F("plantime.list.delSelectedText", _selected.Count));
            builder.CloseElement();
            builder.OpenElement(231, "div");
            builder.AddAttribute(232, "class", "sdd-modal-actions");
            builder.OpenElement(233, "button");
            builder.AddAttribute(234, "class", "mma-btn");
            builder.AddAttribute(235, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _bulkDeleteAsk = false));
            builder.AddContent(236, Loc["plantime.cancel"]);
            builder.CloseElement();
            builder.OpenElement(238, "button");
            builder.AddAttribute(239, "class", "mma-btn mma-btn-primary");
            builder.AddAttribute(240, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, BulkDelete));
            builder.AddContent(241, Loc["plantime.delete"]);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // Подтверждение массового окончательного удаления
        if (_bulkPurgeAsk)
        {
            builder.OpenElement(242, "div");
            builder.AddAttribute(243, "class", "sdd-modal-backdrop");
            builder.OpenElement(244, "div");
            builder.AddAttribute(245, "class", "sdd-modal");
            builder.OpenElement(246, "div");
            builder.AddAttribute(247, "class", "sdd-modal-title");
            builder.AddContent(248, Loc["plantime.list.delTitle"]);
            builder.CloseElement();
            builder.OpenElement(250, "p");
            builder.AddAttribute(251, "class", "sdd-modal-text");
            builder.AddContent(252, Loc.F("plantime.list.purgeSelectedText", _selectedBin.Count));
            builder.CloseElement();
            builder.OpenElement(254, "div");
            builder.AddAttribute(255, "class", "sdd-modal-actions");
            builder.OpenElement(256, "button");
            builder.AddAttribute(257, "class", "mma-btn");
            builder.AddAttribute(258, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _bulkPurgeAsk = false));
            builder.AddContent(259, Loc["plantime.cancel"]);
            builder.CloseElement();
            builder.OpenElement(261, "button");
            builder.AddAttribute(262, "class", "mma-btn mma-btn-primary");
            builder.AddAttribute(263, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, BulkPurge));
            builder.AddContent(264, Loc["list.purge"]);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // Подтверждение окончательного удаления
        if (_purgeId is { } purgeId && _deleted.FirstOrDefault(d => d.Id == purgeId) is { } purgeDoc)
        {
            builder.OpenElement(265, "div");
            builder.AddAttribute(266, "class", "sdd-modal-backdrop");
            builder.OpenElement(267, "div");
            builder.AddAttribute(268, "class", "sdd-modal");
            builder.OpenElement(269, "div");
            builder.AddAttribute(270, "class", "sdd-modal-title");
            builder.AddContent(271, Loc["plantime.list.delTitle"]);
            builder.CloseElement();
            builder.OpenElement(273, "p");
            builder.AddAttribute(274, "class", "sdd-modal-text");
            builder.AddContent(275, Loc.F("plantime.list.purgeText", purgeDoc.Name));
            builder.CloseElement();
            builder.OpenElement(277, "div");
            builder.AddAttribute(278, "class", "sdd-modal-actions");
            builder.OpenElement(279, "button");
            builder.AddAttribute(280, "class", "mma-btn");
            builder.AddAttribute(281, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _purgeId = null));
            builder.AddContent(282, Loc["plantime.cancel"]);
            builder.CloseElement();
            builder.OpenElement(284, "button");
            builder.AddAttribute(285, "class", "mma-btn mma-btn-primary plantime-confirm-purge");
            builder.AddAttribute(286, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmPurge));
            builder.AddContent(287, Loc["list.purge"]);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Subscribes to language changes before the first render, so labels re-render when the
    /// language switches; Dispose removes the handler.
    /// </summary>
    protected override void OnInitialized()
    {
        Loc.Changed += OnLocChanged;
        // Any failure while loading master data is swallowed, and the page still loads with task
        // names left out.
        try { _master = Master.GetMasterData(); } catch { _master = null; }
        Refresh();
    }

    /// <summary>
    /// The single reload point: every mutating handler calls it last, and clearing both selections
    /// keeps ids of moved or purged documents out of later bulk actions.
    /// </summary>
    private void Refresh()
    {
        _docs = Store.GetDocuments().ToList();
        _deleted = Store.GetDeleted().ToList();
        _selected.Clear();
        _selectedBin.Clear();
    }

    /// <summary>
    /// Formats the meta line from three values: included points, parameter count, and the chosen
    /// form's label or the not-chosen label. For example, 5 points with 3 included, 2 parameters
    /// and no Choice give the arguments 3, 2 and the not-chosen text.
    /// </summary>
    private string Meta(PlanTimeDocument d) =>
        Loc.F("plantime.listMeta", d.Points.Count(p => p.Included), d.Parameters.Count,
            d.Choice != null ? Loc[$"plantime.form.{d.Choice.Form}"] : Loc["plantime.list.notChosen"]);

    // Обозначение ТНПА (из справочника задач) — приписка-зашифровка, из-за
    // которой имя нельзя скрыть; null, если результат ещё не из справочника.
    private string? TaskName(PlanTimeDocument d)
    {
        var id = d.Header.StandardTaskId;
        // This returns null when there is no task id, master data is missing, or the id is not in
        // StandardTask.
        return id is null ? null : _master?.Find(MasterRegistry.StandardTask, id.Value)?.Name;
    }

    /// <summary>
    /// Only a true boolean adds the id; any other change value, including false or null, removes
    /// it, and removing an id that is absent does nothing.
    /// </summary>
    private static void ToggleSel(HashSet<Guid> set, Guid id, ChangeEventArgs e)
    {
        if (e.Value is bool b && b) set.Add(id); else set.Remove(id);
    }

    /// <summary>
    /// InvokeAsync routes the re-render through the component's dispatcher, because the Changed
    /// event may be raised outside the render context.
    /// </summary>
    private void OnLocChanged() => InvokeAsync(StateHasChanged);

    public void Dispose() => Loc.Changed -= OnLocChanged;

    /// <summary>
    /// Both the button and Enter lead here, so the blank-name guard covers the Enter path, where
    /// the disabled button does not apply.
    /// </summary>
    private async Task Create()
    {
        if (string.IsNullOrWhiteSpace(_newName)) return;
        // The cap is checked against the active document count only, so documents in the bin do
        // not count towards it.
        if (Limits.AnalysesFull(_docs.Count))
        {
            _error = Loc["demo.capAnalyses"];
            ActLog.Log("cap", "analyses:plantime");
            return;
        }
        _error = "";
        // The name is trimmed before the store sees it, so "  Plan A " is stored as "Plan A".
        var d = Store.Create(_newName.Trim());
        ActLog.Log("analysis-create", "plantime");
        // Refresh runs and the input is cleared before the await; Blazor re-renders when the
        // handler yields, so the new row appears and the box empties before navigation.
        Refresh();
        _newName = "";
        // не открываем сразу: форма ниже пуста и требует заполнения —
        // кажется, что созданные данные стёрлись; пусть сначала видно в списке
        await Task.Delay(50);
        Nav.NavigateTo($"/plantime/{d.Id}");
    }

    /// <summary>
    /// Any key other than Enter is ignored; Enter goes through the same checks as the button.
    /// </summary>
    private async Task OnKeyDown(KeyboardEventArgs e) { if (e.Key == "Enter") await Create(); }

    /// <summary>
    /// Only the document named by _deleteId is deleted; clearing the id closes the dialog, and
    /// Refresh moves the document from the active list into the bin.
    /// </summary>
    private void ConfirmDelete()
    {
        if (_deleteId is not { } id) return;
        Store.Delete(id);
        ActLog.Log("analysis-delete", "plantime");
        _deleteId = null; Refresh();
    }

    /// <summary>
    /// Restore takes the id straight from the row, so no dialog state is involved.
    /// </summary>
    private void Restore(Guid id) { Store.Restore(id); ActLog.Log("analysis-restore", "plantime"); Refresh(); }

    /// <summary>
    /// The store entry is purged before its media; if the media call throws, the logging, the reset
    /// of _purgeId and the Refresh after it do not run.
    /// </summary>
    private async Task ConfirmPurge()
    {
        if (_purgeId is not { } id) return;
        Store.Purge(id);
        await Media.DeleteForAnalysisAsync(id);
        ActLog.Log("analysis-purge", "plantime");
        _purgeId = null; Refresh();
    }

    /// <summary>
    /// The count is logged before Refresh clears _selected; doing it afterwards would always log
    /// zero.
    /// </summary>
    private void BulkDelete()
    {
        foreach (var id in _selected) Store.Delete(id);
        ActLog.Log("analysis-delete", $"plantime:{_selected.Count}");
        _bulkDeleteAsk = false; Refresh();
    }

    /// <summary>
    /// As in BulkDelete, the count is logged before Refresh empties the selection.
    /// </summary>
    private void BulkRestore()
    {
        foreach (var id in _selectedBin) Store.Restore(id);
        ActLog.Log("analysis-restore", $"plantime:{_selectedBin.Count}");
        Refresh();
    }

    /// <summary>
    /// Purges the bin selection one document at a time, removing each document's media right after
    /// its store entry.
    /// </summary>
    private async Task BulkPurge()
    {
        // The selection is taken as a snapshot and cleared up front, so a repeated confirm finds
        // nothing left to purge.
        var ids = _selectedBin.ToList();
        _selectedBin.Clear(); _bulkPurgeAsk = false;
        // The awaits run in sequence, so a throw partway leaves the earlier ids purged and skips
        // the rest, the log and the Refresh.
        foreach (var id in ids)
        { Store.Purge(id); await Media.DeleteForAnalysisAsync(id); }
        // The count comes from the snapshot taken before the loop.
        ActLog.Log("analysis-purge", $"plantime:{ids.Count}");
        Refresh();
    }

    // --- Дублирование ---
    private void Duplicate(bool withData)
    {
        // _dupId is cleared before any other check, so the dialog closes on every path, including
        // a missing source or the cap being reached.
        if (_dupId is not { } id) return;
        var src = _docs.FirstOrDefault(d => d.Id == id);
        _dupId = null;
        if (src is null) return;
        // The same cap check as Create; the copy counts as a new active document.
        if (Limits.AnalysesFull(_docs.Count))
        {
            _error = Loc["demo.capAnalyses"];
            ActLog.Log("cap", "analyses:plantime");
            return;
        }
        // The copy's name comes from the localised prefix pattern applied to the source name, and
        // the store receives withData unchanged.
        Store.Duplicate(id, withData, Loc.F("list.copyPrefix", src.Name));
        ActLog.Log("analysis-duplicate", withData ? "plantime:+data" : "plantime:-data");
        Refresh();
    }
}
