using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using CyteMex.Data;
using CyteMex.Sync;
using CyteMex.UI.Services;

namespace CyteMex.UI.Components;

// The manual sync trigger, with the device, sync and media upload status rows
// beneath it.
public class SyncButton : ComponentBase, IDisposable
{
    [Inject] private SyncStatus Status { get; set; } = null!;
    [Inject] private StoreEvents Events { get; set; } = null!;
    [Inject] private MergeInteractionBridge Bridge { get; set; } = null!;
    [Inject] private MediaUploadService Uploads { get; set; } = null!;
    [Inject] private BusyService Busy { get; set; } = null!;
    [Inject] private LocService Loc { get; set; } = null!;
    [Inject] private AuthState AuthState { get; set; } = null!;

    [Inject] private IOpLog Ops { get; set; } = null!;
    [Inject] private ILocalStore Store { get; set; } = null!;
    [Inject] private SyncService Sync { get; set; } = null!;

    // The media queue summary. Empty until the first read, so the media row
    // only appears once something is known to be pending.
    private UploadSummary _media = UploadSummary.Empty;
    /// <summary>
    /// True while OnSync runs. It drives the button label, its disabled state and the re-entry
    /// guard.
    /// </summary>
    private bool _running;

    // Documents with edits still waiting to go, read from the local op log and
    // shown as the device row. Read on its own rather than off a sync report,
    // so it still shows when there is no network. Null when the read failed:
    // then no device row is shown.
    private int? _unsent;

    // The upload the media summary was read during, or null when none was in
    // flight. A progress report for the same file does not re-read the summary.
    private Guid? _summaryFor;

    // Conflicts the merge step found, this time. Derived from how much the
    // conflict log grew during the run.
    private int _conflictCount;

    // Surfaces the operator's one merge prompt. Set from the sync call via the
    // bridge handler below; null while no prompt is pending.
    private IReadOnlyList<MergeCandidate>? _mergeCandidates;
    /// <summary>
    /// Pending only while a merge prompt is open. It is completed by OnMergeDecided, or by Dispose
    /// with every candidate kept separate.
    /// </summary>
    private TaskCompletionSource<IReadOnlyDictionary<Guid, MergeDecision>>? _mergeTcs;

