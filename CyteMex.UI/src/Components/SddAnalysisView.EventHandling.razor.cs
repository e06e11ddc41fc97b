/*
 * Drives the recording view of one SDD analysis: it loads the analysis from the store, turns each
 * system's events into table rows, and sends every user action (stamping, palette clicks, table
 * edits, deletes, duration inserts) to a store mutator followed by Refresh. Refresh rebuilds all
 * derived lists from the store, so handlers change data through the store rather than by patching
 * rows. Store events and AI tag updates reach the view through InvokeAsync, and a one-second timer
 * redraws the running clock while recording. Rows are kept in chronological order for checks and
 * in a display order that may be reversed.
 */
using DevExpress.Blazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Soltelix.Core.Categories;
using Soltelix.Core.LegacyDateTime;
using Soltelix.Core.Sdd;
using CyteMex.UI.Services;
using CyteMex.UI.Services.Ai;
using CyteMex.UI.Services.Demo;

namespace CyteMex.UI.Components;

public partial class SddAnalysisView : ComponentBase, IDisposable
{
    /// <summary>
    /// Injected services are assigned by the framework before OnInitialized runs, so the lifecycle
    /// methods below can use them.
    /// </summary>
    [Inject] private LocService Loc { get; set; } = null!;
    [Inject] private ISddStore Store { get; set; } = null!;
    [Inject] private ICategoryStore CategoryStore { get; set; } = null!;
    [Inject] private StoreEvents Events { get; set; } = null!;
    [Inject] private DemoLimits Limits { get; set; } = null!;
    [Inject] private SddAiSuggestSettings AiSettings { get; set; } = null!;
    [Inject] private SddAiSuggestService AiSuggest { get; set; } = null!;

    /// <summary>
    /// The analysis every store call in this view is made against; each new parameter set reloads
    /// it through Refresh.
    /// </summary>
    [Parameter] public Guid Id { get; set; }

    /// <summary>One event of a system as the event table shows and edits it.</summary>
    public sealed class SddEventRow
    {
        public Guid Id { get; set; }
        /// <summary>
        /// Position in the system's chronological event order, counted from zero; row zero is the
        /// START row.
        /// </summary>
        public int Number { get; set; }
        public bool IsStart { get; set; }
        /// <summary>
        /// Local-time texts of the event's timestamp, as day.month.year and hours:minutes:seconds;
        /// EditTime holds the same local moment for editing.
        /// </summary>
        public string DateText { get; set; } = "";
        public string TimeText { get; set; } = "";
        /// <summary>
        /// SaveRow compares this with the row built by the last Refresh to detect a time edit, then
        /// converts it back to UTC.
        /// </summary>
        public DateTime EditTime { get; set; }
        public string ActivityName { get; set; } = "";
        public string Note { get; set; } = "";
        public int Index { get; set; }
        /// <summary>
        /// Performance level L; the table's editor offers the values in LValues, 50 to 150.
        /// </summary>
        public int Performance { get; set; }
        public bool Connected { get; set; }
        /// <summary>
        /// Formatted length of the event, from SddStatistics.EventDuration with the previous
        /// chronological event.
        /// </summary>
        public string Duration { get; set; } = "";
        public bool Exclusive { get; set; }
        /// <summary>
        /// Category codes per dimension; an empty string means no category for that dimension.
        /// </summary>
        public string CodeM { get; set; } = "";
        public string CodeB { get; set; } = "";
        public string CodeA { get; set; } = "";
        public string CodeV { get; set; } = "";
        public string CodeCustom { get; set; } = "";
    }

    /// <summary>One system of the side-by-side view, with its rows.</summary>
    private sealed record StationPane(SddSystem System, List<SddEventRow> Rows);

    // Tab keys by index; the stations tab is the multi view.
    private static readonly string[] TabNames = { "snemanje", "sistemi", "nastavitve", "galerija" };
    /// <summary>
    /// Starts on the recording tab; OnTabIndexChanged keeps this key in step with the selected
    /// index.
    /// </summary>
    private string _activeTab = TabNames[0];
    private bool MultiView => _activeTab == "sistemi";

    private List<SddEventRow> _sortedEvents = new();   // chronological
    /// <summary>
    /// When _newRowAtTop is false this is the same list object as _sortedEvents; when true it is a
    /// reversed copy holding the same row objects.
    /// </summary>
    private List<SddEventRow> _eventRows = new();      // display order (newest first when new rows go on top)
    /// <summary>
    /// One pane per system of the analysis, rebuilt by every Refresh; _sortedEvents is the active
    /// system's row list taken from here.
    /// </summary>
    private List<StationPane> _stationPanes = new();
    /// <summary>
    /// Names of the activities the active system may use, feeding the record bar's suggestion list.
    /// </summary>
    private IEnumerable<string> _activityNames = Array.Empty<string>();
    private IReadOnlyList<object> _selectedRows = Array.Empty<object>();
    /// <summary>
    /// Events waiting for delete confirmation; RequestDelete replaces the set with a single id.
    /// </summary>
    private HashSet<Guid> _pendingDeleteIds = new();
    /// <summary>
    /// Only its TimeOfDay is used, as the length subtracted from the anchor event's time.
    /// </summary>
    private DateTime _durationValue;
    /// <summary>
    /// The local time the user chose in the record bar; used only while _recordingTimeEdited is
    /// set.
    /// </summary>
    private DateTime _recordTime;
    /// <summary>
    /// Text of the record bar's activity input; Stamp clears it after adding the event.
    /// </summary>
    private string _recordActivity = "";
    /// <summary>
    /// Edited name for the activity whose id is in _renameActId; blank names are rejected on
    /// confirm.
    /// </summary>
    private string? _renameActName;

