/*
 * Renders the list page for MMA studies: a form that creates a named study, a folder-filtered list
 * of active studies with per-row open, AI, duplicate and delete actions, and a collapsible bin of
 * deleted studies that can be restored or purged. All data comes from IMmaStore; each mutating
 * action calls the store, writes an activity log entry and then calls RefreshLists, which reloads
 * both lists and clears both checkbox selections. Nullable id fields and bool flags hold dialog
 * state: a button sets one, BuildRenderTree then draws a confirmation dialog, and the confirm
 * handler reads and clears it. Store change events and locale changes, subscribed in OnInitialized
 * and removed in Dispose, trigger a reload or re-render on the renderer's context.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Soltelix.Core.Mma;
using CyteMex.UI.Services;
using CyteMex.UI.Services.Demo;

namespace CyteMex.UI.Components;

/// <summary>
/// Implements IDisposable so the two event subscriptions taken in OnInitialized are removed when
/// the component is disposed.
/// </summary>
public class MmaStudyList : ComponentBase, IDisposable
{
    /// <summary>
    /// Injected services are set by the framework before OnInitialized runs, so they are non-null
    /// there despite the default! initializers.
    /// </summary>
    [Inject]
    private MediaService Media { get; set; } = default!;
    [Inject]
    private IDemoActivityLogger ActLog { get; set; } = default!;
    [Inject]
    private DemoLimits Limits { get; set; } = default!;
    [Inject]
    private StoreEvents Events { get; set; } = default!;
    [Inject]
    private LocService Loc { get; set; } = default!;
    [Inject]
    private NavigationManager Nav { get; set; } = default!;
    [Inject]
    private IMmaStore Store { get; set; } = default!;

    /// <summary>
    /// Holds the active studies, while _deleted below holds the bin; both are replaced wholesale by
    /// RefreshLists and never edited in place.
    /// </summary>
    private List<MmaStudy> _studies = new();
    /// <summary>
    /// Bound to the name input on every keystroke; the create button stays disabled while this is
    /// blank or whitespace.
    /// </summary>
    private string _newName = "";
    /// <summary>
    /// Message shown under the new-analysis card; set when the demo cap blocks a create or a
    /// duplicate, and cleared by the next create that passes the cap.
    /// </summary>
    private string _error = "";
    /// <summary>
    /// Predicate supplied by FolderFilter that decides which study ids are visible; the default
    /// accepts every id, so all studies show until the filter reports one.
    /// </summary>
    private Func<Guid, bool> _folderMatch = _ => true;
    /// <summary>
    /// Checked ids in the active list and in the bin respectively; row checkboxes toggle them and
    /// every RefreshLists empties them.
    /// </summary>
    private readonly HashSet<Guid> _selected = new();
    private readonly HashSet<Guid> _selectedBin = new();
    /// <summary>
    /// These two flags show the bulk delete and bulk purge confirmation dialogs; the bulk actions
    /// reset them when they finish.
    /// </summary>
    private bool _bulkDeleteAsk;
    private bool _bulkPurgeAsk;

    private List<MmaStudy> _deleted = new();
    /// <summary>
    /// Whether the bin list is expanded; while false only the bin header is drawn.
    /// </summary>
    private bool _binOpen;
    /// <summary>
    /// Each nullable id marks the study whose single-item dialog (delete, purge or duplicate) is
    /// open; null means that dialog is closed.
    /// </summary>
    private Guid? _deleteId;
    private Guid? _purgeId;
    private Guid? _dupId;
    /// <summary>
    /// Shows the informational AI dialog, whose only button clears this flag.
    /// </summary>
    private bool _aiAsk;

    /// <summary>
    /// Subscriptions made here are removed in Dispose; the initial RefreshLists fills both lists
    /// before the first render.
    /// </summary>
    protected override void OnInitialized()
    {
        Loc.Changed += OnLocChanged;
        Events.DocumentsChanged += OnDocumentsChanged;
        RefreshLists();
    }

    /// <summary>
    /// Reloads both lists from the store as new List copies and drops both selections, so no
    /// selection outlives a reload; any checked boxes are lost whenever a store change arrives.
    /// </summary>
    private void RefreshLists()
    {
        _studies = Store.GetStudies().ToList();
        _deleted = Store.GetDeletedStudies().ToList();
        _selected.Clear();
        _selectedBin.Clear();
    }

    /// <summary>
    /// Callback from FolderFilter; stores the new predicate and re-renders so the visible list is
    /// recomputed. Selection is left untouched, so ids hidden by the new filter stay selected.
    /// </summary>
    private void OnFolderFilter(Func<Guid, bool> f)
    {
        _folderMatch = f;
        StateHasChanged();
    }

    /// <summary>
    /// A checkbox onchange delivers a bool in e.Value; true adds the id and anything else, false or
    /// null, removes it. Because it is a HashSet, repeated adds or removes change nothing.
    /// </summary>
    private static void ToggleSel(HashSet<Guid> set, Guid id, ChangeEventArgs e)
    {
        if (e.Value is true)
        {
            set.Add(id);
        }
        else
        {
            set.Remove(id);
        }
    }

    /// <summary>
    /// Runs from the bulk delete dialog's confirm button and deletes every id in _selected,
    /// including checked studies the current folder filter hides. The logged detail carries the
    /// selection size, e.g. three checked rows log mma:3.
    /// </summary>
    private void BulkDelete()
    {
        foreach (Guid id in _selected)
        {
            Store.DeleteStudy(id);
        }

        // Logged before RefreshLists, which empties _selected and would make the count zero.
        ActLog.Log("analysis-delete", $"mma:{_selected.Count}");
        _bulkDeleteAsk = false;
        RefreshLists();
    }

    /// <summary>
    /// Restores every checked bin id without a confirmation dialog; as in BulkDelete, the count is
    /// read before RefreshLists clears the set.
    /// </summary>
    private void BulkRestore()
    {
        foreach (Guid id in _selectedBin)
        {
            Store.RestoreStudy(id);
        }

        ActLog.Log("analysis-restore", $"mma:{_selectedBin.Count}");
        RefreshLists();
    }

    /// <summary>
    /// Purges each checked bin study from the store and then awaits deletion of its media, one id
    /// at a time, before closing the dialog and reloading.
    /// </summary>
    private async Task BulkPurge()
    {
        // Iterates a snapshot: while the loop is suspended at an await, a DocumentsChanged reload
        // can run and clear _selectedBin, which would disturb enumeration of the live set.
        var ids = _selectedBin.ToList();
        foreach (Guid id in ids)
        {
            Store.PurgeStudy(id);
            await Media.DeleteForAnalysisAsync(id);
        }

        // The count comes from the copy taken before the loop, so a reload cannot change it.
        ActLog.Log("analysis-purge", $"mma:{ids.Count}");
        _bulkPurgeAsk = false;
        RefreshLists();
    }

    /// <summary>
    /// Only opens the informational dialog and logs the request; no study id is passed, so every
    /// row's AI button behaves the same.
    /// </summary>
    private void AiReport()
    {
        _aiAsk = true;
        ActLog.Log("ai-report", "mma");
    }

    /// <summary>
    /// Builds the whole page on each render. The integer in each builder call is a sequence number
    /// the renderer uses to diff frames, so numbers must stay constant and ascending in source
    /// order, and new elements need fresh ones. Blocks appear in order: header, create card, active
    /// list card, AI dialog, duplicate dialog, delete dialog, bin card, bulk delete dialog, bulk
    /// purge dialog, purge dialog.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "mma-container mma-list-page");

        b.OpenElement(2, "div");
        b.AddAttribute(3, "class", "mma-list-header");
        b.AddAttribute(4, "data-tour", "mma-page");
        b.OpenElement(5, "h1");
        b.AddAttribute(6, "class", "mma-list-title");
        b.AddContent(7, Loc["mma.listTitle"]);
        b.CloseElement();
        b.AddMarkupContent(8, "\r\n        ");
        b.OpenElement(9, "p");
        b.AddAttribute(10, "class", "mma-list-subtitle");
        b.AddContent(11, Loc["mma.listSubtitle"]);
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(12, "\r\n\r\n    \r\n    ");
        b.OpenElement(13, "div");
        b.AddAttribute(14, "class", "mma-card");
        b.AddAttribute(15, "data-tour", "new-analysis");
        b.OpenElement(16, "div");
        b.AddAttribute(17, "class", "mma-eyebrow");
        b.AddContent(18, Loc["mma.newAnalysis"]);
        b.CloseElement();
        b.AddMarkupContent(19, "\r\n        ");
        b.OpenElement(20, "div");
        b.AddAttribute(21, "class", "mma-input-row");
        // Enter pressed anywhere in this row, including inside the text box, reaches OnKeyDown and
        // so CreateStudy.
        b.AddAttribute<KeyboardEventArgs>(22, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>((object)this, new Func<KeyboardEventArgs, Task>(OnKeyDown)));
        b.OpenElement(23, "input");
        b.AddAttribute(24, "type", "text");
        b.AddAttribute(25, "class", "mma-input mma-input-flex");
        b.AddAttribute(26, "placeholder", Loc["mma.namePh"]);
        b.AddAttribute(27, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_newName));
        // Two-way binding on oninput: the value is formatted from _newName and each keystroke
        // writes back, so the button's disabled state follows the typing.
        b.AddAttribute<ChangeEventArgs>(28, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder<string?>((object)this, __value => _newName = __value!, _newName));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.AddMarkupContent(29, "\r\n            ");
        b.OpenElement(30, "button");
        b.AddAttribute(31, "class", "mma-btn mma-btn-primary");
        b.AddAttribute<MouseEventArgs>(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>((object)this, new Func<Task>(CreateStudy)));
        // This only disables the button; CreateStudy repeats the whitespace check because the
        // Enter key path does not go through the button.
        b.AddAttribute(33, "disabled", string.IsNullOrWhiteSpace(_newName));
        b.AddContent(34, Loc["mma.newAnalysisBtn"]);
        b.CloseElement();
        b.CloseElement();
        // The error paragraph renders only while _error is non-empty.
        if (!string.IsNullOrEmpty(_error))
        {
            b.OpenElement(35, "p");
            b.AddAttribute(36, "class", "mma-error");
            b.AddContent(37, _error);
            b.CloseElement();
        }
        b.CloseElement();
        b.AddMarkupContent(38, "\r\n\r\n    \r\n    ");
        b.OpenElement(39, "div");
        b.AddAttribute(40, "class", "mma-card");
        b.AddAttribute(41, "data-tour", "analyses");
        b.OpenElement(42, "div");
        b.AddAttribute(43, "class", "mma-eyebrow");
        b.AddContent(44, Loc["mma.analyses"]);
        b.CloseElement();
        b.AddMarkupContent(45, "\r\n        ");
        b.OpenComponent(46, typeof(FolderFilter));
        // The child reports its predicate through this callback, which lands in OnFolderFilter.
        b.AddComponentParameter(47, "FilterChanged", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback<Func<Guid, bool>>>(EventCallback.Factory.Create<Func<Guid, bool>>((object)this, OnFolderFilter)));
        b.CloseComponent();
        // Visible studies are recomputed on every render from the current predicate; the empty
        // hint shows both when no studies exist and when the filter hides them all.
        var vis = _studies.Where(s => _folderMatch(s.Id)).ToList();
        if (vis.Count == 0)
        {
            b.OpenElement(48, "p");
            b.AddAttribute(49, "class", "mma-empty-hint");
            b.AddContent(50, Loc["mma.listEmpty"]);
            b.CloseElement();
        }
        else
        {
            // The bulk bar counts all of _selected, including checked studies the filter currently
            // hides.
            if (_selected.Count > 0)
            {
                b.OpenElement(51, "div");
                b.AddAttribute(52, "class", "mma-input-row");
                b.AddAttribute(53, "style", "margin-bottom:0.5rem;align-items:center");
                b.OpenElement(54, "span");
                b.AddContent(55, Loc.F("list.selected", _selected.Count));
                b.CloseElement();
                b.AddMarkupContent(56, "\r\n                    ");
                b.OpenElement(57, "button");
                b.AddAttribute(58, "class", "mma-btn");
                b.AddAttribute(59, "style", "color:#c62828");
                b.AddAttribute<MouseEventArgs>(60, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _bulkDeleteAsk = true));
                b.AddContent(61, Loc["list.delSelected"]);
                b.CloseElement();
                b.CloseElement();
            }
            b.OpenElement(62, "ul");
            b.AddAttribute(63, "class", "mma-study-list");
            foreach (var study in vis)
            {
                // Copied to a local so each row's handlers capture this study's id.
                var sid = study.Id;
                b.OpenElement(64, "li");
                b.AddAttribute(65, "class", "mma-study-item");
                b.OpenElement(66, "input");
                b.AddAttribute(67, "type", "checkbox");
                b.AddAttribute(68, "class", "mma-check");
                b.AddAttribute(69, "aria-label", study.Name);
                b.AddAttribute(70, "checked", _selected.Contains(sid));
                // Checked state is re-read from _selected on each render, so after a RefreshLists
                // every row shows unchecked.
                b.AddAttribute(71, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => ToggleSel(_selected, sid, e)));
                b.CloseElement();
                b.AddMarkupContent(72, "\r\n                        ");
                b.OpenElement(73, "div");
                b.AddAttribute(74, "class", "mma-study-info");
                b.OpenElement(75, "div");
                b.AddAttribute(76, "class", "mma-study-name");
                b.AddContent(77, study.Name);
                b.CloseElement();
                b.AddMarkupContent(78, "\r\n                            ");
                b.OpenElement(79, "div");
                b.AddAttribute(80, "class", "mma-study-meta");
                // Creation time converted to local time and shown as day.month.year hours:minutes
                // on a 24-hour clock.
                b.AddContent(81, study.CreatedUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm"));
                b.CloseElement();
                b.CloseElement();
                b.AddMarkupContent(82, "\r\n                        ");
                b.OpenElement(83, "span");
                b.AddAttribute(84, "class", "mma-badge");
                // Badge shows how many observations the study holds.
                b.AddContent(85, study.Observations.Count);
                b.CloseElement();
                b.AddMarkupContent(86, "\r\n                        ");
                b.OpenElement(87, "button");
                b.AddAttribute(88, "class", "mma-btn mma-btn-primary mma-open-btn");
                // Opens the study page addressed by its id.
                b.AddAttribute<MouseEventArgs>(89, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo($"/study/{sid}")));
                b.AddContent(90, Loc["mma.open"]);
                b.CloseElement();
                b.AddMarkupContent(91, "\r\n                        ");
                b.OpenElement(92, "button");
                b.AddAttribute(93, "class", "mma-btn");
                b.AddAttribute(94, "title", Loc["list.aiReport"]);
                b.AddAttribute<MouseEventArgs>(95, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AiReport));
                b.AddContent(96, "✨ AI");
                b.CloseElement();
                b.AddMarkupContent(97, "\r\n                        ");
                b.OpenElement(98, "button");
                b.AddAttribute(99, "class", "mma-btn");
                b.AddAttribute(100, "title", Loc["list.dup"]);
                // Only records the id; the duplicate dialog below offers the with-data and
                // without-data choices.
                b.AddAttribute<MouseEventArgs>(101, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _dupId = sid));
                b.AddContent(102, "⧉");
                b.CloseElement();
                b.AddMarkupContent(103, "\r\n                        ");
                b.OpenElement(104, "button");
                b.AddAttribute(105, "class", "mma-btn");
                b.AddAttribute(106, "style", "color:#c62828");
                b.AddAttribute(107, "title", Loc["list.delete"]);
                // Only records the id; the delete dialog below asks for confirmation before
                // ConfirmDelete runs.
                b.AddAttribute<MouseEventArgs>(108, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _deleteId = sid));
                b.AddMarkupContent(109, "&#128465;");
                b.CloseElement();
                b.CloseElement();
            }
            b.CloseElement();
        }
        b.CloseElement();
        // Informational dialog opened by AiReport; its button only closes it.
        if (_aiAsk)
        {
            b.OpenElement(110, "div");
            b.AddAttribute(111, "class", "sdd-modal-backdrop");
            b.OpenElement(112, "div");
            b.AddAttribute(113, "class", "sdd-modal");
            b.OpenElement(114, "div");
            b.AddAttribute(115, "class", "sdd-modal-title");
            b.AddContent(116, "✨ ");
            b.AddContent(117, Loc["list.aiReport"]);
            b.CloseElement();
            b.AddMarkupContent(118, "\r\n                ");
            b.OpenElement(119, "p");
            b.AddAttribute(120, "class", "sdd-modal-text");
            b.AddContent(121, Loc["demo.aiNotAvailable"]);
            b.CloseElement();
            b.AddMarkupContent(122, "\r\n                ");
            b.OpenElement(123, "div");
            b.AddAttribute(124, "class", "sdd-modal-actions");
            b.OpenElement(125, "button");
            b.AddAttribute(126, "class", "mma-btn mma-btn-primary");
            b.AddAttribute<MouseEventArgs>(127, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _aiAsk = false));
            b.AddContent(128, Loc["list.ok"]);
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
        }

        // Duplica analisi con opzione dati.
        if (_dupId is Guid dupId && _studies.FirstOrDefault(s => s.Id == dupId) is { } dups)
        {
            // Drawn only while _dupId names a study still present in _studies; if a reload removes
            // that study, the dialog is no longer drawn.
            b.OpenElement(129, "div");
            b.AddAttribute(130, "class", "sdd-modal-backdrop");
            b.OpenElement(131, "div");
            b.AddAttribute(132, "class", "sdd-modal");
            b.OpenElement(133, "div");
            b.AddAttribute(134, "class", "sdd-modal-title");
            b.AddContent(135, Loc["list.dupTitle"]);
            b.CloseElement();
            b.AddMarkupContent(136, "\r\n                ");
            b.OpenElement(137, "p");
            b.AddAttribute(138, "class", "sdd-modal-text");
            // Loc.F fills the localized text with the source study's name.
            b.AddContent(139, Loc.F("list.dupText", dups.Name));
            b.CloseElement();
            b.AddMarkupContent(140, "\r\n                ");
            b.OpenElement(141, "div");
            b.AddAttribute(142, "class", "sdd-modal-actions");
            b.OpenElement(143, "button");
            b.AddAttribute(144, "class", "mma-btn");
            b.AddAttribute<MouseEventArgs>(145, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _dupId = null));
            b.AddContent(146, Loc["mma.cancel"]);
            b.CloseElement();
            b.AddMarkupContent(147, "\r\n                    ");
            b.OpenElement(148, "button");
            b.AddAttribute(149, "class", "mma-btn");
            // Both choices call Duplicate, which passes the flag on to Store.DuplicateStudy as
            // withData.
            b.AddAttribute<MouseEventArgs>(150, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Duplicate(false)));
            b.AddContent(151, Loc["list.dupWithout"]);
            b.CloseElement();
            b.AddMarkupContent(152, "\r\n                    ");
            b.OpenElement(153, "button");
            b.AddAttribute(154, "class", "mma-btn mma-btn-primary");
            b.AddAttribute<MouseEventArgs>(155, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Duplicate(true)));
            b.AddContent(156, Loc["list.dupWith"]);
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
        }

        // Same lookup rule as the duplicate dialog: the id must match a loaded active study, whose
        // name and observation count fill the message.
        if (_deleteId is Guid delId && _studies.FirstOrDefault(s => s.Id == delId) is { } del)
        {
            b.OpenElement(157, "div");
            b.AddAttribute(158, "class", "sdd-modal-backdrop");
            b.OpenElement(159, "div");
            b.AddAttribute(160, "class", "sdd-modal");
            b.OpenElement(161, "div");
            b.AddAttribute(162, "class", "sdd-modal-title");
            b.AddContent(163, Loc["list.delTitle"]);
            b.CloseElement();
            b.AddMarkupContent(164, "\r\n                ");
            b.OpenElement(165, "p");
            b.AddAttribute(166, "class", "sdd-modal-text");
            b.AddContent(167, Loc.F("mma.delText", del.Name, del.Observations.Count));
            b.CloseElement();
            b.AddMarkupContent(168, "\r\n                ");
            b.OpenElement(169, "div");
            b.AddAttribute(170, "class", "sdd-modal-actions");
            b.OpenElement(171, "button");
            b.AddAttribute(172, "class", "mma-btn");
            b.AddAttribute<MouseEventArgs>(173, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _deleteId = null));
            b.AddContent(174, Loc["mma.cancel"]);
            b.CloseElement();
            b.AddMarkupContent(175, "\r\n                    ");
            b.OpenElement(176, "button");
            b.AddAttribute(177, "class", "mma-btn mma-btn-primary");
            b.AddAttribute<MouseEventArgs>(178, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmDelete));
            b.AddContent(179, Loc["mma.delete"]);
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
        }

        // Contenitore.
        if (_deleted.Count > 0)
        {
            // The bin card is omitted when no study is deleted; _binOpen keeps its value, so the
            // bin reappears expanded if it was left open.
            b.OpenElement(180, "div");
            b.AddAttribute(181, "class", "mma-card");
            b.OpenElement(182, "div");
            b.AddAttribute(183, "class", "mma-eyebrow");
            b.AddAttribute(184, "style", "display:flex;align-items:center;justify-content:space-between;cursor:pointer;margin-bottom:0");
            b.AddAttribute(185, "role", "button");
            b.AddAttribute(186, "aria-expanded", _binOpen);
            // Clicking the header toggles _binOpen; aria-expanded mirrors it for assistive
            // technology.
            b.AddAttribute<MouseEventArgs>(187, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _binOpen = !_binOpen));
            b.OpenElement(188, "span");
            // Header label includes the number of deleted studies.
            b.AddContent(189, Loc.F("list.bin", _deleted.Count));
            b.CloseElement();
            b.AddMarkupContent(190, "\r\n                ");
            b.OpenElement(191, "span");
            b.AddAttribute(192, "aria-hidden", "true");
            b.AddContent(193, _binOpen ? "▾" : "▸");
            b.CloseElement();
            b.CloseElement();

            // Rows and the bulk bar render only while expanded; collapsing does not clear
            // _selectedBin.
            if (_binOpen)
            {
                if (_selectedBin.Count > 0)
                {
                    b.OpenElement(194, "div");
                    b.AddAttribute(195, "class", "mma-input-row");
                    b.AddAttribute(196, "style", "margin:0.6rem 0 0;align-items:center");
                    b.OpenElement(197, "span");
                    b.AddContent(198, Loc.F("list.selected", _selectedBin.Count));
                    b.CloseElement();
                    b.AddMarkupContent(199, "\r\n                    ");
                    b.OpenElement(200, "button");
                    b.AddAttribute(201, "class", "mma-btn");
                    // Restore runs at once, while purge goes through the _bulkPurgeAsk
                    // confirmation.
                    b.AddAttribute<MouseEventArgs>(202, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, BulkRestore));
                    b.AddContent(203, Loc["list.restoreSelected"]);
                    b.CloseElement();
                    b.AddMarkupContent(204, "\r\n                    ");
                    b.OpenElement(205, "button");
                    b.AddAttribute(206, "class", "mma-btn");
                    b.AddAttribute(207, "style", "color:#c62828");
                    b.AddAttribute<MouseEventArgs>(208, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _bulkPurgeAsk = true));
                    b.AddContent(209, Loc["list.purgeSelected"]);
                    b.CloseElement();
                    b.CloseElement();
                }
                b.OpenElement(210, "ul");
                b.AddAttribute(211, "class", "mma-study-list");
                b.AddAttribute(212, "style", "margin-top:0.6rem");
                foreach (var d in _deleted)
                {
                    var sid = d.Id;
                    b.OpenElement(213, "li");
                    b.AddAttribute(214, "class", "mma-study-item");
                    b.OpenElement(215, "input");
                    b.AddAttribute(216, "type", "checkbox");
                    b.AddAttribute(217, "class", "mma-check");
                    b.AddAttribute(218, "aria-label", d.Name);
                    b.AddAttribute(219, "checked", _selectedBin.Contains(sid));
                    b.AddAttribute(220, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => ToggleSel(_selectedBin, sid, e)));
                    b.CloseElement();
                    b.AddMarkupContent(221, "\r\n                        ");
                    b.OpenElement(222, "div");
                    b.AddAttribute(223, "class", "mma-study-info");
                    b.OpenElement(224, "div");
                    b.AddAttribute(225, "class", "mma-study-name");
                    b.AddContent(226, d.Name);
                    b.CloseElement();
                    b.AddMarkupContent(227, "\r\n                            ");
                    b.OpenElement(228, "div");
                    b.AddAttribute(229, "class", "mma-study-meta");
                    b.AddContent(230, d.CreatedUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm"));
                    b.CloseElement();
                    b.CloseElement();
                    b.AddMarkupContent(231, "\r\n                        ");
                    b.OpenElement(232, "span");
                    b.AddAttribute(233, "class", "mma-badge");
                    b.AddContent(234, d.Observations.Count);
                    b.CloseElement();
                    b.AddMarkupContent(235, "\r\n                        ");
                    b.OpenElement(236, "button");
                    b.AddAttribute(237, "class", "mma-btn");
                    // Restoring a single study needs no confirmation.
                    b.AddAttribute<MouseEventArgs>(238, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Restore(sid)));
                    b.AddContent(239, Loc["list.restore"]);
                    b.CloseElement();
                    b.AddMarkupContent(240, "\r\n                        ");
                    b.OpenElement(241, "button");
                    b.AddAttribute(242, "class", "mma-btn");
                    b.AddAttribute(243, "style", "color:#c62828");
                    b.AddAttribute(244, "title", Loc["list.purge"]);
                    // Records the id for the purge dialog, which looks it up in _deleted rather
                    // than _studies.
                    b.AddAttribute<MouseEventArgs>(245, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _purgeId = sid));
                    b.AddMarkupContent(246, "&#128465;");
                    b.CloseElement();
                    b.CloseElement();
                }
                b.CloseElement();
            }
            b.CloseElement();
        }

        // Bulk delete confirmation; the text shows the selection size and the confirm button runs
        // BulkDelete.
        if (_bulkDeleteAsk)
        {
            b.OpenElement(247, "div");
            b.AddAttribute(248, "class", "sdd-modal-backdrop");
            b.OpenElement(249, "div");
            b.AddAttribute(250, "class", "sdd-modal");
            b.OpenElement(251, "div");
            b.AddAttribute(252, "class", "sdd-modal-title");
            b.AddContent(253, Loc["list.delTitle"]);
            b.CloseElement();
            b.AddMarkupContent(254, "\r\n                ");
            b.OpenElement(255, "p");
            b.AddAttribute(256, "class", "sdd-modal-text");
            b.AddContent(257, Loc.F("list.delSelectedText", _selected.Count));
            b.CloseElement();
            b.AddMarkupContent(258, "\r\n                ");
            b.OpenElement(259, "div");
            b.AddAttribute(260, "class", "sdd-modal-actions");
            b.OpenElement(261, "button");
            b.AddAttribute(262, "class", "mma-btn");
            b.AddAttribute<MouseEventArgs>(263, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _bulkDeleteAsk = false));
            b.AddContent(264, Loc["mma.cancel"]);
            b.CloseElement();
            b.AddMarkupContent(265, "\r\n                    ");
            b.OpenElement(266, "button");
            b.AddAttribute(267, "class", "mma-btn mma-btn-primary");
            b.AddAttribute<MouseEventArgs>(268, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, BulkDelete));
            b.AddContent(269, Loc["mma.delete"]);
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
        }

        // Bulk purge confirmation; the confirm button runs the async BulkPurge, and the event
        // callback awaits it and re-renders when it completes.
        if (_bulkPurgeAsk)
        {
            b.OpenElement(270, "div");
            b.AddAttribute(271, "class", "sdd-modal-backdrop");
            b.OpenElement(272, "div");
            b.AddAttribute(273, "class", "sdd-modal");
            b.OpenElement(274, "div");
            b.AddAttribute(275, "class", "sdd-modal-title");
            b.AddContent(276, Loc["list.delTitle"]);
            b.CloseElement();
            b.AddMarkupContent(277, "\r\n                ");
            b.OpenElement(278, "p");
            b.AddAttribute(279, "class", "sdd-modal-text");
            b.AddContent(280, Loc.F("list.purgeSelectedText", _selectedBin.Count));
            b.CloseElement();
            b.AddMarkupContent(281, "\r\n                ");
            b.OpenElement(282, "div");
            b.AddAttribute(283, "class", "sdd-modal-actions");
            b.OpenElement(284, "button");
            b.AddAttribute(285, "class", "mma-btn");
            b.AddAttribute<MouseEventArgs>(286, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _bulkPurgeAsk = false));
            b.AddContent(287, Loc["mma.cancel"]);
            b.CloseElement();
            b.AddMarkupContent(288, "\r\n                    ");
            b.OpenElement(289, "button");
            b.AddAttribute(290, "class", "mma-btn mma-btn-primary");
            b.AddAttribute<MouseEventArgs>(291, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, BulkPurge));
            b.AddContent(292, Loc["list.purge"]);
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
        }

        // Single purge dialog, shown only while _purgeId matches a study still in the bin.
        if (_purgeId is Guid purgeId && _deleted.FirstOrDefault(s => s.Id == purgeId) is { } pur)
        {
            b.OpenElement(293, "div");
            b.AddAttribute(294, "class", "sdd-modal-backdrop");
            b.OpenElement(295, "div");
            b.AddAttribute(296, "class", "sdd-modal");
            b.OpenElement(297, "div");
            b.AddAttribute(298, "class", "sdd-modal-title");
            b.AddContent(299, Loc["list.delTitle"]);
            b.CloseElement();
            b.AddMarkupContent(300, "\r\n                ");
            b.OpenElement(301, "p");
            b.AddAttribute(302, "class", "sdd-modal-text");
            b.AddContent(303, Loc.F("list.purgeText", pur.Name));
            b.CloseElement();
            b.AddMarkupContent(304, "\r\n                ");
            b.OpenElement(305, "div");
            b.AddAttribute(306, "class", "sdd-modal-actions");
            b.OpenElement(307, "button");
            b.AddAttribute(308, "class", "mma-btn");
            b.AddAttribute<MouseEventArgs>(309, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _purgeId = null));
            b.AddContent(310, Loc["mma.cancel"]);
            b.CloseElement();
            b.AddMarkupContent(311, "\r\n                    ");
            b.OpenElement(312, "button");
            b.AddAttribute(313, "class", "mma-btn mma-btn-primary");
            b.AddAttribute<MouseEventArgs>(314, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmPurge));
            b.AddContent(315, Loc["list.purge"]);
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
        }

        // Closes the outer page div; every OpenElement must have a matching CloseElement for the
        // frame tree to balance.
        b.CloseElement();
    }

    /// <summary>
    /// Locale change events may arrive off the renderer's context, so the re-render is dispatched
    /// through InvokeAsync.
    /// </summary>
    private void OnLocChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Removes the handlers added in OnInitialized so the services stop calling into this component
    /// once it is gone.
    /// </summary>
    public void Dispose()
    {
        Loc.Changed -= OnLocChanged;
        Events.DocumentsChanged -= OnDocumentsChanged;
    }

    /// <summary>
    /// The changed ids are ignored: any document change reloads both lists in full, clears
    /// selections and re-renders, all on the renderer's context.
    /// </summary>
    private void OnDocumentsChanged(IReadOnlyList<Guid> ids) => InvokeAsync(() => { RefreshLists(); StateHasChanged(); });

    /// <summary>
    /// Shared by the create button and the Enter key.
    /// </summary>
    private async Task CreateStudy()
    {
        if (string.IsNullOrWhiteSpace(_newName))
        {
            return;
        }

        // The cap is checked against the active list only, so studies in the bin do not count
        // toward it; when full, the error shows, a cap entry is logged and nothing is created.
        if (Limits.AnalysesFull(_studies.Count))
        {
            _error = Loc["demo.capAnalyses"];
            ActLog.Log("cap", "analyses:mma");
            return;
        }

        _error = "";
        // Leading and trailing spaces are trimmed, e.g. '  Run A ' becomes 'Run A'.
        var study = Store.CreateStudy(_newName.Trim());
        ActLog.Log("analysis-create", "mma");
        // Reloads so the list holds the new study, then clears the input before leaving the page.
        RefreshLists();
        _newName = "";
        // Waits 50 ms before navigating to the new study's page.
        await Task.Delay(50);
        Nav.NavigateTo($"/study/{study.Id}");
    }

    // Conferma eliminazione: sposta nel contenitore.
    private void ConfirmDelete()
    {
        // With no pending id there is nothing to delete, and the method returns without logging.
        if (_deleteId is not { } id)
        {
            return;
        }

        Store.DeleteStudy(id);
        ActLog.Log("analysis-delete", "mma");
        _deleteId = null;
        RefreshLists();
    }

    /// <summary>
    /// Moves one study back from the bin; as with every mutation, RefreshLists then clears both
    /// selections.
    /// </summary>
    private void Restore(Guid id)
    {
        Store.RestoreStudy(id);
        ActLog.Log("analysis-restore", "mma");
        RefreshLists();
    }

    /// <summary>
    /// Purges from the store before deleting the study's media; _purgeId is cleared only after the
    /// media deletion finishes, so the dialog stays open until then.
    /// </summary>
    private async Task ConfirmPurge()
    {
        if (_purgeId is not { } id)
        {
            return;
        }

        Store.PurgeStudy(id);
        await Media.DeleteForAnalysisAsync(id);
        ActLog.Log("analysis-purge", "mma");
        _purgeId = null;
        RefreshLists();
    }

    // Duplica l'analisi, con o senza dati.
    private void Duplicate(bool withData)
    {
        // Returns at once when no duplicate dialog is open.
        if (_dupId is not { } id)
        {
            return;
        }

        var src = _studies.FirstOrDefault(s => s.Id == id);
        // Cleared before the checks so the dialog closes even when the source has vanished or the
        // cap blocks the copy.
        _dupId = null;
        if (src is null)
        {
            return;
        }

        // Same cap rule as CreateStudy; the error appears under the new-analysis card.
        if (Limits.AnalysesFull(_studies.Count))
        {
            _error = Loc["demo.capAnalyses"];
            ActLog.Log("cap", "analyses:mma");
            return;
        }

        // The copy's name is the localized list.copyPrefix pattern applied to the source name;
        // withData is passed through unchanged.
        Store.DuplicateStudy(id, withData, Loc.F("list.copyPrefix", src.Name));
        ActLog.Log("analysis-duplicate", withData ? "mma:+data" : "mma:-data");
        RefreshLists();
    }

    /// <summary>
    /// Only the Enter key creates a study here; CreateStudy itself ignores blank names.
    /// </summary>
    private async Task OnKeyDown(KeyboardEventArgs e)
    {
        if (e.Key == "Enter")
        {
            await CreateStudy();
        }
    }
}
