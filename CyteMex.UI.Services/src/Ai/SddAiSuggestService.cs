using Soltelix.Core.Ai;
using Soltelix.Core.Categories;
using Soltelix.Core.Sdd;

namespace CyteMex.UI.Services.Ai;

/// Queues per-activity AI classification requests and works them off in the
/// background:
///   (1) Only an EMPTY category slot is ever filled — existing data is never
///       overwritten.
///   (2) A pair that was not classified is forgotten again, so a later
///       Request() for it retries.
public sealed class SddAiSuggestService
{
    private readonly IAiSuggestApi _api;
    private readonly ISddStore _store;
    private readonly ICategoryStore _categories;
    private readonly SddAiSuggestSettings _settings;
    private readonly IConnectivityInfo _connectivity;

    private readonly object _gate = new();
    /// <summary>
    /// The queue also carries the analysis id, but duplicates are judged only by (SystemId,
    /// ActivityId).
    /// </summary>
    private readonly Queue<(Guid AnalysisId, Guid SystemId, Guid ActivityId)> _queue = new();
    /// Pairs already requested. A pair that was classified stays here; every
    /// other outcome removes it again (Forget()/Fail()), so a later Request()
    /// for the same pair goes through.
    private readonly HashSet<(Guid SystemId, Guid ActivityId)> _asked = new();
    /// <summary>
    /// True while a Pump task exists; guarded by _gate so at most one pump runs.
    /// </summary>
    private bool _running;
    /// <summary>
    /// Replaced by a pending source each time a pump starts. It starts completed, so awaiting Idle
    /// before any Request returns at once.
    /// </summary>
    private TaskCompletionSource _idle;
    private string? _lastFailure;

    public SddAiSuggestService(
        IAiSuggestApi api, ISddStore store, ICategoryStore categories,
        SddAiSuggestSettings settings, IConnectivityInfo connectivity)
    {
        _api = api;
        _store = store;
        _categories = categories;
        _settings = settings;
        _connectivity = connectivity;
        _idle = Completed();
    }

    private static TaskCompletionSource Completed()
    {
        // Asynchronous continuations keep Idle awaiters from running inline inside TrySetResult on
        // the pump task.
        var t = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        t.SetResult();
        return t;
    }

    /// Why the last pass failed ("offline"/"unreachable"/"timeout"/
    /// "no-answer"/"error") — null once the API has most recently answered.
    public string? LastFailure { get { lock (_gate) return _lastFailure; } }

    /// Fires (on a worker task, never UI-thread-marshalled here) whenever
    /// LastFailure is updated.
    public event Action? Changed;

    private void RaiseChanged()
    {
        try { Changed?.Invoke(); }
        catch { /* a handler's own bug must not kill this service's pump */ }
    }

    /// Completes once the queue has been worked off.
    public Task Idle { get { lock (_gate) return _idle.Task; } }

    public void Request(Guid analysisId, Guid systemId, Guid activityId)
    {
        // When disabled, nothing is queued and nothing is marked as asked.
        if (!_settings.Enabled) return;
        lock (_gate)
        {
            // A pair that is queued or already classified is dropped, even when it comes with a
            // different analysisId.
            if (!_asked.Add((systemId, activityId))) return;
            _queue.Enqueue((analysisId, systemId, activityId));
            // The pump starts under the same lock in which Pump clears _running on an empty queue,
            // so an item enqueued after that starts a fresh pump.
            if (!_running)
            {
                _running = true;
                _idle = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                _ = Task.Run(Pump);
            }
        }
    }

    /// Called when this pair shouldn't permanently count as "asked"
    /// (see _asked's doc comment).
    private void Forget((Guid SystemId, Guid ActivityId) key)
    {
        lock (_gate) _asked.Remove(key);
    }

    private async Task Pump()
    {
        while (true)
        {
            (Guid AnalysisId, Guid SystemId, Guid ActivityId) item = default;
            TaskCompletionSource? finish = null;
            lock (_gate)
            {
                // Checking for an empty queue and clearing _running happen in one locked step, so
                // no item is left without a pump.
                if (_queue.Count == 0)
                {
                    _running = false;
                    finish = _idle;
                }
                else
                {
                    item = _queue.Dequeue();
                }
            }

            // Completed outside _gate: continuations may re-enter this lock.
            if (finish is not null)
            {
                finish.TrySetResult();
                return;
            }

            // Items are processed strictly one after another.
            try { await Process(item.AnalysisId, item.SystemId, item.ActivityId); }
            catch
            {
                // Swallowed by design (advisory feature) but NOT permanent:
                // the pair may be requested again.
                Fail("error", (item.SystemId, item.ActivityId));
            }
        }
    }