    // Settings.
    private bool _newRowAtTop, _askBeforeDelete = true, _predictorEnabled, _paletteEnabled = true;
    /// <summary>
    /// _predictorDepth is how many trailing activities Predict matches; _paletteRows is the number
    /// of grid rows the palette flows into.
    /// </summary>
    private int _predictorDepth = 1, _paletteRows = 2;
    private bool _paneColTime = true, _paneColAct = true, _paneColNote, _paneColIndex, _paneColL;

    /// <summary>
    /// Palette orders paired with the localization keys of their labels.
    /// </summary>
    private static readonly (PaletteSort Sort, string LabelKey)[] PaletteSortOptions =
    {
        (PaletteSort.Declared, "set.sortDeclared"), (PaletteSort.Alphabetical, "set.sortAlpha"),
        (PaletteSort.MostUsed, "set.sortUsed"), (PaletteSort.RecentlyUsed, "set.sortRecent"),
    };

    // Performance levels offered for L.
    private static readonly IReadOnlyList<int> LValues = Enumerable.Range(0, 21).Select(i => 50 + i * 5).ToList();

    /// <summary>
    /// True once the active system has any event; with no system the lifted comparison of a null
    /// count yields false.
    /// </summary>
    private bool RecordingStarted => _activeSystem?.Events.Count > 0;
    /// <summary>
    /// The event with the latest timestamp, which is not necessarily the one added last; null with
    /// no system or no events.
    /// </summary>
    private Guid? NewestEventId => _activeSystem?.Events.MaxBy(e => e.TimestampUtc)?.Id;
    private bool IsNewestRow(SddEventRow? r) => r is not null && r.Id == NewestEventId;

    /// <summary>
    /// Cards for the rows in display order; a row without activity name passes null as the name.
    /// </summary>
    private IReadOnlyList<SddEventCard> CardRows => _eventRows.Select(r => new SddEventCard(r.Id, r.DateText, r.TimeText,
        r.ActivityName.Length == 0 ? null! : r.ActivityName, r.Duration, r.IsStart, r.Note, r.Performance)).ToList();

    /// <summary>
    /// Shown only while a row is flagged by ValidateRowTime.
    /// </summary>
    private string? TimeOrderMessage => _timeInvalidRowId is null ? null : Loc["sdd.timeOrder"];

    // ── Lifecycle ───────────────────────────────────────────────────────────

    protected override void OnInitialized()
    {
        // The gate is given the store events, this view's id and a callback that reloads and
        // redraws through InvokeAsync, since the call may arrive off the renderer's thread.
        _gate = new RefreshGate(Events, () => Id, () => true, () => InvokeAsync(() => { Refresh(); StateHasChanged(); }));
        // Unsubscribed in Dispose so the service no longer calls into a disposed view.
        AiSuggest.Changed += OnAiChanged;
        // The record bar's clock and running duration move once a second while it shows the wall clock.
        _clock = new System.Threading.Timer(_ =>
        {
            // Runs on a timer thread: it checks _disposed first, and redraws only once recording
            // has begun and the bar is not showing a user-set time.
            if (!_disposed && RecordingStarted && !_recordingTimeEdited) InvokeAsync(StateHasChanged);
        }, null, 1000, 1000);
    }