    // Outcome notes, as localization keys plus their arguments, formatted at
    // render time.
    private readonly List<(string Key, object[] Args)> _notes = [];

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The sequence numbers are literal constants that Blazor's diff uses to match nodes
        // between renders. Each must stay unique within this builder and must not be computed.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "mma-card");
        builder.AddAttribute(2, "style", "margin-top:0.75rem");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "style", "display:flex;align-items:center;gap:0.75rem;flex-wrap:wrap");

        builder.OpenElement(7, "button");
        builder.AddAttribute(8, "class", "mma-btn mma-btn-primary");
        builder.AddAttribute(9, "data-act", "sync");
        builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnSync));
        builder.AddAttribute(11, "disabled", _running);
        builder.AddContent(13, _running ? Loc["sync.running"] : Loc["sync.btn"]);
        builder.CloseElement();

        if (_conflictCount > 0)
        {
            builder.OpenElement(14, "span");
            builder.AddAttribute(15, "class", "mma-badge");
            builder.AddAttribute(16, "title", Loc["sync.conflictsTitle"]);
            builder.AddContent(18, Loc.F("sync.conflicts", [_conflictCount]));
            builder.CloseElement();
        }

        builder.CloseElement();

        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "sync-rows");
        RenderDeviceRow(builder);
        RenderSyncRows(builder);
        RenderMediaRow(builder);
        builder.CloseElement();

        if (_notes.Count > 0)
        {
            builder.OpenElement(111, "ul");
            builder.AddAttribute(112, "style", "margin:0.5rem 0 0;padding-left:1.1rem;font-size:0.85rem;color:var(--mma-text-secondary,#666)");
            // Every note has its own li with the same sequence number. That is allowed for loops,
            // but the items are matched by position rather than by key.
            foreach (var (key, args) in _notes)
            {
                builder.OpenElement(114, "li");
                builder.AddContent(116, Loc.F(key, args));
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.CloseElement();

        if (_mergeCandidates is not null)
        {
            builder.OpenComponent<MergeDialog>(117);
            builder.AddComponentParameter(118, "Candidates", _mergeCandidates);
            builder.AddComponentParameter(119, "OnDecided",
                EventCallback.Factory.Create<IReadOnlyDictionary<Guid, MergeDecision>>(this, OnMergeDecided));
            builder.CloseComponent();
        }
    }

    // The small status dot every row starts with.
    private static void AddDot(RenderTreeBuilder builder, int sequence)
        => builder.AddMarkupContent(sequence, "<span class=\"sync-dot\"></span>");

    // Edits this device still holds, or that everything has been sent.
    private void RenderDeviceRow(RenderTreeBuilder builder)
    {
        // When _unsent is null, both comparisons are false and no device row is rendered. A count
        // of 0 shows the "sent" row.
        if (_unsent > 0)
        {
            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "class", "sync-row sync-row-warn");
            builder.AddAttribute(25, "data-row", "device");
            builder.AddAttribute(26, "data-state", "pending");
            builder.AddAttribute(27, "title", Loc["sync.state.pendingTitle"]);
            AddDot(builder, 29);
            builder.OpenElement(30, "span");
            builder.AddContent(32, Loc.F("sync.state.pending", [_unsent]));
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (_unsent == 0)
        {
            builder.OpenElement(33, "div");
            builder.AddAttribute(34, "class", "sync-row sync-row-ok");
            builder.AddAttribute(35, "data-row", "device");
            builder.AddAttribute(36, "data-state", "sent");
            AddDot(builder, 38);
            builder.OpenElement(39, "span");
            builder.AddContent(41, Loc["sync.state.sent"]);
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    // The last sync's outcome: its failure, with the last good time, or the
    // time it last succeeded.
    private void RenderSyncRows(RenderTreeBuilder builder)
    {
        if (Status.LastFailure is { } failure)
        {
            builder.OpenElement(42, "div");
            builder.AddAttribute(43, "class", "sync-row sync-row-bad");
            builder.AddAttribute(44, "data-row", "sync");
            // The failure kind's enum name, lowercased, becomes the data-state value, so renaming
            // an enum member changes the markup.
            builder.AddAttribute(45, "data-state", failure.Kind.ToString().ToLowerInvariant());
            AddDot(builder, 47);
            builder.OpenElement(48, "span");
            builder.AddContent(50, FailureText("sync", failure));
            if (Status.LastSuccess is { } lastOk)
            {
                builder.OpenElement(51, "span");
                builder.AddAttribute(52, "class", "sync-row-note");
                builder.AddMarkupContent(54, " · ");
                builder.AddContent(55, Loc.F("sync.lastOk", [lastOk.ToString("HH:mm")]));
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            // The edits are still safe on the device.
            if (_unsent > 0)
            {
                builder.OpenElement(56, "div");
                builder.AddAttribute(57, "class", "sync-row sync-row-note");
                builder.AddAttribute(58, "data-row", "kept");
                builder.AddContent(60, Loc["sync.state.kept"]);
                builder.CloseElement();
            }
        }
        else if (Status.LastSuccess is { } doneAt)
        {
            builder.OpenElement(61, "div");
            builder.AddAttribute(62, "class", "sync-row sync-row-ok");
            builder.AddAttribute(63, "data-row", "sync");
            builder.AddAttribute(64, "data-state", "ok");
            AddDot(builder, 66);
            builder.OpenElement(67, "span");
            builder.AddContent(69, Loc.F("sync.doneAt", [doneAt.ToString("HH:mm")]));
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    // The upload in progress with its cancel button, or the waiting queue with
    // an upload-now button.
    private void RenderMediaRow(RenderTreeBuilder builder)
    {
        if (Uploads.Progress is { } progress)
        {
            builder.OpenElement(70, "div");
            builder.AddAttribute(71, "class", "sync-row");
            builder.AddAttribute(72, "data-row", "media");
            builder.AddAttribute(73, "data-state", "uploading");
            AddDot(builder, 75);
            builder.OpenElement(76, "span");
            builder.AddContent(78, Loc.F("media.queue.uploading", [progress.Index, progress.Count, progress.Percent]));
            builder.CloseElement();
            builder.OpenElement(80, "progress");
            builder.AddAttribute(81, "max", "100");
            builder.AddAttribute(82, "value", progress.Percent);
            builder.CloseElement();
            builder.OpenElement(85, "button");
            builder.AddAttribute(86, "type", "button");
            builder.AddAttribute(87, "class", "mma-btn sync-row-btn");
            builder.AddAttribute(88, "data-act", "upload-cancel");
            builder.AddAttribute(89, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelUpload));
            builder.AddContent(91, Loc["media.queue.cancel"]);
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (_media.PendingCount > 0)
        {
            // Read once, so the CSS class, data-state and suffix are all derived from the same
            // value in this render.
            var state = MediaState;
            builder.OpenElement(92, "div");
            builder.AddAttribute(93, "class", "sync-row " + (state == "failed" ? "sync-row-bad" : "sync-row-warn"));
            builder.AddAttribute(94, "data-row", "media");
            builder.AddAttribute(95, "data-state", state);
            builder.AddAttribute(96, "data-failure", _media.LastFailure?.Kind.ToString().ToLowerInvariant());
            AddDot(builder, 98);
            builder.OpenElement(99, "span");
            builder.AddContent(101, Loc.F("media.queue.pending", [_media.PendingCount, MediaGallery.FormatSize(_media.PendingBytes)]));
            builder.AddContent(102, MediaSuffix);
            builder.CloseElement();
            builder.OpenElement(104, "button");
            builder.AddAttribute(105, "type", "button");
            builder.AddAttribute(106, "class", "mma-btn sync-row-btn");
            builder.AddAttribute(107, "data-act", "upload-now");
            builder.AddAttribute(108, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, UploadNow));
            builder.AddContent(110, Loc["media.uploadNow"]);
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    protected override void OnInitialized()
    {
        // Bind the merge bridge for as long as this component lives. The
        // bridge is the seam SyncService calls into for the conflict rows
        // that need an interactive merge.
        Bridge.Handler = ShowDialog;

        // Scope the sync status to the signed-in user: a new operator must not
        // inherit the last one's outcome.
        Status.For(AuthState.CurrentUser?.Id);

        // Subscribe rather than poll: repaint when the upload queue reports a
        // change.
        Uploads.Changed += OnUploadsChanged;
        // A language chosen in the user menu relabels the button and its rows at once.
        Loc.Changed += OnLocChanged;
        // This is the first read, so the device and media rows can show before any sync runs.
        ReadCounts();
    }

    // How many documents have edits waiting to go, then the media summary.
    private void ReadCounts()
    {
        // A failed read hides the device row rather than showing a count that
        // was not verified.
        try { _unsent = Ops.DocumentsWithOps().Count; }
        catch { _unsent = null; }

        ReadMedia();
    }

    // Its own try rather than the one above it.
    private void ReadMedia()
    {
        try { _media = Uploads.GetSummary(); }
        catch { _media = UploadSummary.Empty; }

        // Remember which upload this summary was read during.
        _summaryFor = Uploads.Progress?.MediaId;
    }

    private void OnLocChanged() => InvokeAsync(StateHasChanged);

    private void OnUploadsChanged() => InvokeAsync(() =>
    {
        var progress = Uploads.Progress;
        // Re-read the summary only when the upload has moved to another file or finished. Progress
        // reports for the same file just repaint, so a fast stream of percentages does not query
        // the queue on every tick.
        if (progress is null || progress.MediaId != _summaryFor)
        {
            ReadMedia();
        }

        StateHasChanged();
    });

    // One state, so the design's color and the label agree and a fourth state
    // cannot appear without deciding its color too.
    //   paused  — stopped by the operator
    //   failed  — at least one file failed
    //   metered — waiting for an unmetered connection
    //   pending — waiting to upload
    private string MediaState => (_media.Paused, _media.FailedCount, _media.WaitingForUnmetered) switch
    {
        (true, _, _)          => "paused",
        (_, > 0, _)           => "failed",
        (_, _, true)          => "metered",
        _                     => "pending",
    };

    /// <summary>
    /// A "failed" state with no LastFailure recorded falls through to the empty suffix.
    /// </summary>
    private string MediaSuffix => MediaState switch
    {
        "paused" => " · " + Loc["media.queue.paused"],
        "failed" when _media.LastFailure is { } f => " · " + FailureText("media", f),
        "metered" => " · " + Loc["media.queue.metered"],
        _ => "",
    };

    private string FailureText(string area, TransferFailure f)
        => TransferFailureText.For(Loc, area, f);

    // Cancel the upload in progress.
    private void CancelUpload() => Uploads.Cancel();

    // Start the upload now rather than at the next sync or app open. Forced:
    // the operator asked for it.
    private async Task UploadNow()
    {
        try
        {
            await Uploads.RunAsync(true);
        }
        catch
        {
            // Failures show on the media row after the re-read below.
        }

        // The media summary is re-read after a forced upload, whether it succeeded or threw, so
        // failures appear on the row.
        ReadMedia();
    }

    public void Dispose()
    {
        Uploads.Changed -= OnUploadsChanged;
        Loc.Changed -= OnLocChanged;

        // Unbind only if the bridge is still ours, so a re-rendered instance
        // cannot rip away a handler a sibling component has since set.
        if ((Delegate?)Bridge.Handler == (Delegate)ShowDialog)
        {
            Bridge.Handler = null;
        }
        // A sync still waiting on its prompt completes with every candidate
        // kept separate rather than hanging against a dead component tree.
        _mergeTcs?.TrySetResult(_mergeCandidates?.ToDictionary(c => c.DocumentId, _ => MergeDecision.Defer)
            ?? new Dictionary<Guid, MergeDecision>());
        // Both fields are cleared so a later decision callback or second Dispose finds nothing
        // left to complete.
        _mergeTcs = null;
        _mergeCandidates = null;
    }

    // The bridge handler SyncService calls. Asks the one MergeDialog while
    // SyncAsync awaits the returned task.
    private Task<IReadOnlyDictionary<Guid, MergeDecision>> ShowDialog(
        IReadOnlyList<MergeCandidate> candidates)
    {
        _mergeCandidates = candidates;
        // RunContinuationsAsynchronously keeps the awaiting SyncAsync from resuming inline inside
        // OnMergeDecided or Dispose, so the rest of the sync never runs in the middle of this
        // component's event handler or teardown.
        _mergeTcs = new TaskCompletionSource<IReadOnlyDictionary<Guid, MergeDecision>>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // SyncService may call this handler off the renderer's context, so the repaint is
        // marshalled through InvokeAsync instead of calling StateHasChanged directly.
        InvokeAsync(StateHasChanged);
        return _mergeTcs.Task;
    }

    private void OnMergeDecided(IReadOnlyDictionary<Guid, MergeDecision> decisions)
    {
        // Clear the candidates before completing the task so the next render drops the dialog,
        // even if the resumed sync calls ShowDialog again straight away.
        _mergeCandidates = null;
        _mergeTcs?.TrySetResult(decisions);
        StateHasChanged();
    }

    private async Task OnSync()
    {
        // The disabled attribute only takes effect after a render, so a second click already
        // queued would otherwise start a parallel run.
        if (_running) return;

        // Bind again at sync time: another instance may have taken the bridge
        // since this one initialized.
        Bridge.Handler = ShowDialog;

        _running = true;
        // Busy.Begin may return null. The outer finally disposes it on every path, including when
        // the first StateHasChanged throws before the inner try is entered.
        var signal = Busy.Begin();            // marks the app busy for the run
        try
        {
        StateHasChanged();                    // show the busy label first

        var synced = false;
        try
        {
            // The conflict log is counted before and after the run, and the difference is this
            // run's conflicts. For example, 3 entries before and 5 after gives a badge of 2.
            var before = (await Store.GetConflictLog()).Count;

            // Any merge prompt the run needs comes back through the bridge.
            var report = await Sync.SyncAsync();
            Status.Succeeded(DateTime.Now);
            // Set only once SyncAsync has returned. A later throw, from the second conflict-log
            // read, Events.Raise or Loc.Reload, then does not record a sync that already succeeded
            // as failed.
            synced = true;

            // If the log did not grow, this is 0 and the badge is not rendered.
            _conflictCount = (await Store.GetConflictLog()).Count - before;
            BuildNotes(report);

            Events.Raise(report.ChangedDocumentIds);
            Loc.Reload();

            // Not awaited: the media upload runs on after the sync, and its
            // progress arrives through Uploads.Changed.
            _ = Uploads.RunAsync(false);
        }
        catch (Exception e)
        {
            // Only a run that failed before completing counts as a failed
            // sync; an expired sign-in is reported as such.
            if (!synced)
            {
                // A pending re-authentication takes precedence over whatever exception surfaced,
                // so the row reads as an expired sign-in instead of a generic transfer error.
                Status.Failed(AuthState.ReauthRequired
                    ? new TransferFailure(TransferFailureKind.Auth)
                    : TransferFailure.From(e));
            }
        }
        finally
        {
            // Re-read the counts on every path, so the rows reflect what is
            // still queued after a failed run too.
            _running = false;
            // _running is cleared before the counts are read, so the button re-enables on the
            // render that follows this handler.
            ReadCounts();
        }
        }
        finally { signal?.Dispose(); }
    }

    // Flatten the report into display notes. Merge notes carry a document name
    // and a count; deferrals carry only a count.
    private void BuildNotes(SyncReport report)
    {
        // Each successful run replaces the previous notes rather than appending to them.
        _notes.Clear();
        foreach (var note in report.Merges)
        {
            foreach (var line in MergeNoteText.Lines(note))
            {
                // Merge notes pass their arguments as the document name and then the count. The
                // localized strings must place them in that order.
                _notes.Add((line.Key, [line.DocumentName, line.Count]));
            }
        }

        if (report.Deferred > 0)
        {
            // A deferral note is added only when the run deferred at least one document.
            _notes.Add(("sync.merge.deferred", [report.Deferred]));
        }
    }
}