    private async Task Process(Guid analysisId, Guid systemId, Guid activityId)
    {
        var key = (SystemId: systemId, ActivityId: activityId);
        var analysis = _store.GetAnalysis(analysisId);
        var system = analysis?.Systems.FirstOrDefault(s => s.Id == systemId);
        var activity = analysis?.Activities.FirstOrDefault(a => a.Id == activityId);
        if (analysis is null || system is null || activity is null)
        {
            Forget(key);
            return;
        }

        // With no primary dimension for this system kind there is nothing to ask. The pair is
        // forgotten so it is retried later.
        if (SddClassification.PrimaryDimension(system.Kind) is not { } primary)
        {
            Forget(key);
            return;
        }
        var catalog = _categories.GetCatalog();
        // Only the primary dimension, V and Custom are ever asked for.
        var dims = SddClassification.RequestedDimensions(activity, analysis, catalog, allDimensions: false)
            .Where(d => d == primary || d is CategoryDimension.V or CategoryDimension.Custom)
            .ToList();
        if (dims.Count == 0)
        {
            Forget(key);
            return;
        }
        // This fails the whole pass, which drops every queued item as well.
        if (!_connectivity.IsOnline) // no network call at all when offline
        {
            Fail("offline", key);
            return;
        }
        // Not bounded by the request deadline below; only ClassifyActivity is.
        if (!await _api.IsReachable(CancellationToken.None))
        {
            Fail("unreachable", key);
            return;
        }

        // The M code already stored on the activity, sent along unless M
        // itself is among the requested dimensions.
        string? requiredMethodCode = dims.Contains(CategoryDimension.M)
            ? null
            : SddAiSuggestService.CodeOf(catalog, activity, CategoryDimension.M);

        // One deadline for the WHOLE request.
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(_settings.TimeoutSeconds));
        AiSuggestResponse? answer;
        try
        {
            answer = await _api.ClassifyActivity(new AiSuggestRequest(
                ActivityName: activity.Name,
                SystemName: system.Name,
                SystemKind: system.Kind?.ToString(),
                SystemDescription: system.Description,
                Dimensions: dims.Select(d => d.ToString()).ToList(),
                MCode: requiredMethodCode), deadline.Token);
        }
        catch (OperationCanceledException)
        {
            Fail("timeout", key);
            return;
        }
        if (answer is null)
        {
            // An API that returns null after the deadline, instead of throwing, still counts as a
            // timeout.
            Fail(deadline.IsCancellationRequested ? "timeout" : "no-answer", key);
            return;
        }

        // Don't tag an activity that was deleted while the request ran.
        var fresh = _store.GetAnalysis(analysisId);
        var freshActivity = fresh?.Activities.FirstOrDefault(a => a.Id == activityId);
        if (fresh is null || freshActivity is null)
        {
            Forget(key);
            return;
        }

        // Dimensions written in this pass; only the first acceptable suggestion per dimension is
        // used.
        var toWrite = new HashSet<CategoryDimension>();
        foreach (var s in answer.Suggestions)
        {
            // Unknown dimension names and dimensions that were not requested are ignored.
            if (!Enum.TryParse<CategoryDimension>(s.Dimension, ignoreCase: true, out var dim)
                || !dims.Contains(dim) || toWrite.Contains(dim)) continue;
            if (freshActivity.CategoryTags.GetValueOrDefault(dim) is not null) continue; // fylla tomma — aldrig skriva över
            // The id must exist in the catalog snapshot read before the request.
            if (catalog.Find(dim, s.CategoryId) is null) continue;
            // A suggested V must be compatible with the M code in force
            // (stored, or suggested in this same answer).
            if (dim == CategoryDimension.V)
            {
                // The M suggestion is considered even when it comes later in the list than this V.
                string compareAgainst = MCodeInForce(freshActivity, catalog, toWrite, answer) ?? "";
                if (!RefaMethodology.IsCompatible(compareAgainst, catalog.Find(dim, s.CategoryId)!.Code)) continue;
            }
            // Tags are written one at a time as each passes its checks.
            _store.SetActivityTag(analysisId, activityId, dim, s.CategoryId, true);
            toWrite.Add(dim);
        }
        // Success clears LastFailure even when every suggestion was filtered out, and the pair
        // stays in _asked, so it is not asked again.
        lock (_gate) _lastFailure = null;
        RaiseChanged();
    }

    /// Records why the pass failed, drops the rest of the queue and forgets
    /// every dropped pair, so later requests retry them.
    private void Fail(string reason, (Guid SystemId, Guid ActivityId) key)
    {
        lock (_gate)
        {
            _lastFailure = reason;
            _asked.Remove(key); // NOT a permanent skip — see _asked's doc comment
            // Queued pairs will never be processed now, so they are un-marked as well.
            foreach (var queued in _queue) _asked.Remove((queued.SystemId, queued.ActivityId));
            // On the next loop turn Pump sees an empty queue and completes Idle.
            _queue.Clear();
        }
        RaiseChanged();
    }

    /// The catalog code currently assigned to (dim, activity), or null.
    private static string? CodeOf(CategoryCatalog catalog, SddActivity activity, CategoryDimension dim) =>
        activity.CategoryTags.GetValueOrDefault(dim) is { } id ? catalog.Find(dim, id)?.Code : null;

    /// The M code in force once this same response's own M suggestion
    /// lands (see the V check above).
    private static string? MCodeInForce(SddActivity fresh, CategoryCatalog catalog,
        HashSet<CategoryDimension> written, AiSuggestResponse response)
    {
        // The first M suggestion whose id exists in the catalog.
        var mSuggestion = response.Suggestions.FirstOrDefault(x =>
            string.Equals(x.Dimension, nameof(CategoryDimension.M),
                StringComparison.OrdinalIgnoreCase)
            && catalog.Find(CategoryDimension.M, x.CategoryId) is not null);
        // The suggested M counts if it was written in this pass or the stored M slot is still
        // empty. Otherwise the stored code applies.
        if (mSuggestion is not null
            && (written.Contains(CategoryDimension.M)
                || fresh.CategoryTags.GetValueOrDefault(CategoryDimension.M) is null))
            return catalog.Find(CategoryDimension.M, mSuggestion.CategoryId)!.Code;
        return SddAiSuggestService.CodeOf(catalog, fresh, CategoryDimension.M);
    }
}