    /// <summary>
    /// A new Id parameter reloads the analysis and its rows.
    /// </summary>
    protected override void OnParametersSet() => Refresh();

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Focus is set after rendering, when the confirm button from the just-drawn dialog can be
        // focused; each flag is cleared first so later renders do not refocus.
        if (_focusDeleteConfirmPending) { _focusDeleteConfirmPending = false; await _deleteConfirmBtn.FocusAsync(); }
        if (_focusDurationConfirmPending) { _focusDurationConfirmPending = false; await _durationConfirmBtn.FocusAsync(); }
    }

    // AI tags arrive off the renderer's context; the codes are re-read.
    private void OnAiChanged() => InvokeAsync(() => { Refresh(); StateHasChanged(); });

    /// <summary>
    /// _disposed is set before the timer is disposed so a tick already running skips its redraw.
    /// </summary>
    public void Dispose()
    {
        _disposed = true;
        _clock?.Dispose();
        _gate?.Dispose();
        AiSuggest.Changed -= OnAiChanged;
    }

    /// <summary>
    /// Rebuilds every derived list from the store; when the analysis is not found the method
    /// returns and the previous lists stay as they were.
    /// </summary>
    private void Refresh()
    {
        _analysis = Store.GetAnalysis(Id);
        if (_analysis is null) return;
        // Keeps the shown system by id across reloads, falls back to the first system, and is null
        // for an analysis without systems.
        _activeSystem = _analysis.Systems.FirstOrDefault(s => s.Id == _activeSystem?.Id) ?? _analysis.Systems.FirstOrDefault();
        var catalog = CategoryStore.GetCatalog();
        _stationPanes = _analysis.Systems.Select(s => new StationPane(s, BuildRows(s, catalog))).ToList();
        // Rows of the active system, shared with its pane; an analysis without systems gives an
        // empty list.
        _sortedEvents = _stationPanes.FirstOrDefault(p => p.System == _activeSystem)?.Rows ?? new();
        _eventRows = _newRowAtTop ? Enumerable.Reverse(_sortedEvents).ToList() : _sortedEvents;
        // Names come from the shared activities and those local to the active system.
        _activityNames = _activeSystem is null ? Array.Empty<string>() : ActivitiesOf(_activeSystem).Select(a => a.Name).ToList();
    }

    /// <summary>
    /// One row per event in chronological order; row i's duration is measured from event i-1, and
    /// the first row is START with no previous event.
    /// </summary>
    private List<SddEventRow> BuildRows(SddSystem system, CategoryCatalog catalog)
    {
        var events = SddStatistics.Chronological(system);
        var rows = new List<SddEventRow>();
        for (int i = 0; i < events.Count; i++)
        {
            var ev = events[i];
            // An event without activity, or with an activity no longer in the analysis, gets an
            // empty name and no activity tags.
            var act = _analysis!.Activities.FirstOrDefault(a => a.Id == ev.ActivityId);
            // The store keeps UTC; rows show and edit local time.
            var local = ev.TimestampUtc.ToLocalTime();
            // As the statistics count it: an exclusive event's own value, else its activity's tag.
            string Code(CategoryDimension d) =>
                (ev.Exclusive && ev.CategoryOverrides.TryGetValue(d, out var over) ? over : act?.CategoryTags.GetValueOrDefault(d)) is Guid c
                    ? catalog.Values(d).FirstOrDefault(x => x.Id == c)?.Code ?? "" : "";
            rows.Add(new SddEventRow
            {
                Id = ev.Id, Number = i, IsStart = i == 0,
                DateText = local.ToString("dd.MM.yyyy"), TimeText = local.ToString("HH:mm:ss"), EditTime = local,
                ActivityName = act?.Name ?? "", Note = ev.Description, Index = ev.Index, Performance = ev.Performance,
                Connected = ev.Connected, Exclusive = ev.Exclusive,
                Duration = LegacyDateTimeFormatter.FormatDurationHms(SddStatistics.EventDuration(i > 0 ? events[i - 1] : null, ev, false)),
                CodeM = Code(CategoryDimension.M), CodeB = Code(CategoryDimension.B), CodeA = Code(CategoryDimension.A),
                CodeV = Code(CategoryDimension.V), CodeCustom = Code(CategoryDimension.Custom),
            });
        }
        return rows;
    }

    // ── Tabs ────────────────────────────────────────────────────────────────

    private void RenderTabPages(RenderTreeBuilder builder)
    {
        // Sequences step by three because AddTabPage uses sequence, sequence+1 and sequence+2 for
        // each page.
        AddTabPage(builder, 0, Loc["mma.tabRecording"], RenderRecordingTab());
        AddTabPage(builder, 3, Loc["sdd.sysAria"], BuildStationsSplitter);
        AddTabPage(builder, 6, Loc["mma.tabSettings"], BuildSettingsSections);
        AddTabPage(builder, 9, Loc["media.gallery"], BuildMediaGallery);
    }

    private static void AddTabPage(RenderTreeBuilder builder, int sequence, string text, RenderFragment content)
    {
        builder.OpenComponent<DxTabPage>(sequence);
        builder.AddComponentParameter(sequence + 1, "Text", text);
        builder.AddAttribute(sequence + 2, "ChildContent", content);
        builder.CloseComponent();
    }

    /// <summary>
    /// The index must be 0 to 3, the positions in TabNames; switching tabs also closes the pane
    /// column panel.
    /// </summary>
    private void OnTabIndexChanged(int i)
    {
        _activeTabIndex = i;
        _activeTab = TabNames[i];
        _paneColsOpen = false;
    }

    private void ShowColumnChooser()
    {
        // In the stations view the pane column panel toggles; otherwise the single grid opens its
        // chooser at the anchor element.
        if (MultiView) _paneColsOpen = !_paneColsOpen;
        else _grid?.ShowColumnChooser("#sdd-colchooser-anchor");
    }

    // ── Systems and recording ───────────────────────────────────────────────

    private void SelectSystem(Guid id)
    {
        // The time-error mark and the clicked row index refer to rows of the previous system, so
        // both are cleared.
        _activeSystem = _analysis!.Systems.FirstOrDefault(s => s.Id == id);
        _timeInvalidRowId = null;
        _selectedIndex = null;
        Refresh();
    }

    /// <summary>
    /// A null or unlisted kind shows "?".
    /// </summary>
    private static string KindBadge(SddSystemKind? k) => k switch
    {
        SddSystemKind.Person => "👤",
        SddSystemKind.Machine => "⚙",
        SddSystemKind.Product => "📦",
        _ => "?",
    };

    private static string KindBadgeTitle(SddSystemKind? k) => k?.ToString() ?? "";

    /// <summary>The START event; an analysis without a system gets its first one here.</summary>
    private void StartRecording()
    {
        // An analysis without a system gets one named after the analysis, of the chosen kind or
        // Person by default.
        _activeSystem ??= Store.AddSystem(Id, _analysis!.Name, _newSystemKind ?? SddSystemKind.Person);
        // The START event has no activity and takes the current UTC time.
        _lastEventId = Store.AddEvent(Id, _activeSystem.Id, null, DateTime.UtcNow, 100, true).Id;
        Refresh();
    }

    /// <summary>A new event on the shown system, at the record bar's time, for the named activity.</summary>
    private void Stamp(string name)
    {
        // Does nothing when no system is shown.
        var sys = _activeSystem;
        if (sys is null) return;
        // A time set in the record bar is local and converted to UTC; otherwise the event takes
        // the current time.
        var when = _recordingTimeEdited ? _recordTime.ToUniversalTime() : DateTime.UtcNow;
        var activityId = ActivityFor(sys, name);
        _lastEventId = Store.AddEvent(Id, sys.Id, activityId, when, 100, true).Id;
        // Only events with an activity ask for AI categories.
        AskAiSuggestions(sys, activityId);
        // Clearing the text and the edited flag returns the bar to the live clock for the next
        // stamp.
        _recordActivity = "";
        _recordingTimeEdited = false;
        Refresh();
    }

    /// <summary>
    /// Shared activities (no SystemId) plus those local to this system.
    /// </summary>
    private IEnumerable<SddActivity> ActivitiesOf(SddSystem sys) =>
        _analysis!.Activities.Where(a => a.SystemId is null || a.SystemId == sys.Id);

    /// <summary>The system's activity of that name, created when it is new; null for a blank name.</summary>
    private Guid? ActivityFor(SddSystem sys, string name)
    {
        // Surrounding spaces are trimmed, so a name of only spaces counts as blank and gives no
        // activity.
        name = name.Trim();
        if (name.Length == 0) return null;
        // Names match exactly and case-sensitively; a new activity is local to the system only
        // when the system uses local activities, else shared.
        return (ActivitiesOf(sys).FirstOrDefault(a => a.Name == name)
            ?? Store.AddActivity(Id, name, sys.LocalActivities ? sys.Id : null)).Id;
    }

    /// <summary>
    /// Each event of an activity asks for its categories (when the live switch is on); the service drops
    /// a pair that is queued or classified, so one that failed is asked again.
    /// </summary>
    private void AskAiSuggestions(SddSystem sys, Guid? activityId)
    {
        // A null activity asks nothing.
        if (activityId is Guid a)
            AiSuggest.Request(Id, sys.Id, a);
    }

    /// <summary>
    /// Moves the newest event to the current time; does nothing with no system or no events.
    /// </summary>
    private void ReStampNewest()
    {
        if (_activeSystem is null || NewestEventId is not Guid id) return;
        Store.SetEventTime(Id, _activeSystem.Id, id, DateTime.UtcNow);
        Refresh();
    }

    private RenderFragment? RecordBar => builder =>
    {
        var newest = _activeSystem?.Events.MaxBy(e => e.TimestampUtc);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sdd-record-bar sdd-neworder");
        builder.OpenComponent<DxTimeEdit<DateTime>>(2);
        // Shows the live local clock unless the user set a time; the timer's redraws keep the live
        // clock moving.
        builder.AddComponentParameter(3, "Time", _recordingTimeEdited ? _recordTime : DateTime.Now);
        // Choosing a time freezes the bar at it until the next stamp clears the flag.
        builder.AddComponentParameter(4, "TimeChanged", EventCallback.Factory.Create<DateTime>(this, t => { _recordTime = t; _recordingTimeEdited = true; }));
        builder.CloseComponent();
        builder.OpenElement(5, "input");
        builder.AddAttribute(6, "type", "text");
        builder.AddAttribute(7, "class", "mma-input sdd-record-act");
        builder.AddAttribute(8, "list", "sdd-act-list");
        builder.AddAttribute(9, "placeholder", Loc["col.act"]);
        builder.AddAttribute(10, "value", _recordActivity);
        builder.AddAttribute(11, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => _recordActivity = e.Value?.ToString() ?? ""));
        // Enter stamps the typed activity, the same as the + button.
        builder.AddAttribute(12, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, e => { if (e.Key == "Enter") Stamp(_recordActivity); }));
        builder.AddElementReferenceCapture(13, r => _recordInputRef = r);
        builder.CloseElement();
        builder.OpenElement(14, "button");
        builder.AddAttribute(15, "class", "mma-btn mma-btn-primary sdd-stamp-btn");
        builder.AddAttribute(16, "title", Loc["sdd.cardsHint"]);
        builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Stamp(_recordActivity)));
        builder.AddContent(18, "+");
        builder.CloseElement();
        builder.OpenElement(19, "span");
        builder.AddAttribute(20, "class", "sdd-record-dur num-mono");
        builder.AddAttribute(21, "title", Loc["col.dur"]);
        // Seconds since the newest event, clamped at zero so a future timestamp shows zero; an
        // event 90 seconds old shows FormatDurationHms(90).
        builder.AddContent(22, newest is null ? "" : LegacyDateTimeFormatter.FormatDurationHms(Math.Max(0, (DateTime.UtcNow - newest.TimestampUtc).TotalSeconds)));
        builder.CloseElement();
        builder.OpenElement(23, "button");
        builder.AddAttribute(24, "class", "mma-btn");
        // Opens the duration dialog anchored on the clicked or newest event.
        builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenDurationInsert));
        builder.AddContent(26, Loc["sdd.insTitle"]);
        builder.CloseElement();
        builder.CloseElement();
    };

    // ── Palette ─────────────────────────────────────────────────────────────

    private RenderFragment? Palette => builder =>
    {
        // Nothing is drawn while no system is shown.
        if (_activeSystem is null) return;
        // With the predictor off no button is highlighted.
        var predicted = _predictorEnabled ? Predict(_activeSystem) : null;
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sdd-palette");
        // Items fill column by column into _paletteRows rows; with 2 rows, five activities take
        // three columns and further columns scroll sideways.
        builder.AddAttribute(2, "style", $"display:grid;grid-auto-flow:column;grid-template-rows:repeat({_paletteRows},auto);gap:0.35rem;overflow-x:auto");
        foreach (var a in PaletteActivities(_activeSystem))
        {
            var act = a;
            builder.OpenElement(3, "span");
            builder.AddAttribute(4, "class", "sdd-pal-item");
            builder.OpenElement(5, "button");
            // The predicted next activity is shown as the primary button.
            builder.AddAttribute(6, "class", "mma-btn sdd-pal-btn " + (act.Id == predicted ? "mma-btn-primary" : ""));
            builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Stamp(act.Name)));
            builder.AddContent(8, act.Name);
            builder.CloseElement();
            builder.OpenElement(9, "button");
            builder.AddAttribute(10, "class", "mma-btn sdd-pal-rename");
            builder.AddAttribute(11, "title", Loc["act.renameTitle"]);
            // Opens the rename editor with the activity's current name.
            builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _renameActId = act.Id; _renameActName = act.Name; }));
            builder.AddContent(13, "✎");
            builder.CloseElement();
            builder.OpenElement(14, "button");
            builder.AddAttribute(15, "class", "mma-btn sdd-pal-del");
            builder.AddAttribute(16, "title", Loc["act.delTitle"]);
            // Marks the activity for the delete confirmation rather than deleting at once.
            builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _deleteActId = act.Id));
            builder.AddMarkupContent(18, "&#128465;");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    };

    private IEnumerable<SddActivity> PaletteActivities(SddSystem sys)
    {
        // MostUsed and RecentlyUsed look only at this system's events; Declared keeps the
        // analysis's own order.
        var acts = ActivitiesOf(sys);
        return _paletteSort switch
        {
            PaletteSort.Alphabetical => acts.OrderBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase),
            PaletteSort.MostUsed => acts.OrderByDescending(a => sys.Events.Count(e => e.ActivityId == a.Id)),
            PaletteSort.RecentlyUsed => acts.OrderByDescending(a => sys.Events.Where(e => e.ActivityId == a.Id).Select(e => e.TimestampUtc).DefaultIfEmpty().Max()),
            _ => acts,
        };
    }

    /// <summary>The activity that most often followed the system's last <c>_predictorDepth</c> activities.</summary>
    private Guid? Predict(SddSystem sys)
    {
        // Activity ids in time order; START and other events without activity appear as null.
        var seq = SddStatistics.Chronological(sys).Select(e => e.ActivityId).ToList();
        // Worked case: sequence A,B,A,B,A with depth 1 has tail A; windows at 0 and 2 match, both
        // followed by B, so B is predicted; with depth 2 the tail B,A matches only at 1, followed
        // by B.
        var tail = seq.TakeLast(_predictorDepth).ToList();
        // The last window is excluded since nothing follows it; with no more than _predictorDepth
        // events the range is empty and the result is null, and null successors are dropped by
        // OfType.
        return Enumerable.Range(0, Math.Max(0, seq.Count - _predictorDepth))
            .Where(i => seq.Skip(i).Take(_predictorDepth).SequenceEqual(tail))
            .Select(i => seq[i + _predictorDepth]).OfType<Guid>()
            .GroupBy(x => x).OrderByDescending(g => g.Count()).Select(g => (Guid?)g.Key).FirstOrDefault();
    }

    /// <summary>
    /// Refresh rebuilds _eventRows in the new order.
    /// </summary>
    private void SetNewRowMode(bool top)
    {
        _newRowAtTop = top;
        Refresh();
    }

    // ── Activities ──────────────────────────────────────────────────────────

    private string ActivityName(Guid? id) =>
        id is Guid a && _analysis!.Activities.FirstOrDefault(ActivityIdIs(a)) is { } act ? act.Name : Loc["sdd.noAct"];

    /// <summary>
    /// Counts uses across every system of the analysis, not just the shown one.
    /// </summary>
    private int ActivityUsageCount(Guid id) => _analysis!.Systems.Sum(s => s.Events.Count(e => e.ActivityId == id));

    private void ConfirmRenameActivity()
    {
        // A missing id or blank name leaves the editor open and changes nothing.
        if (_renameActId is not Guid id || string.IsNullOrWhiteSpace(_renameActName)) return;
        Store.RenameActivity(Id, id, _renameActName.Trim());
        _renameActId = null;
        Refresh();
    }

    private void CancelRenameActivity() => _renameActId = null;

    private void ConfirmDeleteActivity()
    {
        // Nothing happens unless an activity was marked for deletion.
        if (_deleteActId is not Guid id) return;
        Store.DeleteActivity(Id, id);
        _deleteActId = null;
        Refresh();
    }

    // ── Event table ─────────────────────────────────────────────────────────

    private void BuildGridColumns(RenderTreeBuilder builder)
    {
        // Sequences step by ten because AddColumn uses sequence up to sequence+6.
        AddColumn(builder, 0, "DateText", Loc["col.date"], true);
        AddColumn(builder, 10, "TimeText", Loc["col.time"], false, TimeCellTemplate, TimeEditTemplate);
        AddColumn(builder, 20, "ActivityName", Loc["col.act"], false, ActivityCellTemplate, ActivityEditTemplate);
        AddColumn(builder, 30, "Note", Loc["col.note"], false);
        AddColumn(builder, 40, "Index", Loc["col.index"], false, null, IndexEditTemplate);
        AddColumn(builder, 50, "Performance", Loc["col.l"], false, null, PerformanceEditTemplate);
        AddColumn(builder, 60, "Connected", Loc["col.conn"], false);
        AddColumn(builder, 70, "Duration", Loc["col.dur"], true);
        // The exclusive cell template is bound to the active system, so the table needs one to be
        // shown.
        AddColumn(builder, 80, "Exclusive", Loc["col.excl"], true, ExclusiveCellTemplate(_activeSystem!.Id));
        AddColumn(builder, 90, "CodeM", ClassCaption(CategoryDimension.M), false, CodeDisplayTemplate(CategoryDimension.M), CodeMEditTemplate);
        AddColumn(builder, 100, "CodeB", ClassCaption(CategoryDimension.B), false, CodeDisplayTemplate(CategoryDimension.B), CodeBEditTemplate);
        AddColumn(builder, 110, "CodeA", ClassCaption(CategoryDimension.A), false, CodeDisplayTemplate(CategoryDimension.A), CodeAEditTemplate);
        AddColumn(builder, 120, "CodeV", ClassCaption(CategoryDimension.V), false, CodeDisplayTemplate(CategoryDimension.V), CodeVEditTemplate);
        AddColumn(builder, 130, "CodeCustom", ClassCaption(CategoryDimension.Custom), false, CodeDisplayTemplate(CategoryDimension.Custom), CodeCustomEditTemplate);
        builder.OpenComponent<DxGridCommandColumn>(140);
        builder.AddComponentParameter(141, "Caption", Loc["col.del"]);
        // Each row's delete button passes that row's event id to OnRowDeleteRequested.
        builder.AddComponentParameter(142, "CellDisplayTemplate", (RenderFragment<GridCommandColumnCellDisplayTemplateContext>)(context => b =>
        {
            var id = ((SddEventRow)context.DataItem).Id;
            b.OpenElement(0, "button");
            b.AddAttribute(1, "class", "mma-btn sdd-del-btn");
            b.AddAttribute(2, "title", Loc["sdd.delEvent"]);
            b.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnRowDeleteRequested(id)));
            // Keeps the delete click from bubbling up to the row.
            b.AddEventStopPropagationAttribute(4, "onclick", true);
            b.AddMarkupContent(5, "&#128465;");
            b.CloseElement();
        }));
        // Rows come from stamping, so the grid offers no New button.
        builder.AddComponentParameter(144, "NewButtonVisible", false);
        builder.CloseComponent();
    }

    /// <summary>
    /// Every column has sorting off, so rows keep the order of the bound list.
    /// </summary>
    private static void AddColumn(RenderTreeBuilder builder, int sequence, string field, string caption, bool readOnly,
        RenderFragment<GridDataColumnCellDisplayTemplateContext>? display = null,
        RenderFragment<GridDataColumnCellEditTemplateContext>? edit = null)
    {
        builder.OpenComponent<DxGridDataColumn>(sequence);
        builder.AddComponentParameter(sequence + 1, "FieldName", field);
        builder.AddComponentParameter(sequence + 2, "Caption", caption);
        builder.AddComponentParameter(sequence + 3, "AllowSort", false);
        builder.AddComponentParameter(sequence + 4, "ReadOnly", readOnly);
        if (display is not null) builder.AddComponentParameter(sequence + 5, "CellDisplayTemplate", display);
        if (edit is not null) builder.AddComponentParameter(sequence + 6, "CellEditTemplate", edit);
        builder.CloseComponent();
    }

    /// <summary>
    /// M, B, A and V show their enum names; the custom dimension gets a localized caption.
    /// </summary>
    private string ClassCaption(CategoryDimension d) => d == CategoryDimension.Custom ? Loc["col.custom"] : d.ToString();

    /// <summary>
    /// Any dimension other than M, B, A and V reads the custom code.
    /// </summary>
    private static string CodeCell(SddEventRow r, CategoryDimension d) => d switch
    {
        CategoryDimension.M => r.CodeM,
        CategoryDimension.B => r.CodeB,
        CategoryDimension.A => r.CodeA,
        CategoryDimension.V => r.CodeV,
        _ => r.CodeCustom,
    };

    /// <summary>
    /// Offered codes come from the current catalog on each call.
    /// </summary>
    private IEnumerable<string> CodesFor(CategoryDimension d) => CategoryStore.GetCatalog().Values(d).Select(c => c.Code).ToList();

    /// <summary>
    /// Hands RenderCodeEditor the row's field for the dimension with a setter and getter, so the
    /// editor writes into the edited row.
    /// </summary>
    private RenderFragment classEditor(object model, CategoryDimension d) => builder =>
    {
        var row = (SddEventRow)model;
        switch (d)
        {
            case CategoryDimension.M: RenderCodeEditor(builder, row, d, row.CodeM, v => row.CodeM = v, () => row.CodeM); break;
            case CategoryDimension.B: RenderCodeEditor(builder, row, d, row.CodeB, v => row.CodeB = v, () => row.CodeB); break;
            case CategoryDimension.A: RenderCodeEditor(builder, row, d, row.CodeA, v => row.CodeA = v, () => row.CodeA); break;
            case CategoryDimension.V: RenderCodeEditor(builder, row, d, row.CodeV, v => row.CodeV = v, () => row.CodeV); break;
            default: RenderCodeEditor(builder, row, d, row.CodeCustom, v => row.CodeCustom = v, () => row.CodeCustom); break;
        }
    };

    /// <summary>
    /// Time-order check of an edited row: its time may not fall before the previous event or after
    /// the next one of the same system.
    /// </summary>
    private IReadOnlyList<(string, string)> ValidateRowTime(object row)
    {
        var r = (SddEventRow)row;
        // The row is looked up in whichever pane holds it, so the stations view checks against the
        // right system; _sortedEvents is the fallback.
        var rows = _stationPanes.Select(p => p.Rows).FirstOrDefault(rs => rs.Any(x => x.Id == r.Id)) ?? _sortedEvents;
        int i = rows.FindIndex(x => x.Id == r.Id);
        // Comparisons are strict, so a time equal to a neighbour is allowed; with neighbours at
        // 10:00:00 and 10:05:00, 09:59:00 is early and 10:06:00 is late.
        bool early = i > 0 && r.EditTime < rows[i - 1].EditTime;
        // A row not found (index -1) is neither early nor late and passes.
        bool late = i >= 0 && i + 1 < rows.Count && r.EditTime > rows[i + 1].EditTime;
        // The flagged id also tints the row in OnCustomizeGridElement.
        _timeInvalidRowId = early || late ? r.Id : null;
        // The error is attached to the EditTime field.
        return _timeInvalidRowId is null ? Array.Empty<(string, string)>() : new[] { (nameof(SddEventRow.EditTime), TimeOrderMessage!) };
    }

    /// <summary>
    /// The single table saves against the active system; each station pane passes its own system.
    /// </summary>
    private void OnEditModelSaving(GridEditModelSavingEventArgs e) => SaveRow(_activeSystem!, (SddEventRow)e.EditModel);

    /// <summary>Writes what an edited row changed through the store's mutators.</summary>
    private void SaveRow(SddSystem sys, SddEventRow row)
    {
        // Throws when the event is no longer in the system.
        var ev = sys.Events.First(x => x.Id == row.Id);
        // The row as the last Refresh built it, the baseline for detecting which fields changed.
        var before = _stationPanes.SelectMany(p => p.Rows).First(x => x.Id == row.Id);
        if (row.EditTime != before.EditTime)
            Store.SetEventTime(Id, sys.Id, ev.Id, row.EditTime.ToUniversalTime());
        // An activity is looked up or created only when the name changed; a blanked name gives no
        // activity.
        var activityId = row.ActivityName == before.ActivityName ? ev.ActivityId : ActivityFor(sys, row.ActivityName);
        // Activity, performance and connected state are written together in one update.
        if (activityId != ev.ActivityId || row.Performance != ev.Performance || row.Connected != ev.Connected)
            Store.UpdateEvent(Id, sys.Id, ev.Id, activityId, row.Performance, row.Connected);
        if (row.Index != ev.Index)
            Store.SetEventIndex(Id, sys.Id, ev.Id, row.Index);
        // A null note is stored as empty.
        if ((row.Note ?? "") != ev.Description)
            Store.SetEventDescription(Id, sys.Id, ev.Id, row.Note ?? "");
        var catalog = CategoryStore.GetCatalog();
        foreach (var d in SddClassification.DefaultOrder)
        {
            // Dimensions whose code did not change are skipped.
            var code = CodeCell(row, d) ?? "";
            if (code == CodeCell(before, d)) continue;
            // An empty or unknown code gives null, which clears an exclusive event's own value or
            // sets null on the activity; a non-exclusive event without activity has nowhere to
            // store it.
            Guid? category = catalog.Values(d).FirstOrDefault(c => c.Code == code)?.Id;
            // An exclusive event keeps its own value; any other event sets its activity's.
            if (ev.Exclusive && category is null) Store.ClearEventTag(Id, sys.Id, ev.Id, d);
            else if (ev.Exclusive) Store.SetEventTag(Id, sys.Id, ev.Id, d, category);
            else if (activityId is Guid a) Store.SetActivityTag(Id, a, d, category);
        }
        // A changed activity asks the AI for its categories.
        if (activityId != ev.ActivityId) AskAiSuggestions(sys, activityId);
        // A saved row clears the time-error mark before the reload.
        _timeInvalidRowId = null;
        Refresh();
    }

    /// <summary>
    /// Cancelling drops the time-error mark along with the edit.
    /// </summary>
    private void OnEditCanceling(GridEditCancelingEventArgs e) => _timeInvalidRowId = null;

    /// <summary>
    /// A visible index in display order; OpenDurationInsert reads it against _eventRows.
    /// </summary>
    private void OnRowClick(GridRowClickEventArgs e) => _selectedIndex = e.VisibleIndex;

    // The grid's own context menu is kept as it is.
    private void OnCustomizeContextMenu(GridCustomizeContextMenuEventArgs e) { }

    private void OnCustomizeGridElement(GridCustomizeElementEventArgs e)
    {
        // Tints the row ValidateRowTime flagged.
        if (e.ElementType == GridElementType.DataRow && e.Grid.GetDataItem(e.VisibleIndex) is SddEventRow r && r.Id == _timeInvalidRowId)
            e.Style = "background:#fdecea";
    }

    // No column layout is kept for this grid.
    private Task OnGridLayoutLoading(GridPersistentLayoutEventArgs e)
    {
        // The flag is set but no stored layout is applied.
        _gridLayoutLoaded = true;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Nothing is saved.
    /// </summary>
    private Task OnGridLayoutSaving(GridPersistentLayoutEventArgs e) => Task.CompletedTask;

    private void OnExclusiveChangedIn(Guid systemId, Guid id, ChangeEventArgs v)
    {
        // Any value other than a boolean true clears the flag.
        Store.SetEventExclusive(Id, systemId, id, v.Value is true);
        Refresh();
    }

    /// <summary>
    /// Each pane's grid edits in cell mode and saves through SaveRow with that pane's system.
    /// </summary>
    private RenderFragment StationPaneContent(StationPane p) => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sdd-station-head");
        builder.AddContent(2, KindBadge(p.System.Kind) + " " + p.System.Name);
        builder.CloseElement();
        builder.OpenComponent<DxGrid>(3);
        builder.AddComponentParameter(4, "Data", p.Rows);
        builder.AddComponentParameter(5, "KeyFieldName", "Id");
        builder.AddComponentParameter(6, "EditMode", GridEditMode.EditCell);
        builder.AddComponentParameter(7, "EditModelSaving", EventCallback.Factory.Create<GridEditModelSavingEventArgs>(this, e => SaveRow(p.System, (SddEventRow)e.EditModel)));
        // The activity choices are those the pane's system may use.
        builder.AddComponentParameter(8, "Columns", EventColumns(ActivitiesOf(p.System).Select(a => a.Name).ToList()));
        builder.CloseComponent();
    };

    // ── Deleting events, the recycle bin ────────────────────────────────────

    private Task RequestDelete(Guid id)
    {
        // A request replaces any earlier pending set with this one event.
        _pendingDeleteIds = new HashSet<Guid> { id };
        // With confirmation on, the dialog's button gets focus after the next render; otherwise
        // the event is deleted at once.
        if (_askBeforeDelete) _focusDeleteConfirmPending = true;
        else ConfirmDeletePending();
        return Task.CompletedTask;
    }

    private void ConfirmDeletePending()
    {
        // Deletes from the active system; RestoreFromRecycle and PurgeFromRecycle act on the
        // recycle bin afterwards.
        foreach (var id in _pendingDeleteIds)
            Store.DeleteEvent(Id, _activeSystem!.Id, id);
        _pendingDeleteIds.Clear();
        Refresh();
    }

    private void CancelDelete() => _pendingDeleteIds.Clear();

    private void OnDeleteModalKey(KeyboardEventArgs e)
    {
        // Enter confirms and Escape cancels; other keys do nothing.
        if (e.Key == "Enter") ConfirmDeletePending();
        else if (e.Key == "Escape") CancelDelete();
    }

    private void RestoreFromRecycle(Guid id)
    {
        // Puts a deleted event back into the active system.
        Store.RestoreEvent(Id, _activeSystem!.Id, id);
        Refresh();
    }

    private void PurgeFromRecycle(Guid id)
    {
        // Removes one deleted event from the recycle bin.
        Store.PurgeEvent(Id, _activeSystem!.Id, id);
        Refresh();
    }

    private void ClearRecycleBin()
    {
        // Empties the active system's recycle bin and drops the confirm prompt.
        Store.ClearRecycleBin(Id, _activeSystem!.Id);
        _confirmClearBin = false;
        Refresh();
    }

    private void CloseRecycle()
    {
        // Also resets the clear-bin prompt so it is not shown on reopening.
        _recycleOpen = false;
        _confirmClearBin = false;
    }

    // ── Insert duration ─────────────────────────────────────────────────────

    /// <summary>Opens the dialog on the clicked row's event, else on the newest one.</summary>
    private void OpenDurationInsert()
    {
        // The clicked index counts in display order, so it indexes _eventRows; an index past the
        // end, or none, falls back to the newest event.
        Guid? anchorId = _selectedIndex is int i && i < _eventRows.Count ? _eventRows[i].Id : NewestEventId;
        _durationAnchor = _activeSystem?.Events.FirstOrDefault(e => e.Id == anchorId);
        // Today's midnight makes the entered duration start at zero.
        _durationValue = DateTime.Today;
        // The dialog opens, and its button is focused, only when an anchor event was found.
        _durationInsertOpen = _focusDurationConfirmPending = _durationAnchor is not null;
    }

    /// <summary>A new event the entered duration before the anchor event.</summary>
    private void ConfirmDurationInsert()
    {
        if (_durationAnchor is null || _activeSystem is null) return;
        // The duration is subtracted from the anchor: anchor 10:15:00 and entered 00:02:30 give a
        // new event at 10:12:30 without activity.
        Store.AddEvent(Id, _activeSystem.Id, null, _durationAnchor.TimestampUtc - _durationValue.TimeOfDay, 100, true);
        // Closes the dialog and forgets the anchor before the reload.
        CancelDurationInsert();
        Refresh();
    }

    private void CancelDurationInsert()
    {
        _durationInsertOpen = false;
        _durationAnchor = null;
    }

    private void OnDurationModalKey(KeyboardEventArgs e)
    {
        // Enter inserts and Escape closes; other keys do nothing.
        if (e.Key == "Enter") ConfirmDurationInsert();
        else if (e.Key == "Escape") CancelDurationInsert();
    }
}
