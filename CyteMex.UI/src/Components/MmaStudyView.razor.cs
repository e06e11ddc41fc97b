/*
 * Drives the page for one Mma study: it loads the study named by Id from IMmaStore and shows
 * recording, results, settings and media tabs. Every user action calls a store method and then
 * Refresh, which reloads the study and rebuilds the derived state the render methods read:
 * confidence choice, active circuit, slider index, result rows and category rows. Point selection
 * lives in a horizontal slider run by an imported JavaScript module. Scrolling reports back
 * through OnActiveWorkplaceChanged, while buttons and recordings push the index out with
 * scrollToIndex. In Obhod mode each recording carries a round number, and a set of covered points
 * decides when a circuit's round completes.
 */
using DevExpress.Blazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Soltelix.Core.Categories;
using Soltelix.Core.Media;
using Soltelix.Core.Mma;
using CyteMex.UI.Services;
using CyteMex.UI.Services.Demo;

namespace CyteMex.UI.Components;

/// <summary>
/// Implements IAsyncDisposable so that the JS module, the .NET object reference and the event
/// subscriptions can be released asynchronously when Blazor tears the component down.
/// </summary>
public class MmaStudyView : ComponentBase, IAsyncDisposable
{
    [Inject] private StoreEvents Events { get; set; } = null!;
    [Inject] private MediaService Media { get; set; } = null!;
    [Inject] private DemoTourState Tour { get; set; } = null!;
    [Inject] private IDemoActivityLogger ActLog { get; set; } = null!;
    [Inject] private DemoLimits Limits { get; set; } = null!;
    /// <summary>
    /// Shows the localized cap message as a toast. RecordObservation awaits it when the demo limit
    /// refuses another observation, before any store call is made. Toast and Loc are injected
    /// properties declared nearby, so they are assigned before any handler can reach this.
    /// </summary>
    private async Task ShowCapNotice() =>
        await Toast.Show(Loc["demo.capEvents"]);
    [Inject] private LocService Loc { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private ICategoryStore CategoryStore { get; set; } = null!;
    [Inject] private ToastService Toast { get; set; } = null!;
    [Inject] private IMmaStore Store { get; set; } = null!;

    /// <summary>
    /// Identifies the study to show. Refresh looks it up again on every call, and the gate built in
    /// OnInitialized reads it through a lambda, so a new Id is picked up without rebuilding the
    /// gate.
    /// </summary>
    [Parameter] public Guid Id { get; set; }

    // Maps catalog category name → CSS colour variable.
    private static string CategoryBgColor(string? category) => category switch
    {
        "Glavno delo" => "var(--c-main)",
        "Pomožno"     => "var(--c-aux)",
        "Motnje"      => "var(--c-dist)",
        "Osebno"      => "var(--c-pers)",
        null          => "var(--ink-mut)",
        _             => "#00897B",
    };

    /// <summary>
    /// Text colour paired with CategoryBgColor. Only "Osebno" gets the dark ink variable; every
    /// other value, including null and unknown names, gets white. Tiles set both colours as CSS
    /// custom properties, so a new background entry needs a matching foreground decision here.
    /// </summary>
    private static string CategoryFgColor(string? category) =>
        category == "Osebno" ? "var(--ink)" : "#ffffff";

    // ── Fields ─────────────────────────────────────────────────────────────────

    private MmaStudy? _study;
    /// <summary>
    /// Statistics from the last Refresh, either for the whole study or for the point chosen in the
    /// results filter. These feed _rows.
    /// </summary>
    private IReadOnlyList<MmaActivityResult> _results = [];
    /// <summary>
    /// Table rows for the results tab, formatted once per Refresh so that rendering only reads
    /// strings and numbers.
    /// </summary>
    private List<ResultRow> _rows = [];
    /// <summary>
    /// Starts on the 95% entry. The static list is initialized before any instance exists, so
    /// indexing it here is valid. Refresh then replaces this value with the study's stored level.
    /// </summary>
    private ConfOption _selectedConf = _confOptions[1];
    /// <summary>
    /// Results filter. Null means all points; otherwise the id of one point whose observations
    /// alone are counted and analysed.
    /// </summary>
    private Guid? _rezultatiPointId;
    private string _newActivity = "";
    private string _newPoint = "";
    /// <summary>
    /// Target absolute half-width in percent. Refresh divides it by 100, so the default 2.0 asks
    /// for ±0.02 on a proportion.
    /// </summary>
    private double _targetPct = 2.0;
    /// <summary>
    /// Tab index for the DxTabs binding, kept here so the chosen tab survives re-renders.
    /// </summary>
    private int _activeTabIndex;
    /// <summary>
    /// Category name that filters the tile grid. Null shows every activity.
    /// </summary>
    private string? _selectedCategory;
    /// <summary>
    /// Id of the newest observation after a recording or undo. It anchors the small MediaButton
    /// next to Undo and is null when the study has no observations.
    /// </summary>
    private Guid? _lastObservationId;
    /// <summary>
    /// Activity ids whose tiles briefly carry the "flash" class. RecordObservation adds an id and
    /// removes it about 350 ms later.
    /// </summary>
    private HashSet<Guid> _flashingTiles = [];
    /// <summary>
    /// Snapshot list of the study's activities that backs the categorization grid. It is rebuilt on
    /// each Refresh.
    /// </summary>
    private IReadOnlyList<MmaActivity> _activityData = [];
    /// <summary>
    /// Switches the results tab between the per-activity table (false) and the per-category grid
    /// (true).
    /// </summary>
    private bool _showCategoryResults;
    private CategoryDimension _resultsDim = CategoryDimension.M;
    /// <summary>
    /// Category results for _resultsDim. They are recomputed by RefreshCategoryRows on each Refresh
    /// and whenever the view or dimension chip changes.
    /// </summary>
    private IReadOnlyList<MmaCategoryResult> _categoryRows = [];
    /// <summary>
    /// Order of the dimension chips in the category results view. ResultsDimLabel supplies each
    /// chip's text.
    /// </summary>
    private static readonly CategoryDimension[] _resultsDims =
        [CategoryDimension.M, CategoryDimension.B,
         CategoryDimension.A, CategoryDimension.V, CategoryDimension.Custom];

    // Slider state
    private int _activePointIdx;
    /// <summary>
    /// Selected circuit. Refresh keeps it pointing at an existing circuit whenever the study has
    /// any, and sets it to null when there are none; null makes the slider show every station.
    /// </summary>
    private Guid? _activeCircuitId;
    /// <summary>
    /// Round counter used when no circuit is selected. GetActiveRound also falls back to it for a
    /// circuit that has no entry in _roundByCircuit yet.
    /// </summary>
    private int _round = 1;
    // Points covered in the current round of interleaved recording.
    // Cleared when the round completes (all points covered).
    private HashSet<Guid> _coveredPointIds = [];
    // Per-circuit round counter: circuitId → current round (1-based).
    // Populated lazily; missing entry means round 1.
    private Dictionary<Guid, int> _roundByCircuit = [];
    /// <summary>
    /// Circuit whose stop list is expanded in settings. Only one can be open, and clicking the same
    /// circuit again closes it.
    /// </summary>
    private Guid? _editingCircuitId;
    /// <summary>
    /// Circuit whose name row is in rename mode, paired with _renameCircuitName as the text being
    /// edited.
    /// </summary>
    private Guid? _renamingCircuitId;
    private string _renameCircuitName = "";
    private string _newCircuitName = "";
    /// <summary>
    /// Point chosen in the "add station" select. There is a single value for whichever circuit is
    /// open in edit mode, and it is null until a real option is picked.
    /// </summary>
    private Guid? _addPointPickerId;

    // ── Slider JS interop ─────────────────────────────────────────────────────
    private ElementReference _sliderRef;
    /// <summary>
    /// Element id of the slider last observed from the non-first-render branch of
    /// OnAfterRenderAsync. It lets later renders skip observing the same element again.
    /// </summary>
    private string? _observedSliderId;
    /// <summary>
    /// Module imported from workplaceSlider.js on first render. It stays null if the import fails,
    /// and every JS call checks it before use.
    /// </summary>
    private IJSObjectReference? _module;
    /// <summary>
    /// Lets the JS module call OnActiveWorkplaceChanged on this instance. It is created once on
    /// first render and disposed in DisposeAsync.
    /// </summary>
    private DotNetObjectReference<MmaStudyView>? _dotNetRef;
    /// <summary>
    /// Set only after the first observe call succeeded. Scroll calls check it so that nothing is
    /// sent to the module before it is attached to the slider.
    /// </summary>
    private bool _jsReady;
    /// <summary>
    /// Assigned in OnInitialized, which Blazor runs before any render or event, so the
    /// null-forgiving initializer is never read as null.
    /// </summary>
    private RefreshGate _gate = null!;

    // ── Conf options ──────────────────────────────────────────────────────────

    private record ConfOption(string Label, MmaConfidenceLevel Level);
    /// <summary>
    /// The three confidence choices shown as chips. Matching against the study's stored level
    /// compares the Z values, not record equality.
    /// </summary>
    private static readonly List<ConfOption> _confOptions =
    [
        new("90%", MmaConfidenceLevel.P90),
        new("95%", MmaConfidenceLevel.P95),
        new("99%", MmaConfidenceLevel.P99),
    ];

    /// <summary>
    /// One preformatted results-table row. The fields, in order, are activity name, count, share in
    /// percent, ± half-width in percent, relative accuracy in percent or "—", required
    /// observations, and a ✓/✗ mark.
    /// </summary>
    private sealed record ResultRow(string Aktivnost, int Stevilo, string Delez, string Interval, string Rel, int NPotreben, string Ok);

    // ── Tour-derived ──────────────────────────────────────────────────────────

    /// <summary>Circuit shown on the slider; null when no named circuit is selected.</summary>
    private MmaCircuit? ActiveCircuit =>
        _study?.Circuits.FirstOrDefault(c => c.Id == _activeCircuitId);  // never auto-created; null = "All stations"

    /// <summary>Points in the active circuit. When no circuit is selected, shows all stations.</summary>
    private List<MmaObservationPoint> ActiveCircuitPoints
    {
        // Looks each id in the circuit up in the study's points, keeping the circuit's order and
        // dropping ids that no longer match a point.
        get
        {
            // No study loaded means no slider cards and no active point.
            if (_study is null) return [];
            var circuit = ActiveCircuit;
            // With no circuit selected, the study's own point list is returned directly rather
            // than a filtered copy.
            if (circuit is null) return _study.Points;
            return circuit.PointIds
                .Select(pid => _study.Points.FirstOrDefault(p => p.Id == pid))
                .Where(p => p is not null)
                .Select(p => p!)
                .ToList();
        }
    }

    /// <summary>The point currently shown on the slider. Null when the circuit has no points.</summary>
    private MmaObservationPoint? ActivePoint
    {
        // Recomputes the circuit list on every access, so each read of ActivePoint repeats the
        // lookup in ActiveCircuitPoints.
        get
        {
            var pts = ActiveCircuitPoints;
            // Guards against an index left over from a longer list. For example, index 3 with only
            // 2 points yields null instead of throwing.
            if (pts.Count == 0 || _activePointIdx >= pts.Count) return null;
            return pts[_activePointIdx];
        }
    }

    /// <summary>Current round counter for interleaved recording. Per-circuit.</summary>
    private int GetActiveRound() =>
        _activeCircuitId.HasValue && _roundByCircuit.TryGetValue(_activeCircuitId.Value, out var r)
            ? r
            : _round;

    /// <summary>Increment round counter for the active circuit.</summary>
    private void IncrementActiveRound()
    {
        // With a circuit selected, only that circuit's counter advances. Otherwise the shared
        // _round advances.
        if (_activeCircuitId.HasValue)
        {
            // A missing entry counts as 1, so the first completed round on a circuit stores 2.
            var current = _roundByCircuit.GetValueOrDefault(_activeCircuitId.Value, 1);
            _roundByCircuit[_activeCircuitId.Value] = current + 1;
        }
        else
        {
            _round++;
        }
    }

    /// <summary>
    /// The confidence chips assign this property. The setter persists the level and refreshes, so
    /// the results table and required counts follow the new Z value.
    /// </summary>
    private ConfOption SelectedConf
    {
        get => _selectedConf;
        // Before a study is loaded, only the local choice changes; Refresh later overwrites it
        // with the stored level.
        set
        {
            _selectedConf = value;
            if (_study is not null)
            {
                // The store is written first so that the Refresh that follows restores
                // _selectedConf from the persisted value, not from this local assignment.
                Store.SetConfidence(_study.Id, value.Level);
                Refresh();
            }
        }
    }

    /// <summary>
    /// The target-accuracy input assigns this through OnTargetPctChange. The new value is kept only
    /// in this component, and Refresh recomputes the required counts from it.
    /// </summary>
    private double TargetPct
    {
        get => _targetPct;
        set
        {
            _targetPct = value;
            Refresh();
        }
    }

    /// <summary>
    /// The results point-filter chips assign this. The Refresh in the setter switches _results
    /// between per-point and global statistics and changes the observation count that is compared
    /// against.
    /// </summary>
    private Guid? RezultatiPointId
    {
        get => _rezultatiPointId;
        set
        {
            _rezultatiPointId = value;
            Refresh();
        }
    }

    /// <summary>Rename the active circuit and persist.</summary>
    private void ConfirmRenameCircuit(Guid circuitId)
    {
        // A blank name returns before anything is cleared, so the row stays in rename mode with
        // its text. The stored name is trimmed.
        if (_study is null || string.IsNullOrWhiteSpace(_renameCircuitName)) return;
        Store.RenameCircuit(_study.Id, circuitId, _renameCircuitName.Trim());
        _renamingCircuitId = null;
        _renameCircuitName = "";
        Refresh();
    }

    /// <summary>Cancel circuit rename.</summary>
    private void CancelRenameCircuit()
    {
        // Leaves the stored name untouched. Clearing the id switches the row back to display mode
        // on the next render.
        _renamingCircuitId = null;
        _renameCircuitName = "";
    }

    // ── Lifecycle ──────────────────────────────────────────────────────────────

    protected override void OnInitialized()
    {
        // Re-renders when the language changes. DisposeAsync removes this handler so the service
        // does not keep calling into a disposed component.
        Loc.Changed += OnLocChanged;
        // The gate receives the store events, the current Id through a lambda, an always-true
        // predicate and a callback. The callback reloads from the store and re-renders, and
        // InvokeAsync runs it on the component's dispatcher so it can be started from outside the
        // render path.
        _gate = new RefreshGate(Events, () => Id, () => true,
            () => InvokeAsync(() => { Refresh(); StateHasChanged(); }));
    }

    /// <summary>
    /// InvokeAsync is needed because the Changed event may be raised outside the component's
    /// dispatcher.
    /// </summary>
    private void OnLocChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Teardown runs in this order: the language handler, the gate, the JS observer and module,
    /// then the .NET reference. The module must still be alive for the unobserve call.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        Loc.Changed -= OnLocChanged;
        // The null-conditional covers disposal of a component whose OnInitialized never ran.
        _gate?.Dispose();
        if (_module is not null)
        {
            try
            {
                // Detaches the slider observer before the module is disposed. Both calls may fail
                // when the browser connection is already gone, and those failures are swallowed.
                await _module.InvokeVoidAsync("unobserve", _sliderRef);
                await _module.DisposeAsync();
            }
            catch (JSException) { /* circuit already disconnected */ }
            catch (JSDisconnectedException) { /* circuit already disconnected */ }
        }
        // Disposed last, after unobserve, so the JS side stops calling back before the reference
        // becomes invalid.
        _dotNetRef?.Dispose();
    }

    /// <summary>
    /// Runs on first load and whenever the parent passes parameters again, including a new Id.
    /// </summary>
    protected override void OnParametersSet() => Refresh();

    /// <summary>
    /// JS interop is only possible after rendering, and _sliderRef is only filled in once the
    /// slider element has been rendered.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            // Starts the "mma" demo tour the first time this view is shown, before the slider
            // module is loaded.
            Tour.StartIfFirst("mma");
            try
            {
                // Loads the slider module from the UI library's static content path. A failure
                // leaves _module null and _jsReady false, so later scroll calls are skipped.
                _module = await JS.InvokeAsync<IJSObjectReference>("import",
                    "./_content/CyteMex.UI/workplaceSlider.js");
                // Passed to observe so the module can call OnActiveWorkplaceChanged back on this
                // instance.
                _dotNetRef = DotNetObjectReference.Create(this);

                // When the study has no points, the slider element is not rendered and _sliderRef
                // is still the default. The else branch below observes the real element once it
                // exists.
                await _module.InvokeVoidAsync("observe", _sliderRef, _dotNetRef);
                // Marks the module as usable only after observe succeeded.
                _jsReady = true;
                // Scroll to active point on first render
                if (ActiveCircuitPoints.Count > 0)
                    await _module.InvokeVoidAsync("scrollToIndex", _sliderRef, _activePointIdx);
            }
            catch (JSException) { /* circuit already disconnected */ }
        }
        // A study opened without points renders its slider later: observe the slider once it exists.
        else if (_jsReady && _module is not null && _sliderRef.Id is not null && _sliderRef.Id != _observedSliderId)
        {
            // Remembering the id means each new slider element gets one observe call here, and
            // later renders of the same element do nothing.
            _observedSliderId = _sliderRef.Id;
            try { await _module.InvokeVoidAsync("observe", _sliderRef, _dotNetRef); }
            catch (JSException) { /* circuit already disconnected */ }
        }
    }

    /// <summary>
    /// Called from workplaceSlider.js when the scroll position settles on a card. JS-invoked
    /// methods do not trigger a render by themselves, hence the explicit StateHasChanged.
    /// </summary>
    [JSInvokable]
    public Task OnActiveWorkplaceChanged(int index)
    {
        // Client already updated scroll position before calling back;
        // only react if the index actually changed to avoid double-scroll.
        if (index == _activePointIdx) return Task.CompletedTask;

        // The index is checked against the current circuit's list, because the JS side may report
        // a card position from before the list changed.
        var pts = ActiveCircuitPoints;
        if (_study is null || index < 0 || index >= pts.Count)
            return Task.CompletedTask;

        // Only the index is updated; no scrollToIndex is sent back, since the slider is already
        // showing this card.
        _activePointIdx = index;
        StateHasChanged();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Reloads the study and rebuilds all derived view state. Every store-changing action and every
    /// setter that affects statistics calls it. Callers that render afterwards rely on it to keep
    /// the active circuit valid and the slider index in range.
    /// </summary>
    private void Refresh()
    {
        // A null result leaves every other field as it was. Rendering then shows the not-found
        // message, because each render method checks _study first.
        _study = Store.GetStudy(Id);
        if (_study is null)
        {
            return;
        }

        // Restore persisted confidence level
        _selectedConf = _confOptions
            .FirstOrDefault(c => c.Level.Z == _study.Confidence.Z)
            ?? _confOptions[1];

        // Preserve active circuit across refreshes; fall back to first circuit when context is gone.
        // Keep null when the study has no named circuits — null means "All stations".
        if (_study.Circuits.Count > 0 && (!_activeCircuitId.HasValue ||
            !_study.Circuits.Any(c => c.Id == _activeCircuitId.Value)))
            _activeCircuitId = _study.Circuits[0].Id;
        else if (_study.Circuits.Count == 0)
            _activeCircuitId = null;

        // Clamp circuit index
        var pts = ActiveCircuitPoints;
        // An out-of-range index restarts at the first point instead of moving to the last one.
        // With 3 points at index 2, removing one leaves 2 points and the index becomes 0. An empty
        // list leaves the index alone, and ActivePoint then returns null.
        if (pts.Count > 0 && _activePointIdx >= pts.Count)
            _activePointIdx = 0;

        // Statistics for the point filter if one is set, otherwise for the whole study.
        _results = _rezultatiPointId.HasValue
            ? MmaStatistics.ComputeForPoint(_study, _rezultatiPointId.Value)
            : MmaStatistics.ComputeGlobal(_study);

        // Converts the percent setting into an absolute proportion, so 2.0 becomes 0.02.
        var tPct = _targetPct / 100.0;
        // Observation count matching the same scope as _results, so the ✓ check compares like with
        // like.
        var nObs = _rezultatiPointId.HasValue
            ? _study.Observations.Count(o => o.ObservationPointId == _rezultatiPointId.Value)
            : _study.Observations.Count;
        _rows = _results.Select(r =>
            {
                // Proportions of exactly 0 or 1 get a requirement of 0, and such rows always show
                // ✗. Otherwise the required count comes from the proportion, the study's
                // confidence and tPct.
                int req = r.Proportion > 0 && r.Proportion < 1
                    ? MmaStatistics.RequiredObservationsForAbsoluteTarget(r.Proportion, _study.Confidence, tPct)
                    : 0;
                // The requirement is compared with the observation count of the filtered point,
                // or of the whole study when no point filter is set.
                bool ok = req > 0 && nObs >= req;
                // The percentages use the current culture's number format: 0.2534 shows as 25.3,
                // and a half-width of 0.0123 shows as 1.23. A missing relative accuracy is shown
                // as "—".
                return new ResultRow(
                    r.Name,
                    r.Count,
                    (r.Proportion * 100).ToString("F1"),
                    (r.AbsoluteHalfWidth * 100).ToString("F2"),
                    r.RelativeAccuracy is { } rel ? (rel * 100).ToString("F1") : "—",
                    req,
                    ok ? "✓" : "✗"
                );
            }).ToList();

        // Populate activity grid data
        _activityData = _study.Activities.ToList();
        // Category rows are rebuilt on every Refresh, even while the per-activity view is shown,
        // so switching views never shows stale numbers.
        RefreshCategoryRows();
    }

    private void RefreshCategoryRows()
    {
        // Uses the category catalog and the currently chosen dimension. No study gives an empty
        // result, which the results tab shows as the no-observations hint.
        _categoryRows = _study is null
            ? Array.Empty<MmaCategoryResult>()
            : MmaStatistics.ComputeByCategory(_study, CategoryStore.GetCatalog(), _resultsDim);
    }

    /// <summary>Count for a tile: scoped to current circuit point when circuit active, else study-level total.</summary>
    private int CountFor(Guid actId)
    {
        // Tile counts follow the slider. With an active point, only that point's observations of
        // the activity are counted; without one, the whole study's are.
        if (_study is null) return 0;
        var pt = ActivePoint;
        if (pt is not null)
            return _study.Observations.Count(o => o.ActivityId == actId && o.ObservationPointId == pt.Id);
        return _study.Observations.Count(o => o.ActivityId == actId);
    }

    // ── Actions ────────────────────────────────────────────────────────────────

    private async Task RecordObservation(Guid activityId)
    {
        // Without a study, nothing is recorded and no tile flashes.
        if (_study is null)
        {
            return;
        }

        // Check cap before recording
        if (Limits.RecordsFull(_study.Observations.Count))
        {
            ActLog.Log("cap", "records:mma");
            await ShowCapNotice();
            return;
        }

        // Logged only after the cap check passed.
        ActLog.LogRecording("mma");

        var pt = ActivePoint;
        // When the active circuit or the study has no points, a default point is created instead
        // of dropping the tap.
        if (pt is null)
        {
            // Study or active circuit has no points (legacy study before circuit migration added a default circuit).
            // Create a default point and retry recording: better UX than silent observation loss.
            var defaultPoint = Store.AddPoint(_study.Id, Loc["mma.defaultPoint"]);
            // Joins the new point to the active circuit when there is one, so that after Refresh
            // the circuit's slider list contains it.
            if (_activeCircuitId is { } emptyCircuitId)
                Store.AddPointToCircuit(_study.Id, emptyCircuitId, defaultPoint.Id);
            // Refresh picks up the new point, and ActiveCircuitPoints, read below, then includes
            // it.
            Refresh();
            pt = defaultPoint;
            // The newly created point becomes the only or first entry, so the slider index points
            // at it.
            _activePointIdx = 0;
        }

        var ptId = pt.Id;

        // Obhod recordings carry a round number and circuit and update coverage. Other modes store
        // only the activity and the point.
        if (_study.RecordingMode == MmaRecordingMode.Obhod)
        {
            var circuitId = _activeCircuitId;
            // Read before the store call, so a recording that completes the round is still stored
            // with the round it belongs to.
            var roundNo = GetActiveRound();
            // Taken before recording, so the completion check below uses the stop count of the
            // circuit this recording belongs to.
            var circuitPoints = ActiveCircuitPoints;

            // circuitId is null when no circuit is selected; the call passes that through
            // unchanged.
            Store.RecordObservation(_study.Id, activityId, ptId, roundNo, circuitId);

            // Track section coverage: which circuit zones have been hit this round
            _coveredPointIds.Add(ptId);
            // A set counts distinct points, so repeated taps at one station add nothing. With 3
            // stations, recording at A, A, B leaves coverage at 2; a tap at C reaches 3 ≥ 3, which
            // completes the round.
            if (_coveredPointIds.Count >= circuitPoints.Count)
            {
                // Round complete: advance this circuit's round counter, reset slider + coverage
                IncrementActiveRound();
                // Coverage restarts empty and the slider returns to the first station for the next
                // round.
                _coveredPointIds.Clear();
                _activePointIdx = 0;

                // A single-point circuit never moves, so no scroll is sent.
                if (_jsReady && _module is not null && circuitPoints.Count > 1)
                    await _module.InvokeVoidAsync("scrollToIndex", _sliderRef, 0);
            }
            else if (_study.AutoAdvance)
            {
                // Advance to the next point in the circuit, wrapping at the end
                _activePointIdx = (_activePointIdx + 1) % circuitPoints.Count;

                if (_jsReady && _module is not null)
                    await _module.InvokeVoidAsync("scrollToIndex", _sliderRef, _activePointIdx);
            }
        }
        else
        {
            // Free recording: no round or circuit is stored and coverage is not touched.
            Store.RecordObservation(_study.Id, activityId, ptId);
        }

        // Reloads so that tile counts, the N badge and the results reflect the new observation.
        Refresh();

        // Track last observation for MediaButton anchor
        if (_study is { Observations.Count: > 0 })
            _lastObservationId = _study.Observations[^1].Id;

        // Flash
        _flashingTiles.Add(activityId);
        StateHasChanged();
        await Task.Delay(350);
        _flashingTiles.Remove(activityId);
    }

    private void SetActiveCircuit(Guid circuitId)
    {
        // Selecting the current circuit again returns early, which keeps its coverage and slider
        // position.
        if (_activeCircuitId == circuitId) return;
        _activeCircuitId = circuitId;
        // Coverage belongs to one circuit's round, so switching circuits restarts both the slider
        // position and the covered set. Round counters are kept per circuit.
        _activePointIdx = 0;
        _coveredPointIds.Clear();
    }

    private void AddNewCircuit()
    {
        // Blank names are ignored; stored names are trimmed and the input is cleared on success.
        if (_study is null || string.IsNullOrWhiteSpace(_newCircuitName)) return;
        Store.AddCircuit(_study.Id, _newCircuitName.Trim());
        _newCircuitName = "";
        Refresh();
    }

    /// <summary>
    /// Puts one circuit row into rename mode with its current name preloaded in the text box.
    /// </summary>
    private void StartRenameCircuit(Guid circuitId, string currentName)
    {
        _renamingCircuitId = circuitId;
        _renameCircuitName = currentName;
    }

    private void ToggleEditCircuit(Guid circuitId)
    {
        // Clicking the open circuit closes it; clicking another opens that one instead.
        _editingCircuitId = _editingCircuitId == circuitId ? null : circuitId;
        // The picker is shared across circuits, so a point picked for one circuit must not carry
        // over to another.
        _addPointPickerId = null;
    }

    private void DeleteCircuitAction(Guid circuitId)
    {
        if (_study is null) return;
        // The store is changed first. Local selection state is cleared only if it referred to the
        // deleted circuit, and Refresh then chooses the first remaining circuit if any exist.
        Store.DeleteCircuit(_study.Id, circuitId);
        if (_activeCircuitId == circuitId)
        {
            _activeCircuitId = null;
            _activePointIdx = 0;
            _coveredPointIds.Clear();
        }
        // Closes the stop editor if it was open for the deleted circuit.
        if (_editingCircuitId == circuitId) _editingCircuitId = null;
        Refresh();
    }

    private void MovePointInCircuitAction(Guid circuitId, Guid pointId, int delta)
    {
        if (_study is null) return;
        // delta is −1 for the up arrow and +1 for the down arrow. The buttons at the ends of the
        // list are disabled in the settings render.
        Store.MovePointInCircuit(_study.Id, circuitId, pointId, delta);
        Refresh();
    }

    private void RemovePointFromCircuitAction(Guid circuitId, Guid pointId)
    {
        if (_study is null) return;
        // Refresh afterwards may reset the slider index to 0 if the active circuit became shorter
        // than the current position.
        Store.RemovePointFromCircuit(_study.Id, circuitId, pointId);
        Refresh();
    }

    private void AddPointToCircuitAction(Guid circuitId)
    {
        // Needs a real pick; the Add button is disabled until the select holds a valid point id.
        if (_study is null || _addPointPickerId is null) return;
        Store.AddPointToCircuit(_study.Id, circuitId, _addPointPickerId.Value);
        // Cleared after adding so the Add button is disabled again for the next pick.
        _addPointPickerId = null;
        Refresh();
    }

    private void ToggleAutoAdvance()
    {
        if (_study is null) return;
        // Flips the persisted flag on the study; RecordObservation reads it from the study after
        // Refresh.
        Store.SetAutoAdvance(_study.Id, !_study.AutoAdvance);
        Refresh();
    }

    private async Task PrevPoint()
    {
        var pts = ActiveCircuitPoints;
        if (_study is null || pts.Count <= 1) return;
        // Wraps backwards. With 4 points, index 0 goes to (0 − 1 + 4) % 4 = 3. Lists of one or no
        // points are left alone.
        _activePointIdx = (_activePointIdx - 1 + pts.Count) % pts.Count;
        await ScrollToActive();
    }

    private async Task NextPoint()
    {
        var pts = ActiveCircuitPoints;
        if (_study is null || pts.Count <= 1) return;
        // Wraps forwards. With 4 points, index 3 goes to 0.
        _activePointIdx = (_activePointIdx + 1) % pts.Count;
        await ScrollToActive();
    }

    private async Task ScrollToActive()
    {
        // Skipped until the module is attached. A JS failure is ignored because the index has
        // already changed and the next render shows the new point.
        if (_jsReady && _module is not null)
        {
            try { await _module.InvokeVoidAsync("scrollToIndex", _sliderRef, _activePointIdx); }
            catch (JSException) { /* ignore */ }
        }
    }

    private void SetRecordingMode(MmaRecordingMode mode)
    {
        if (_study is null) return;
        // Changing mode restarts every round counter, the coverage set and the slider position, so
        // a new Obhod session starts at round 1 on the first station.
        Store.SetRecordingMode(_study.Id, mode);
        _activePointIdx = 0;
        _round = 1;
        _roundByCircuit.Clear();
        _coveredPointIds.Clear();
        Refresh();
    }

    private void Undo()
    {
        if (_study is null)
        {
            return;
        }

        // Removes the last observation in the store. Coverage and round counters are not rolled
        // back.
        Store.UndoLast(_study.Id);
        Refresh();
        // The pattern covers both a study that disappeared on reload and one left with no
        // observations; either way the anchor is cleared.
        _lastObservationId = _study is { Observations.Count: > 0 }
            ? _study.Observations[^1].Id
            : null;
    }

    private void AddActivity()
    {
        if (_study is null || string.IsNullOrWhiteSpace(_newActivity))
        {
            return;
        }

        // The name is trimmed, and the input is cleared only after a successful add.
        Store.AddActivity(_study.Id, _newActivity.Trim());
        _newActivity = "";
        Refresh();
    }

    private void AddPoint()
    {
        if (_study is null || string.IsNullOrWhiteSpace(_newPoint))
        {
            return;
        }

        // Adds a standalone point. It joins no circuit until it is added in the circuit editor.
        Store.AddPoint(_study.Id, _newPoint.Trim());
        _newPoint = "";
        Refresh();
    }

    private void OnTagChanged(Guid activityId, CategoryDimension dim, Guid? categoryId)
    {
        if (_study is null)
        {
            return;
        }

        // categoryId comes from the combo box for this activity and dimension; a null value is
        // passed on unchanged.
        Store.SetActivityTag(_study.Id, activityId, dim, categoryId);
        Refresh();
    }

    /// <summary>
    /// Chip labels for the category results. The four fixed dimensions show their letter, Custom is
    /// localized, and any other value falls back to its enum name.
    /// </summary>
    private string ResultsDimLabel(CategoryDimension dim) => dim switch
    {
        CategoryDimension.M   => "M",
        CategoryDimension.B    => "B",
        CategoryDimension.A   => "A",
        CategoryDimension.V   => "V",
        CategoryDimension.Custom => Loc["mma.custom"],
        _                        => dim.ToString(),
    };

    private void OnTargetPctChange(ChangeEventArgs e)
    {
        // Number inputs post their value in a culture-neutral format, hence invariant parsing.
        // Unparseable text leaves the target unchanged. The input's min, max and step attributes
        // are the only bounds applied.
        if (double.TryParse(e.Value?.ToString(), System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out var v))
            TargetPct = v;
    }

    // ── Rendering ──────────────────────────────────────────────────────────────

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // A missing study renders only the not-found message, and none of the tabs or JS-dependent
        // markup.
        if (_study is null)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "mma-container");
            builder.OpenElement(2, "p");
            builder.AddContent(3, Loc["mma.notFound"]);
            builder.CloseElement();
            builder.CloseElement();
            return;
        }

        // Sequence numbers are fixed per source position so Blazor's diff can match frames between
        // renders. The not-found branch uses 0–3 and the normal layout continues from 4.
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "sdd-shell");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "mma-study-head");
        // Back link to the study list at the root path.
        builder.OpenComponent<BackButton>(8);
        builder.AddComponentParameter(9, "Label", Loc["mma.backToList"]);
        builder.AddComponentParameter(10, "Href", "/");
        builder.CloseComponent();
        builder.OpenElement(11, "h2");
        builder.AddAttribute(12, "class", "mma-study-head-name");
        // The full name is also set as the title, so hovering shows it even if the heading is
        // visually shortened.
        builder.AddAttribute(13, "title", _study.Name);
        builder.AddContent(14, _study.Name);
        builder.CloseElement();
        builder.OpenElement(15, "span");
        builder.AddAttribute(16, "class", "mma-n-badge");
        builder.AddAttribute(17, "aria-label", Loc.F("mma.nObs", _study.Observations.Count));
        // A non-breaking space keeps "N" and the count together on one line.
        builder.AddContent(18, "N\u00A0");
        builder.AddContent(19, _study.Observations.Count);
        builder.CloseElement();
        // Study-level media button. The smaller one in the recording tab is anchored to a single
        // observation instead.
        builder.OpenComponent<MediaButton>(20);
        builder.AddComponentParameter(21, "Method", MediaMethod.Mma);
        builder.AddComponentParameter(22, "AnalysisId", Id);
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenComponent<DxTabs>(23);
        // AllTabs asks DxTabs to render every page's content, not just the active page's.
        builder.AddComponentParameter(24, "RenderMode", TabsRenderMode.AllTabs);
        builder.AddComponentParameter(25, "CssClass", "sdd-dxtabs");
        builder.AddComponentParameter(26, "ActiveTabIndex", _activeTabIndex);
        // Two-way binding by hand: the callback stores the chosen index, and the next render feeds
        // it back as ActiveTabIndex.
        builder.AddComponentParameter(27, "ActiveTabIndexChanged",
            EventCallback.Factory.Create<int>(this, value => _activeTabIndex = value));
        // Each tab page receives its own RenderFragment. Those methods build separate fragments,
        // so their sequence numbers start at 0 again.
        builder.AddAttribute(28, "ChildContent", (RenderFragment)(tabs =>
        {
            tabs.OpenComponent<DxTabPage>(29);
            tabs.AddComponentParameter(30, "Text", Loc["mma.tabRecording"]);
            tabs.AddAttribute(31, "ChildContent", (RenderFragment)RenderRecordingTab);
            tabs.CloseComponent();

            tabs.OpenComponent<DxTabPage>(32);
            tabs.AddComponentParameter(33, "Text", Loc["mma.tabResults"]);
            tabs.AddAttribute(34, "ChildContent", (RenderFragment)RenderResultsTab);
            tabs.CloseComponent();

            tabs.OpenComponent<DxTabPage>(35);
            tabs.AddComponentParameter(36, "Text", Loc["mma.tabSettings"]);
            tabs.AddAttribute(37, "ChildContent", (RenderFragment)RenderSettingsTab);
            tabs.CloseComponent();

            tabs.OpenComponent<DxTabPage>(38);
            tabs.AddComponentParameter(39, "Text", Loc["media.gallery"]);
            // The media tab has no method of its own; it renders the gallery for this analysis
            // directly.
            tabs.AddAttribute(40, "ChildContent", (RenderFragment)(gallery =>
            {
                gallery.OpenComponent<MediaGallery>(41);
                gallery.AddComponentParameter(42, "Method", MediaMethod.Mma);
                gallery.AddComponentParameter(43, "AnalysisId", Id);
                gallery.CloseComponent();
            }));
            tabs.CloseComponent();
        }));
        builder.CloseComponent();

        builder.CloseElement();
    }

    /// <summary>
    /// Builds the recording tab: circuit chips in Obhod mode, the slider header, the point slider,
    /// category filter chips, activity tiles, and the undo row. Every figure shown comes from
    /// fields that Refresh and the action methods keep current.
    /// </summary>
    private void RenderRecordingTab(RenderTreeBuilder builder)
    {
        if (_study is null) return;

        // Obhod mode adds circuit chips, round and coverage information, and covered-station
        // checkmarks.
        var interleaved = _study.RecordingMode == MmaRecordingMode.Obhod;

        // Without points, the hint replaces the slider entirely, so _sliderRef stays unset until a
        // point exists.
        if (_study.Points.Count == 0)
        {
            builder.OpenElement(0, "p");
            builder.AddAttribute(1, "class", "mma-empty-hint");
            builder.AddContent(2, Loc["mma.addPointHint"]);
            builder.CloseElement();
        }
        else
        {
            // Circuit chips appear only in Obhod mode and only when named circuits exist. Without
            // them the slider shows all stations.
            if (interleaved && _study.Circuits.Count > 0)
            {
                builder.OpenElement(3, "div");
                builder.AddAttribute(4, "class", "mma-chip-row");
                builder.AddAttribute(5, "role", "group");
                builder.AddAttribute(6, "aria-label", Loc["mma.circuitPickAria"]);
                builder.AddAttribute(7, "style", "margin-bottom:0.5rem");
                foreach (var circuit in _study.Circuits)
                {
                    // Each chip's click selects its own circuit.
                    var circuitId = circuit.Id;
                    builder.OpenElement(8, "button");
                    // The trailing "active" class marks the circuit currently selected for the
                    // slider.
                    builder.AddAttribute(9, "class", "mma-chip " + (_activeCircuitId == circuitId ? "active" : ""));
                    builder.AddAttribute(10, "onclick",
                        EventCallback.Factory.Create<MouseEventArgs>(this, () => SetActiveCircuit(circuitId)));
                    builder.AddContent(11, circuit.Name);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            // The same list drives the header counts, the prev/next disabling and the cards, so
            // all three agree within one render.
            var points = ActiveCircuitPoints;

            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "mma-slider-header");
            if (interleaved)
            {
                // Without a named circuit, the Obhod label stands in for the circuit name.
                var circuitName = ActiveCircuit?.Name ?? Loc["mma.obhod"];
                var round = GetActiveRound();
                builder.OpenElement(14, "span");
                builder.AddAttribute(15, "class", "mma-slider-meta");
                builder.AddContent(16, circuitName);
                builder.AddContent(17, " \u00A0·\u00A0 ");
                builder.AddContent(18, Loc["mma.obhod"]);
                builder.AddContent(19, " ");
                builder.AddContent(20, round);
                // Inserted as markup, so the entities render as spaced middle dots.
                builder.AddMarkupContent(21, " &nbsp;&#183;&nbsp; ");
                builder.AddContent(22, Loc["mma.station"]);
                builder.AddContent(23, " ");
                // Shown 1-based, so index 0 reads "1/…".
                builder.AddContent(24, _activePointIdx + 1);
                builder.AddContent(25, "/");
                builder.AddContent(26, points.Count);
                builder.AddContent(27, " — ");
                builder.AddContent(28, ActivePoint?.Name ?? "—");
                builder.CloseElement();

                // The auto-advance chip shows its localized on/off state in both its text and its
                // aria-label.
                var onOff = _study.AutoAdvance ? Loc["mma.on"] : Loc["mma.off"];
                builder.OpenElement(29, "button");
                builder.AddAttribute(30, "class", "mma-chip");
                builder.AddAttribute(31, "style", "font-size:0.72rem;padding:0.15rem 0.5rem;margin-left:auto");
                builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleAutoAdvance));
                builder.AddAttribute(33, "aria-label", Loc.F("mma.autoAdvanceAria", onOff));
                builder.AddContent(34, Loc.F("mma.autoLabel", onOff));
                builder.CloseElement();

                var covered = _coveredPointIds.Count;
                var total = points.Count;
                // Coverage as a percentage. With 1 of 4 stations covered this is 25.0. An empty
                // list shows 0 rather than dividing by zero.
                var coveragePct = total > 0 ? (double)covered / total * 100 : 0;
                builder.OpenElement(35, "div");
                builder.AddAttribute(36, "class", "mma-slider-progress");
                builder.AddAttribute(37, "role", "progressbar");
                builder.AddAttribute(38, "aria-valuenow", covered);
                builder.AddAttribute(39, "aria-valuemin", "0");
                builder.AddAttribute(40, "aria-valuemax", total);
                builder.AddAttribute(41, "aria-label", Loc["mma.coverageAria"]);
                builder.OpenElement(42, "div");
                builder.AddAttribute(43, "class", "mma-slider-progress-fill");
                // Formatted with the invariant culture so the CSS width always uses a dot, such as
                // "width: 25.0%".
                builder.AddAttribute(44, "style",
                    "width: " + coveragePct.ToString("F1", System.Globalization.CultureInfo.InvariantCulture) + "%");
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                // Free mode shows the position and the point name, with no round or coverage.
                builder.OpenElement(45, "span");
                builder.AddAttribute(46, "class", "mma-slider-meta");
                builder.AddContent(47, Loc["mma.point"]);
                builder.AddContent(48, " ");
                builder.AddContent(49, _activePointIdx + 1);
                builder.AddContent(50, "/");
                builder.AddContent(51, points.Count);
                builder.CloseElement();
                builder.OpenElement(52, "span");
                builder.AddAttribute(53, "class", "mma-slider-place");
                builder.AddContent(54, ActivePoint?.Name ?? "—");
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(55, "div");
            builder.AddAttribute(56, "class", "mma-slider-wrapper");

            builder.OpenElement(57, "button");
            builder.AddAttribute(58, "class", "mma-slider-btn");
            builder.AddAttribute(59, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PrevPoint));
            // Prev and next are disabled when there is nothing to move to, matching the guards in
            // PrevPoint and NextPoint.
            builder.AddAttribute(60, "disabled", points.Count <= 1);
            builder.AddAttribute(61, "aria-label", Loc["mma.prevPoint"]);
            builder.AddMarkupContent(62, "&#8249;");
            builder.CloseElement();

            builder.OpenElement(63, "div");
            builder.AddAttribute(64, "class", "mma-slider-scroll");
            // Captures the scroll container for the JS module. Blazor fills the reference after
            // this render, which is when OnAfterRenderAsync uses it.
            builder.AddElementReferenceCapture(65, reference => _sliderRef = reference);
            // Every card in the loop reuses the same sequence numbers, which Blazor expects for
            // repeated content.
            for (var i = 0; i < points.Count; i++)
            {
                var point = points[i];
                var isActive = i == _activePointIdx;
                var isCovered = _coveredPointIds.Contains(point.Id);
                // Covered stations get a different accessible label built from the point name.
                var label = isCovered ? Loc.F("mma.coveredLabel", point.Name) : point.Name;
                builder.OpenElement(66, "div");
                builder.AddAttribute(67, "class", "wp-card " + (isActive ? "wp-card--active" : ""));
                builder.AddAttribute(68, "role", "button");
                // Only the active card is in the tab order; the others get -1.
                builder.AddAttribute(69, "tabindex", isActive ? "0" : "-1");
                builder.AddAttribute(70, "aria-label", label);
                builder.AddAttribute(71, "aria-pressed", isActive ? "true" : "false");
                // The visible checkmark appears only in Obhod mode, while the label above marks
                // any point found in the covered set.
                if (interleaved && isCovered)
                {
                    builder.AddMarkupContent(72, "<span class=\"wp-card-covered\" aria-hidden=\"true\">&#10003;</span>");
                }
                builder.OpenElement(73, "span");
                builder.AddAttribute(74, "class", "wp-card-name");
                builder.AddContent(75, point.Name);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(76, "button");
            builder.AddAttribute(77, "class", "mma-slider-btn");
            builder.AddAttribute(78, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NextPoint));
            builder.AddAttribute(79, "disabled", points.Count <= 1);
            builder.AddAttribute(80, "aria-label", Loc["mma.nextPoint"]);
            builder.AddMarkupContent(81, "&#8250;");
            builder.CloseElement();

            builder.CloseElement();
        }

        // Filter chips come from the distinct non-null Category values of the study's activities,
        // in the order they first appear.
        var categories = _study.Activities
            .Where(a => a.Category != null)
            .Select(a => a.Category)
            .Distinct()
            .ToList();

        // Without categorized activities, the chip row is left out and every tile is shown.
        if (categories.Count > 0)
        {
            builder.OpenElement(82, "div");
            builder.AddAttribute(83, "class", "mma-category-filter mma-chip-row");
            builder.AddAttribute(84, "role", "group");
            builder.AddAttribute(85, "aria-label", Loc["mma.categoryFilterAria"]);
            builder.OpenElement(86, "button");
            // The "all" chip is active when no category filter is set.
            builder.AddAttribute(87, "class", "mma-chip " + (_selectedCategory == null ? "active" : ""));
            builder.AddAttribute(88, "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => _selectedCategory = null));
            builder.AddContent(89, Loc["mma.all"]);
            builder.CloseElement();
            foreach (var catName in categories)
            {
                // A selected chip is filled with its category colour and gets white text; an
                // unselected one uses the colour only for its border and text.
                var color = CategoryBgColor(catName);
                var selected = _selectedCategory == catName;
                builder.OpenElement(90, "button");
                builder.AddAttribute(91, "class", "mma-chip mma-chip--cat " + (selected ? "active" : ""));
                builder.AddAttribute(92, "style", selected
                    ? $"background:{color};border-color:{color};color:#fff"
                    : "border-color:" + color + ";color:" + color);
                builder.AddAttribute(93, "onclick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => _selectedCategory = catName));
                builder.AddContent(94, catName);
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // Without a filter, the study's list is used as is; with one, a filtered copy is made.
        var visibleActivities = _selectedCategory == null
            ? _study.Activities
            : _study.Activities.Where(a => a.Category == _selectedCategory).ToList();

        // Checked after the filter chips are built, so an empty study still shows any chips (none,
        // in practice) and then the add-activity hint.
        if (_study.Activities.Count == 0)
        {
            builder.OpenElement(95, "p");
            builder.AddAttribute(96, "class", "mma-empty-hint");
            builder.AddContent(97, Loc["mma.addActivityHint"]);
            builder.CloseElement();
            return;
        }

        // The filter can leave nothing when the chosen category matches no activity.
        if (!visibleActivities.Any())
        {
            builder.OpenElement(98, "p");
            builder.AddAttribute(99, "class", "mma-empty-hint");
            builder.AddContent(100, Loc["mma.noActivitiesInCat"]);
            builder.CloseElement();
            return;
        }

        // One button tile per visible activity. Tapping a tile records an observation at the
        // active point.
        builder.OpenElement(101, "div");
        builder.AddAttribute(102, "class", "mma-tile-grid");
        foreach (var act in visibleActivities)
        {
            var activityId = act.Id;
            // The count follows the slider's active point; see CountFor.
            var count = CountFor(activityId);
            builder.OpenElement(103, "button");
            // The "flash" class is present only during the short window RecordObservation keeps
            // the id in _flashingTiles.
            builder.AddAttribute(104, "class", "mma-tile " + (_flashingTiles.Contains(activityId) ? "flash" : ""));
            // The tile's colours are passed as CSS custom properties, so the stylesheet decides
            // where they apply.
            builder.AddAttribute(105, "style",
                "--tile-bg:" + CategoryBgColor(act.Category) + ";--tile-fg:" + CategoryFgColor(act.Category));
            // Each tile captures its own activity id, so a click records that activity.
            builder.AddAttribute(106, "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => RecordObservation(activityId)));
            builder.AddAttribute(107, "title", act.Description);
            // The accessible name includes the scoped count, so screen readers hear the same
            // number the tile shows.
            builder.AddAttribute(108, "aria-label", act.Name + " — " + Loc.F("mma.nObs", count));
            builder.OpenElement(109, "span");
            builder.AddAttribute(110, "class", "mma-tile-name");
            builder.AddContent(111, act.Name);
            builder.CloseElement();
            builder.OpenElement(112, "span");
            builder.AddAttribute(113, "class", "mma-tile-count");
            // The count is a polite live region, so changes after a recording are announced in
            // full.
            builder.AddAttribute(114, "aria-live", "polite");
            builder.AddAttribute(115, "aria-atomic", "true");
            builder.AddContent(116, count);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        // The undo row sits below the tiles and always offers Undo.
        builder.OpenElement(117, "div");
        builder.AddAttribute(118, "class", "mma-undo-tablet");
        builder.OpenElement(119, "button");
        builder.AddAttribute(120, "class", "mma-undo-btn");
        builder.AddAttribute(121, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Undo));
        builder.AddContent(122, "↵ ");
        builder.AddContent(123, Loc["mma.undo"]);
        builder.CloseElement();
        // The observation media button appears only after a recording or undo has left a last
        // observation to anchor to.
        if (_lastObservationId is { } lastId)
        {
            builder.OpenComponent<MediaButton>(124);
            builder.AddComponentParameter(125, "Method", MediaMethod.Mma);
            builder.AddComponentParameter(126, "AnalysisId", Id);
            builder.AddComponentParameter(127, "Small", true);
            builder.AddComponentParameter(128, "AnchorKind", MediaAnchorKind.MmaObservation);
            builder.AddComponentParameter(129, "AnchorId", (Guid?)lastId);
            builder.CloseComponent();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Builds the results tab: summary totals, the point filter, the activity/category switch, and
    /// either the results table or the category grid. It reads only _rows and _categoryRows, which
    /// Refresh and RefreshCategoryRows prepare.
    /// </summary>
    private void RenderResultsTab(RenderTreeBuilder builder)
    {
        if (_study is null) return;

        // The summary always uses study-wide totals, even when a point filter narrows the table
        // below.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "mma-summary-strip");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "mma-summary-item");
        builder.OpenElement(4, "span");
        builder.AddAttribute(5, "class", "mma-eyebrow");
        builder.AddContent(6, Loc["mma.nTotal"]);
        builder.CloseElement();
        builder.OpenElement(7, "span");
        builder.AddAttribute(8, "class", "mma-summary-val");
        builder.AddContent(9, _study.Observations.Count);
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "mma-summary-item");
        builder.OpenElement(12, "span");
        builder.AddAttribute(13, "class", "mma-eyebrow");
        builder.AddContent(14, Loc["mma.activities"]);
        builder.CloseElement();
        builder.OpenElement(15, "span");
        builder.AddAttribute(16, "class", "mma-summary-val");
        builder.AddContent(17, _study.Activities.Count);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // The point filter is shown only when the study has points; choosing a chip goes through
        // RezultatiPointId, which refreshes.
        if (_study.Points.Count > 0)
        {
            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "mma-chip-row mma-chip-row--points");
            builder.AddAttribute(20, "role", "group");
            builder.AddAttribute(21, "aria-label", Loc["mma.pointFilterAria"]);
            builder.OpenElement(22, "button");
            // The "all" chip clears the filter back to study-wide statistics.
            builder.AddAttribute(23, "class", "mma-chip " + (!_rezultatiPointId.HasValue ? "active" : ""));
            builder.AddAttribute(24, "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => RezultatiPointId = null));
            builder.AddContent(25, Loc["mma.all"]);
            builder.CloseElement();
            foreach (var point in _study.Points)
            {
                var pointId = point.Id;
                builder.OpenElement(26, "button");
                builder.AddAttribute(27, "class", "mma-chip " + (_rezultatiPointId == pointId ? "active" : ""));
                builder.AddAttribute(28, "onclick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => RezultatiPointId = pointId));
                builder.AddContent(29, point.Name);
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // Switches between the per-activity table and the per-category grid.
        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "sdd-rezultati-controls");
        builder.OpenElement(32, "div");
        builder.AddAttribute(33, "class", "mma-chip-row");
        builder.AddAttribute(34, "role", "group");
        builder.AddAttribute(35, "aria-label", Loc["mma.resultsViewAria"]);
        builder.OpenElement(36, "button");
        builder.AddAttribute(37, "class", "mma-chip " + (!_showCategoryResults ? "active" : ""));
        builder.AddAttribute(38, "onclick",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => _showCategoryResults = false));
        builder.AddContent(39, Loc["mma.byActivity"]);
        builder.CloseElement();
        builder.OpenElement(40, "button");
        builder.AddAttribute(41, "class", "mma-chip " + (_showCategoryResults ? "active" : ""));
        // Turning on the category view recomputes its rows first, so the grid shows the current
        // dimension's figures.
        builder.AddAttribute(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
        {
            _showCategoryResults = true;
            RefreshCategoryRows();
        }));
        builder.AddContent(43, Loc["mma.byCategory"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Per-activity view: a table when rows exist, otherwise a hint explaining why there are
        // none.
        if (!_showCategoryResults)
        {
            // One row per statistics result, so an empty _rows means the statistics produced
            // nothing for the current scope.
            if (_rows.Count > 0)
            {
                builder.OpenElement(44, "div");
                builder.AddAttribute(45, "class", "mma-table-wrap");
                builder.OpenElement(46, "table");
                builder.AddAttribute(47, "class", "mma-results-table");
                builder.AddAttribute(48, "role", "table");

                builder.OpenElement(49, "thead");
                builder.OpenElement(50, "tr");
                // Header keys follow the order of the ResultRow fields.
                string[] headerKeys = ["mma.activity", "mma.count", "mma.share", "mma.plusMinus", "mma.rel", "mma.nRequired", "mma.ok"];
                for (var i = 0; i < headerKeys.Length; i++)
                {
                    builder.OpenElement(51, "th");
                    builder.AddAttribute(52, "scope", "col");
                    // Every column except the first, which holds the activity name, is styled as
                    // numeric.
                    if (i > 0)
                        builder.AddAttribute(53, "class", "num");
                    builder.AddContent(54, Loc[headerKeys[i]]);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(55, "tbody");
                // Rows are written in the order the statistics returned them.
                foreach (var row in _rows)
                {
                    builder.OpenElement(56, "tr");
                    builder.OpenElement(57, "td");
                    builder.AddContent(58, row.Aktivnost);
                    builder.CloseElement();
                    builder.OpenElement(59, "td");
                    builder.AddAttribute(60, "class", "num");
                    builder.AddContent(61, row.Stevilo);
                    builder.CloseElement();
                    builder.OpenElement(62, "td");
                    builder.AddAttribute(63, "class", "num");
                    builder.AddContent(64, row.Delez);
                    builder.CloseElement();
                    builder.OpenElement(65, "td");
                    builder.AddAttribute(66, "class", "num");
                    builder.AddContent(67, row.Interval);
                    builder.CloseElement();
                    builder.OpenElement(68, "td");
                    builder.AddAttribute(69, "class", "num");
                    builder.AddContent(70, row.Rel);
                    builder.CloseElement();
                    builder.OpenElement(71, "td");
                    builder.AddAttribute(72, "class", "num");
                    builder.AddContent(73, row.NPotreben);
                    builder.CloseElement();
                    builder.OpenElement(74, "td");
                    // The style is chosen by comparing with the ✓ mark that Refresh put into the
                    // row.
                    builder.AddAttribute(75, "class", "num " + (row.Ok == "✓" ? "mma-ok" : "mma-nok"));
                    builder.AddContent(76, row.Ok);
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();

                builder.CloseElement();
                builder.CloseElement();
                return;
            }

            // The hint distinguishes a study with no activities from one that has activities but
            // no results for the current scope.
            builder.OpenElement(77, "p");
            builder.AddAttribute(78, "class", "mma-empty-hint");
            builder.AddContent(79, _study.Activities.Count == 0 ? Loc["mma.noActivities"] : Loc["mma.noObservations"]);
            builder.CloseElement();
            return;
        }

        // Category view: dimension chips, then a grid of category results for the chosen
        // dimension.
        builder.OpenElement(80, "div");
        builder.AddAttribute(81, "class", "mma-chip-row");
        builder.AddAttribute(82, "role", "group");
        builder.AddAttribute(83, "aria-label", Loc["mma.dimAria"]);
        builder.AddAttribute(84, "style", "margin-bottom:0.5rem");
        foreach (var dim in _resultsDims)
        {
            // Copied into a local so each chip's lambda sets its own dimension.
            var dimension = dim;
            builder.OpenElement(85, "button");
            builder.AddAttribute(86, "class", "mma-chip " + (_resultsDim == dimension ? "active" : ""));
            // Changing the dimension recomputes the category rows immediately, before the
            // re-render that follows the click.
            builder.AddAttribute(87, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
            {
                _resultsDim = dimension;
                RefreshCategoryRows();
            }));
            builder.AddContent(88, ResultsDimLabel(dimension));
            builder.CloseElement();
        }
        builder.CloseElement();

        // An empty result, such as no activities tagged in this dimension, shows a hint instead of
        // an empty grid.
        if (_categoryRows.Count == 0)
        {
            builder.OpenElement(89, "p");
            builder.AddAttribute(90, "class", "mma-empty-hint");
            builder.AddContent(91, Loc["mma.noDimObs"]);
            builder.CloseElement();
            return;
        }

        builder.OpenComponent<DxGrid>(92);
        builder.AddComponentParameter(93, "Data", _categoryRows);
        builder.AddComponentParameter(94, "ShowAllRows", true);
        // Rows are keyed by their Code field, which is also the first column.
        builder.AddComponentParameter(95, "KeyFieldName", "Code");
        builder.AddAttribute(96, "Columns", (RenderFragment)(columns =>
        {
            columns.OpenComponent<DxGridDataColumn>(97);
            columns.AddComponentParameter(98, "FieldName", "Code");
            columns.AddComponentParameter(99, "Caption", Loc["mma.code"]);
            columns.CloseComponent();

            columns.OpenComponent<DxGridDataColumn>(100);
            columns.AddComponentParameter(101, "FieldName", "Count");
            columns.AddComponentParameter(102, "Caption", Loc["mma.count"]);
            columns.CloseComponent();

            columns.OpenComponent<DxGridDataColumn>(103);
            columns.AddComponentParameter(104, "Caption", Loc["mma.share"]);
            // The share column has no FieldName; the template formats the proportion itself, so
            // 0.125 shows as 12.5%.
            columns.AddAttribute(105, "CellDisplayTemplate",
                (RenderFragment<GridDataColumnCellDisplayTemplateContext>)(context => cell =>
                {
                    var result = (MmaCategoryResult)context.DataItem;
                    cell.AddContent(106, (result.Proportion * 100).ToString("F1"));
                    cell.AddMarkupContent(107, "%");
                }));
            columns.CloseComponent();

            columns.OpenComponent<DxGridDataColumn>(108);
            columns.AddComponentParameter(109, "Caption", Loc["mma.plusMinus"]);
            columns.AddAttribute(110, "CellDisplayTemplate",
                (RenderFragment<GridDataColumnCellDisplayTemplateContext>)(context => cell =>
                {
                    var result = (MmaCategoryResult)context.DataItem;
                    // The half-width in percentage points with two decimals, matching the
                    // per-activity table.
                    cell.AddContent(111, (result.AbsoluteHalfWidth * 100).ToString("F2"));
                }));
            columns.CloseComponent();

            columns.OpenComponent<DxGridDataColumn>(112);
            columns.AddComponentParameter(113, "Caption", Loc["mma.rel"]);
            columns.AddAttribute(114, "CellDisplayTemplate",
                (RenderFragment<GridDataColumnCellDisplayTemplateContext>)(context => cell =>
                {
                    var result = (MmaCategoryResult)context.DataItem;
                    // Categories without a relative accuracy show "—", as in the per-activity
                    // table.
                    cell.AddContent(115, result.RelativeAccuracy is { } rel ? (rel * 100).ToString("F1") : "—");
                }));
            columns.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Builds the settings tab: confidence, target accuracy, recording mode, circuit editing in
    /// Obhod mode, new activity and point inputs, the activity categorization grid, and the point
    /// list. Each control calls the matching action method, and those methods persist the change
    /// and refresh.
    /// </summary>
    private void RenderSettingsTab(RenderTreeBuilder builder)
    {
        if (_study is null) return;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "mma-settings-body");

        // Confidence level
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "mma-settings-group");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "mma-eyebrow");
        builder.AddContent(6, Loc["mma.confidence"]);
        builder.CloseElement();
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "mma-chip-row");
        builder.AddAttribute(9, "role", "group");
        builder.AddAttribute(10, "aria-label", Loc["mma.confidenceAria"]);
        // Each chip captures its own option, and assigning SelectedConf persists the level and
        // refreshes.
        foreach (var option in _confOptions)
        {
            var chosen = option;
            builder.OpenElement(11, "button");
            // The active chip is found by Z value, the same test Refresh uses to restore the
            // stored level.
            builder.AddAttribute(12, "class", "mma-chip " + (_selectedConf.Level.Z == chosen.Level.Z ? "active" : ""));
            builder.AddAttribute(13, "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectedConf = chosen));
            builder.AddContent(14, chosen.Label);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // Target accuracy
        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "mma-settings-group");
        builder.OpenElement(17, "label");
        builder.AddAttribute(18, "class", "mma-eyebrow");
        // Matches the input's id so that clicking the label focuses the input.
        builder.AddAttribute(19, "for", "target-pct");
        builder.AddContent(20, Loc["mma.targetAccuracy"]);
        builder.CloseElement();
        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "mma-input-row");
        builder.OpenElement(23, "input");
        builder.AddAttribute(24, "id", "target-pct");
        builder.AddAttribute(25, "type", "number");
        builder.AddAttribute(26, "class", "mma-input");
        // These attributes limit what the browser's number control offers; the handler itself
        // accepts any parsed value.
        builder.AddAttribute(27, "step", "0.5");
        builder.AddAttribute(28, "min", "0.5");
        builder.AddAttribute(29, "max", "20");
        builder.AddAttribute(30, "value", _targetPct);
        // Updates on change, not on each keystroke, so statistics are recomputed only when the
        // value is committed.
        builder.AddAttribute(31, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnTargetPctChange));
        builder.CloseElement();
        builder.AddMarkupContent(32, "<span class=\"mma-input-unit\">%</span>");
        builder.CloseElement();
        builder.CloseElement();

        // Recording mode
        builder.OpenElement(33, "div");
        builder.AddAttribute(34, "class", "mma-settings-group");
        builder.OpenElement(35, "div");
        builder.AddAttribute(36, "class", "mma-eyebrow");
        builder.AddContent(37, Loc["mma.recordingMode"]);
        builder.CloseElement();
        builder.OpenElement(38, "div");
        builder.AddAttribute(39, "class", "mma-chip-row");
        builder.AddAttribute(40, "role", "group");
        builder.AddAttribute(41, "aria-label", Loc["mma.recordingMode"]);
        builder.OpenElement(42, "button");
        // Clicking a mode chip, even the one already active, goes through SetRecordingMode, which
        // resets rounds, coverage and slider position.
        builder.AddAttribute(43, "class", "mma-chip " + (_study.RecordingMode == MmaRecordingMode.Prosto ? "active" : ""));
        builder.AddAttribute(44, "onclick",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => SetRecordingMode(MmaRecordingMode.Prosto)));
        builder.AddContent(45, Loc["mma.modeProsto"]);
        builder.CloseElement();
        builder.OpenElement(46, "button");
        builder.AddAttribute(47, "class", "mma-chip " + (_study.RecordingMode == MmaRecordingMode.Obhod ? "active" : ""));
        builder.AddAttribute(48, "onclick",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => SetRecordingMode(MmaRecordingMode.Obhod)));
        builder.AddContent(49, Loc["mma.obhod"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Circuits
        if (_study.RecordingMode == MmaRecordingMode.Obhod)
        {
            // Circuit management is shown only in Obhod mode, the mode in which circuits drive
            // recording.
            builder.OpenElement(50, "div");
            builder.AddAttribute(51, "class", "mma-settings-group");
            builder.OpenElement(52, "div");
            builder.AddAttribute(53, "class", "mma-eyebrow");
            builder.AddContent(54, Loc["mma.circuits"]);
            builder.CloseElement();

            // The list of existing circuits is left out when there are none; the new-circuit input
            // below is always shown.
            if (_study.Circuits.Count > 0)
            {
                builder.OpenElement(55, "ul");
                builder.AddAttribute(56, "class", "mma-item-list");
                foreach (var circuit in _study.Circuits)
                {
                    // A row can be in rename mode and have its stop editor open at the same time,
                    // since the two are tracked separately.
                    var isEditing = _editingCircuitId == circuit.Id;
                    var isRenaming = _renamingCircuitId == circuit.Id;

                    builder.OpenElement(57, "li");
                    builder.AddAttribute(58, "class", "mma-item-list-row");
                    builder.AddAttribute(59, "style", "flex-wrap:wrap;gap:0.25rem");
                    // Rename mode swaps the name and its buttons for a text box with confirm and
                    // cancel.
                    if (isRenaming)
                    {
                        builder.OpenElement(60, "input");
                        builder.AddAttribute(61, "type", "text");
                        builder.AddAttribute(62, "class", "mma-input");
                        builder.AddAttribute(63, "style", "flex:1;min-width:6rem");
                        builder.AddAttribute(64, "value", _renameCircuitName);
                        // Every keystroke updates the pending name, so confirming uses the latest
                        // text.
                        builder.AddAttribute(65, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this,
                            e => _renameCircuitName = e.Value?.ToString() ?? string.Empty));
                        builder.CloseElement();
                        builder.OpenElement(66, "button");
                        builder.AddAttribute(67, "class", "mma-btn mma-btn-primary");
                        builder.AddAttribute(68, "style", "padding:0.2rem 0.5rem");
                        builder.AddAttribute(69, "onclick",
                            EventCallback.Factory.Create<MouseEventArgs>(this, () => ConfirmRenameCircuit(circuit.Id)));
                        builder.AddContent(70, "✓");
                        builder.CloseElement();
                        builder.OpenElement(71, "button");
                        builder.AddAttribute(72, "class", "mma-btn");
                        builder.AddAttribute(73, "style", "padding:0.2rem 0.5rem");
                        builder.AddAttribute(74, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelRenameCircuit));
                        builder.AddContent(75, "✗");
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.OpenElement(76, "span");
                        builder.AddAttribute(77, "style", "flex:1");
                        builder.AddContent(78, circuit.Name);
                        builder.CloseElement();
                        builder.OpenElement(79, "button");
                        builder.AddAttribute(80, "class", "mma-btn");
                        builder.AddAttribute(81, "style", "padding:0.2rem 0.5rem");
                        builder.AddAttribute(82, "title", Loc["mma.rename"]);
                        builder.AddAttribute(83, "onclick",
                            EventCallback.Factory.Create<MouseEventArgs>(this, () => StartRenameCircuit(circuit.Id, circuit.Name)));
                        builder.AddContent(84, "✎");
                        builder.CloseElement();
                        builder.OpenElement(85, "button");
                        builder.AddAttribute(86, "class", "mma-btn " + (isEditing ? "active" : ""));
                        builder.AddAttribute(87, "style", "padding:0.2rem 0.5rem");
                        // The Edit button toggles this circuit's stop editor and clears any
                        // pending point pick.
                        builder.AddAttribute(88, "onclick",
                            EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleEditCircuit(circuit.Id)));
                        builder.AddContent(89, Loc["mma.edit"]);
                        builder.CloseElement();
                        builder.OpenElement(90, "button");
                        builder.AddAttribute(91, "class", "mma-btn");
                        builder.AddAttribute(92, "style", "padding:0.2rem 0.5rem;color:#c62828");
                        // Deletion happens immediately, with no confirmation step.
                        builder.AddAttribute(93, "onclick",
                            EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteCircuitAction(circuit.Id)));
                        builder.AddContent(94, Loc["mma.delete"]);
                        builder.CloseElement();
                    }
                    builder.CloseElement();

                    // The stop editor is rendered as an extra list item right after its circuit's
                    // row.
                    if (isEditing)
                    {
                        builder.OpenElement(95, "li");
                        builder.AddAttribute(96, "style", "padding:0.5rem 0.25rem;list-style:none;border-left:2px solid #e0e0e0;margin-left:0.5rem");

                        if (circuit.PointIds.Count > 0)
                        {
                            for (var k = 0; k < circuit.PointIds.Count; k++)
                            {
                                // position and stopPointId are per-iteration locals; the move and
                                // remove lambdas capture stopPointId, while a capture of k would
                                // see the loop's final value.
                                var position = k;
                                var stopPointId = circuit.PointIds[k];
                                var stop = _study.Points.FirstOrDefault(p => p.Id == stopPointId);
                                // Ids without a matching point are skipped but still count in the
                                // numbering and in the last-position check.
                                if (stop is null) continue;

                                builder.OpenElement(97, "div");
                                builder.AddAttribute(98, "class", "mma-item-list-row");
                                builder.AddAttribute(99, "style", "gap:0.25rem;margin-bottom:0.25rem");
                                builder.OpenElement(100, "span");
                                builder.AddAttribute(101, "style", "min-width:1.5rem;color:var(--ink-mut)");
                                builder.AddContent(102, position + 1);
                                builder.AddContent(103, ".");
                                builder.CloseElement();
                                builder.OpenElement(104, "span");
                                builder.AddAttribute(105, "style", "flex:1");
                                builder.AddContent(106, stop.Name);
                                builder.CloseElement();
                                builder.OpenElement(107, "button");
                                builder.AddAttribute(108, "class", "mma-btn");
                                builder.AddAttribute(109, "style", "padding:0.1rem 0.4rem");
                                builder.AddAttribute(110, "title", Loc["mma.up"]);
                                // The first stop cannot move up.
                                builder.AddAttribute(111, "disabled", position == 0);
                                builder.AddAttribute(112, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                                    () => MovePointInCircuitAction(circuit.Id, stopPointId, -1)));
                                builder.AddContent(113, "↑");
                                builder.CloseElement();
                                builder.OpenElement(114, "button");
                                builder.AddAttribute(115, "class", "mma-btn");
                                builder.AddAttribute(116, "style", "padding:0.1rem 0.4rem");
                                builder.AddAttribute(117, "title", Loc["mma.down"]);
                                // The last position, by the circuit's id count, cannot move down.
                                builder.AddAttribute(118, "disabled", position == circuit.PointIds.Count - 1);
                                builder.AddAttribute(119, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                                    () => MovePointInCircuitAction(circuit.Id, stopPointId, 1)));
                                builder.AddContent(120, "↓");
                                builder.CloseElement();
                                builder.OpenElement(121, "button");
                                builder.AddAttribute(122, "class", "mma-btn");
                                builder.AddAttribute(123, "style", "padding:0.1rem 0.4rem;color:#c62828");
                                builder.AddAttribute(124, "title", Loc["mma.remove"]);
                                // Removes the stop from this circuit only; the point stays in the
                                // study.
                                builder.AddAttribute(125, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                                    () => RemovePointFromCircuitAction(circuit.Id, stopPointId)));
                                builder.AddContent(126, "×");
                                builder.CloseElement();
                                builder.CloseElement();
                            }
                        }
                        else
                        {
                            builder.OpenElement(127, "p");
                            builder.AddAttribute(128, "class", "mma-empty-hint");
                            builder.AddAttribute(129, "style", "margin:0.25rem 0");
                            builder.AddContent(130, Loc["mma.circuitNoStops"]);
                            builder.CloseElement();
                        }

                        // Only points not yet in this circuit can be added, so one circuit cannot
                        // contain the same point twice through this picker.
                        var availablePoints = _study.Points.Where(p => !circuit.PointIds.Contains(p.Id)).ToList();
                        if (availablePoints.Count > 0)
                        {
                            builder.OpenElement(131, "div");
                            builder.AddAttribute(132, "class", "mma-input-row");
                            builder.AddAttribute(133, "style", "margin-top:0.5rem");
                            builder.OpenElement(134, "select");
                            builder.AddAttribute(135, "class", "mma-input mma-input-flex");
                            // The placeholder option carries no Guid, so choosing it makes
                            // TryParse fail and resets the pick to null.
                            builder.AddAttribute(136, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                                e => _addPointPickerId = Guid.TryParse(e.Value?.ToString(), out var picked) ? picked : null));
                            builder.OpenElement(137, "option");
                            builder.AddAttribute(138, "value");
                            builder.AddContent(139, Loc["mma.pickStation"]);
                            builder.CloseElement();
                            foreach (var available in availablePoints)
                            {
                                builder.OpenElement(140, "option");
                                builder.AddAttribute(141, "value", available.Id);
                                builder.AddContent(142, available.Name);
                                builder.CloseElement();
                            }
                            builder.CloseElement();
                            builder.OpenElement(143, "button");
                            builder.AddAttribute(144, "class", "mma-btn mma-btn-primary");
                            // Enabled only after a real point is picked.
                            builder.AddAttribute(145, "disabled", !_addPointPickerId.HasValue);
                            builder.AddAttribute(146, "onclick",
                                EventCallback.Factory.Create<MouseEventArgs>(this, () => AddPointToCircuitAction(circuit.Id)));
                            builder.AddContent(147, Loc["mma.addBtn"]);
                            builder.CloseElement();
                            builder.CloseElement();
                        }

                        builder.CloseElement();
                    }
                }
                builder.CloseElement();
            }

            builder.OpenElement(148, "div");
            builder.AddAttribute(149, "class", "mma-input-row");
            builder.AddAttribute(150, "style", "margin-top:0.5rem");
            // Keydown bubbles from the input to this row, so pressing Enter in the text box adds
            // the circuit.
            builder.AddAttribute(151, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, e =>
            {
                if (e.Key == "Enter") AddNewCircuit();
            }));
            builder.OpenElement(152, "input");
            builder.AddAttribute(153, "type", "text");
            builder.AddAttribute(154, "class", "mma-input mma-input-flex");
            builder.AddAttribute(155, "placeholder", Loc["mma.newCircuitPh"]);
            builder.AddAttribute(156, "value", _newCircuitName);
            builder.AddAttribute(157, "oninput",
                EventCallback.Factory.CreateBinder(this, value => _newCircuitName = value ?? "", _newCircuitName));
            // CreateBinder together with SetUpdatesAttributeName is the hand-written form of
            // @bind:event="oninput". It keeps _newCircuitName current on every keystroke, so Enter
            // and the button see the latest text.
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.OpenElement(158, "button");
            builder.AddAttribute(159, "class", "mma-btn mma-btn-primary");
            builder.AddAttribute(160, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddNewCircuit));
            // The button stays disabled until the name has non-space text, the same test
            // AddNewCircuit applies.
            builder.AddAttribute(161, "disabled", string.IsNullOrWhiteSpace(_newCircuitName));
            builder.AddContent(162, Loc["mma.newCircuitBtn"]);
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        // New activity
        builder.OpenElement(163, "div");
        builder.AddAttribute(164, "class", "mma-settings-group");
        builder.OpenElement(165, "div");
        builder.AddAttribute(166, "class", "mma-eyebrow");
        builder.AddContent(167, Loc["mma.newActivity"]);
        builder.CloseElement();
        builder.OpenElement(168, "div");
        builder.AddAttribute(169, "class", "mma-input-row");
        // As with circuits, Enter anywhere in this row adds the activity.
        builder.AddAttribute(170, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, e =>
        {
            if (e.Key == "Enter") AddActivity();
        }));
        builder.OpenElement(171, "input");
        builder.AddAttribute(172, "type", "text");
        builder.AddAttribute(173, "class", "mma-input mma-input-flex");
        builder.AddAttribute(174, "placeholder", Loc["mma.activityNamePh"]);
        builder.AddAttribute(175, "value", _newActivity);
        // Bound on input, so the disabled state of the button tracks each keystroke.
        builder.AddAttribute(176, "oninput",
            EventCallback.Factory.CreateBinder(this, value => _newActivity = value ?? "", _newActivity));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.OpenElement(177, "button");
        builder.AddAttribute(178, "class", "mma-btn mma-btn-primary");
        builder.AddAttribute(179, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddActivity));
        builder.AddAttribute(180, "disabled", string.IsNullOrWhiteSpace(_newActivity));
        builder.AddContent(181, Loc["mma.addActivityBtn"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // New point
        builder.OpenElement(182, "div");
        builder.AddAttribute(183, "class", "mma-settings-group");
        builder.OpenElement(184, "div");
        builder.AddAttribute(185, "class", "mma-eyebrow");
        builder.AddContent(186, Loc["mma.newPoint"]);
        builder.CloseElement();
        builder.OpenElement(187, "div");
        builder.AddAttribute(188, "class", "mma-input-row");
        // Enter in the point name box adds the point.
        builder.AddAttribute(189, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, e =>
        {
            if (e.Key == "Enter") AddPoint();
        }));
        builder.OpenElement(190, "input");
        builder.AddAttribute(191, "type", "text");
        builder.AddAttribute(192, "class", "mma-input mma-input-flex");
        builder.AddAttribute(193, "placeholder", Loc["mma.pointNamePh"]);
        builder.AddAttribute(194, "value", _newPoint);
        // Same binding pattern as the activity input, writing to _newPoint.
        builder.AddAttribute(195, "oninput",
            EventCallback.Factory.CreateBinder(this, value => _newPoint = value ?? "", _newPoint));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.OpenElement(196, "button");
        builder.AddAttribute(197, "class", "mma-btn mma-btn-primary");
        builder.AddAttribute(198, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddPoint));
        builder.AddAttribute(199, "disabled", string.IsNullOrWhiteSpace(_newPoint));
        builder.AddContent(200, Loc["mma.addPointBtn"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Activity categorization
        if (_activityData.Count > 0)
        {
            builder.OpenElement(201, "div");
            builder.AddAttribute(202, "class", "mma-settings-group");
            builder.OpenElement(203, "div");
            builder.AddAttribute(204, "class", "mma-eyebrow");
            builder.AddContent(205, Loc["mma.activityCategorization"]);
            builder.CloseElement();
            builder.OpenComponent<DxGrid>(206);
            // Backed by the snapshot taken in Refresh, so the grid only shows new activities after
            // a refresh.
            builder.AddComponentParameter(207, "Data", _activityData);
            builder.AddComponentParameter(208, "ShowAllRows", true);
            builder.AddComponentParameter(209, "KeyFieldName", "Id");
            builder.AddComponentParameter(210, "CssClass", "mma-activities-grid");
            builder.AddAttribute(211, "Columns", (RenderFragment)(columns =>
            {
                columns.OpenComponent<DxGridDataColumn>(212);
                columns.AddComponentParameter(213, "FieldName", "Name");
                columns.AddComponentParameter(214, "Caption", Loc["mma.activity"]);
                columns.CloseComponent();

                // One picker column per dimension, in the same order as the category results
                // chips.
                AddTagColumn(columns, Loc["mma.colM"], CategoryDimension.M);
                AddTagColumn(columns, Loc["mma.colB"], CategoryDimension.B);
                AddTagColumn(columns, Loc["mma.colA"], CategoryDimension.A);
                AddTagColumn(columns, Loc["mma.colV"], CategoryDimension.V);
                AddTagColumn(columns, Loc["mma.custom"], CategoryDimension.Custom);
            }));
            builder.CloseComponent();
            builder.CloseElement();
        }

        // Points
        if (_study.Points.Count > 0)
        {
            builder.OpenElement(215, "div");
            builder.AddAttribute(216, "class", "mma-settings-group");
            builder.OpenElement(217, "div");
            builder.AddAttribute(218, "class", "mma-eyebrow");
            builder.AddContent(219, Loc["mma.points"]);
            builder.CloseElement();
            builder.OpenElement(220, "ul");
            builder.AddAttribute(221, "class", "mma-item-list");
            // Read-only list of point names; points are added with the input above, and circuits
            // are edited in the circuit section.
            foreach (var point in _study.Points)
            {
                builder.OpenElement(222, "li");
                builder.AddAttribute(223, "class", "mma-item-list-row");
                builder.OpenElement(224, "span");
                builder.AddContent(225, point.Name);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>Grid column with a category picker for one dimension of an activity.</summary>
    private void AddTagColumn(RenderTreeBuilder builder, string caption, CategoryDimension dim)
    {
        // Builds one grid column for one category dimension. Every cell holds a combo box of that
        // dimension's catalog entries, and a selection is persisted through OnTagChanged. The
        // column has no FieldName; the cell template reads the activity from the row.
        builder.OpenComponent<DxGridDataColumn>(0);
        builder.AddComponentParameter(1, "Caption", caption);
        builder.AddAttribute(2, "CellDisplayTemplate",
            (RenderFragment<GridDataColumnCellDisplayTemplateContext>)(context => cell =>
            {
                // Rows in the categorization grid are the MmaActivity items from _activityData.
                var act = (MmaActivity)context.DataItem;
                cell.OpenComponent<DxComboBox<Category, Guid?>>(3);
                // The catalog is read again for every cell render, so the choices reflect the
                // current catalog.
                cell.AddComponentParameter(4, "Data", CategoryStore.GetCatalog().Values(dim));
                // An activity with no tag for this dimension gets null, which shows the "none"
                // placeholder text.
                cell.AddComponentParameter(5, "Value", act.CategoryTags.GetValueOrDefault(dim));
                // Captures this row's activity and the column's dimension, so a change updates
                // exactly one tag.
                cell.AddComponentParameter(6, "ValueChanged",
                    EventCallback.Factory.Create<Guid?>(this, id => OnTagChanged(act.Id, dim, id)));
                cell.AddComponentParameter(7, "TextFieldName", "Name");
                cell.AddComponentParameter(8, "ValueFieldName", "Id");
                cell.AddComponentParameter(9, "NullText", Loc["mma.none"]);
                // The clear button lets the user remove a tag; the resulting value is passed to
                // OnTagChanged like any other choice.
                cell.AddComponentParameter(10, "ClearButtonDisplayMode", DataEditorClearButtonDisplayMode.Auto);
                cell.CloseComponent();
            }));
        builder.CloseComponent();
    }
}
