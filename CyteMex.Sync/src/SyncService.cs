using Soltelix.Core.Sync;
using CyteMex.Data;
using CyteMex.Data.Merge;

namespace CyteMex.Sync;

/// <summary>Seam for testability: anything that can move sync document batches.</summary>
public interface ISyncApiClient
{
    Task<SyncPushResponse> Push(SyncPushRequest req);
    Task<SyncPullResponse> Pull(long since);
}

/// <summary>
/// The app's sync loop: pull the server log, fast-forward what we hadn't touched,
/// park merges that need the user, then replay approved ones and push.
/// </summary>
public sealed class SyncService
{
    private readonly ILocalStore _store;
    private readonly ISyncApiClient _api;
    private readonly string _deviceId;
    private readonly IOpLog _opLog;
    private readonly ISyncInteraction _interaction;

    public SyncService(
        ILocalStore store, ISyncApiClient api, string deviceId, IOpLog opLog, ISyncInteraction interaction)
    {
        _store = store;
        _api = api;
        _deviceId = deviceId;
        _opLog = opLog;
        _interaction = interaction;
    }

    /// <summary>Pull, resolve, push.</summary>
    public async Task<SyncReport> SyncAsync()
    {
        // A retry happens only when the first pass saw the server token reset and the store
        // re-queued at least one row; the report from the first pass is discarded.
        var (report, empty) = await SyncOnce();

        // A server that lost its data has none of what this device holds.
        // Queue everything local again and sync once more. One retry, not a loop.
        if (empty && await _store.EnqueueAll() > 0)
        {
            (report, _) = await SyncOnce();
        }

        return report;
    }

    /// <summary>
    /// The flag is true only when a non-zero stored token came back as zero from the server.
    /// </summary>
    private async Task<(SyncReport Report, bool ServerLostTheData)> SyncOnce()
    {
        var merges = new List<MergeNote>();
        var changedIds = new List<Guid>();

        var since = await _store.GetSyncToken();
        var pull = await _api.Pull(since);

        // Step 1 — route each incoming change. If we never edited the doc, apply it
        // straight over (fast-forward); otherwise park it with what it was based on.
        var pendingIds = _opLog.DocumentsWithOps().ToHashSet();
        var fastForward = new List<SyncDocument>();

        foreach (var incoming in pull.Changes)
        {
            if (pendingIds.Contains(incoming.Id))
            {
                // A document with ops but no state gets a fresh entry with no base, so it can
                // never match the incoming payload and is always parked.
                var state = _opLog.GetState(incoming.Id) ?? new DocumentSyncStateEntry
                {
                    DocumentId = incoming.Id,
                    FirstPendingOpUtc = DateTime.UtcNow,
                };

                // A payload equal to our base, with the same deleted flag as the local row or
                // pushed by this device (our own push coming back), is not a remote edit.
                var samePayload = state.BaseJson is { } basePayload
                    && basePayload == incoming.PayloadJson;
                if (samePayload)
                {
                    var localRow = await _store.Get(incoming.Id);
                    // A missing local row gives null, which never equals the incoming flag, so the
                    // change is parked.
                    samePayload = localRow?.Deleted == incoming.Deleted || incoming.DeviceId == _deviceId;
                }

                // Parking overwrites any earlier stash, so only the latest remote version of a
                // document is kept.
                if (!samePayload)
                {
                    state.PendingRemoteJson = incoming.PayloadJson;
                    state.PendingRemoteVersion = incoming.Version;
                    state.PendingRemoteUpdatedUtc = incoming.UpdatedUtc;
                    state.PendingRemoteDeviceId = incoming.DeviceId;
                    state.PendingRemoteDeleted = incoming.Deleted;
                    _opLog.UpsertState(state);
                }
            }
            else
            {
                fastForward.Add(incoming);
            }
        }

        if (fastForward.Count > 0)
        {
            await _store.ApplyRemote(fastForward);
            changedIds.AddRange(fastForward.Select(d => d.Id));
        }

        // Persist the token now, even if a later push fails.
        await _store.SetSyncToken(pull.ServerToken);

        // Step 2 — for every parked doc that still has ops and a remote stash, try to cash
        // in a prior decision; what can't be auto-replayed goes to the user.
        var candidates = new List<(SyncDocument Local, DocumentSyncStateEntry State, IReadOnlyList<OpRecord> Ops)>();
        foreach (var id in _opLog.DocumentsWithOps())
        {
            var state = _opLog.GetState(id);
            if (state?.PendingRemoteJson is null) continue;

            var local = await _store.Get(id);
            if (local is null) continue;

            candidates.Add((local, state, _opLog.ForDocument(id)));
        }

        var toPrompt = new List<(SyncDocument Local, DocumentSyncStateEntry State, IReadOnlyList<OpRecord> Ops)>();
        foreach (var c in candidates)
        {
            // An approval holds only while no op newer than the approved one exists. One added
            // later sends the document back to the user.
            if (c.State.ApprovedThroughOpId is { } cut
                && c.Ops[^1].OpId <= cut)
            {
                // A delete-flag mismatch between remote and local always needs the user, even when
                // approved.
                if (c.State.PendingRemoteDeleted == c.Local.Deleted)
                {
                    // Replay automatically only if every outcome applied or healed.
                    var replay = OpEngine.Replay(
                        c.Local.Type, c.State.PendingRemoteJson, c.Local.PayloadJson, c.Ops);
                    if (!replay.Fatal && replay.Outcomes.All(o =>
                            o.Result is ReplayResult.Applied or ReplayResult.AlreadyApplied))
                    {
                        merges.Add(await MergeAndPush(c.Local, c.State, c.Ops, changedIds));
                        continue;
                    }
                }

                // The approval is cleared so the prompt asks fresh instead of reusing a decision
                // whose replay would now conflict.
                c.State.ApprovedThroughOpId = null;
                _opLog.UpsertState(c.State);
            }

            toPrompt.Add(c);
        }

        // Step 3 — one modal, several rows. Until approved, a deferred doc's local ops
        // stay queued.
        var deferred = 0;
        if (toPrompt.Count > 0)
        {
            var mergeCandidates = toPrompt.Select(c => new MergeCandidate(
                c.Local.Id, c.Local.Type, OpEngine.NameOf(c.Local.Type, c.Local.PayloadJson),
                IsLegacyReplace: c.State.BaseJson is null && c.Ops.Any(o => o.OpKind == "ReplaceDocument"),
                OpEngine.Describe(c.Local.Type, c.State.BaseJson, c.State.PendingRemoteJson),
                c.State.PendingRemoteDeviceId ?? "?",
                c.State.PendingRemoteUpdatedUtc ?? default,
                c.State.PendingRemoteDeleted)).ToList();

            var decisions = await _interaction.PromptMerges(mergeCandidates);

            foreach (var c in toPrompt)
            {
                // A missing entry in the decisions counts as a deferral, the same as an explicit
                // Defer.
                if (decisions.TryGetValue(c.Local.Id, out var d) && d == MergeDecision.Accept)
                {
                    c.State.ApprovedThroughOpId = c.Ops[^1].OpId;
                    _opLog.UpsertState(c.State);
                    merges.Add(await MergeAndPush(c.Local, c.State, c.Ops, changedIds));
                }
                else
                {
                    deferred++;
                }
            }
        }

        // Step 4 — push all plain-dirty rows (not in a candidate set; those were
        // handled or deferred above).
        var candidateIds = candidates.Select(c => c.Local.Id).ToHashSet();
        var dirty = (await _store.GetDirty()).Where(d => !candidateIds.Contains(d.Id)).ToList();
        if (dirty.Count > 0)
        {
            // Watermark each document's ops BEFORE the call, so ops the user adds while
            // this is in flight are not cleared.
            var watermarks = dirty.ToDictionary(
                d => d.Id,
                d => _opLog.ForDocument(d.Id) is { Count: > 0 } o ? o[^1].OpId : 0L);

            var pushed = await _api.Push(new SyncPushRequest { DeviceId = _deviceId, Changes = dirty });
            // Rows that gained ops during the push keep their local copy; the ack is not applied.
            await _store.ApplyServerAck([.. pushed.Accepted.Where(a =>
                !watermarks.TryGetValue(a.Id, out var w) || _opLog.ForDocument(a.Id).All(o => o.OpId <= w))]);

            foreach (var ack in pushed.Accepted)
            {
                var sent = dirty.FirstOrDefault(d => d.Id == ack.Id);
                // An ack counts as ours only if it echoes this row's device and timestamp.
                // Anything else means another write won, and the row is reported as changed.
                if (sent is not null && ack.DeviceId == sent.DeviceId && ack.UpdatedUtc == sent.UpdatedUtc)
                {
                    _opLog.Clear(ack.Id, watermarks[ack.Id]);
                    // Ops added during the push are kept and rebased on the acknowledged payload,
                    // so the next merge diffs against what the server now holds.
                    if (_opLog.ForDocument(ack.Id).Count > 0)
                    {
                        _opLog.UpsertState(new DocumentSyncStateEntry
                        {
                            DocumentId = ack.Id,
                            BaseJson = ack.PayloadJson,
                            BaseServerVersion = ack.Version,
                            BaseServerUpdatedUtc = ack.UpdatedUtc,
                            FirstPendingOpUtc = DateTime.UtcNow,
                        });
                    }
                }
                else if (sent is not null)
                {
                    changedIds.Add(ack.Id);
                }
            }
        }

        // `since > 0 && token == 0` means the server is *behind* what we have —
        // it restarted or its database was removed. Flag it and let SyncAsync heal it.
        return (
            new SyncReport(merges, deferred, changedIds),
            ServerLostTheData: since > 0 && pull.ServerToken == 0);
    }

    /// <summary>
    /// Replay → apply → push one approved document.
    /// </summary>
    private async Task<MergeNote> MergeAndPush(
        SyncDocument local, DocumentSyncStateEntry state, IReadOnlyList<OpRecord> ops, List<Guid> changedIds)
    {
        var name = OpEngine.NameOf(local.Type, local.PayloadJson);
        // Only ops up to this id were approved. Later ops are left for the next round.
        var watermark = state.ApprovedThroughOpId!.Value; // caller sets it

        var result = OpEngine.Replay(local.Type, state.PendingRemoteJson, local.PayloadJson, ops);
        var applied = result.Outcomes.Count(o => o.Result is ReplayResult.Applied or ReplayResult.AlreadyApplied);
        var conflicts = result.Outcomes.Count(o => o.Result == ReplayResult.AppliedConflictTabletWon);
        var skipped = result.Outcomes.Count(o => o.Result == ReplayResult.SkippedTargetMissing);

        if (result.Fatal)
        {
            // Leave both alone; the row re-prompts on the next pull.
            return new MergeNote(local.Id, name, 0, 0, 0, Fatal: true, Lost: false);
        }

        var merged = new SyncDocument
        {
            Id = local.Id,
            Type = local.Type,
            PayloadJson = result.MergedJson,
            DeviceId = _deviceId,
            CreatedUtc = local.CreatedUtc,
            UpdatedUtc = DateTime.UtcNow,
            Version = state.PendingRemoteVersion ?? local.Version,
            Deleted = local.Deleted,
        };

        // Ops can be added while the prompt is open, so they are read again here, not taken from
        // the passed list.
        var leftover = _opLog.ForDocument(local.Id).Where(o => o.OpId > watermark).ToList();
        var beforePush = merged;
        if (leftover.Count > 0)
        {
            // A leftover whole-document replace is not folded in. The local copy then stays at the
            // merged payload until the next round.
            if (!leftover.Any(o => o.OpKind == "ReplaceDocument"))
            {
                // Fold the newer ops into the local copy; the push still sends `merged`.
                var combined = OpEngine.Replay(local.Type, merged.PayloadJson, local.PayloadJson, leftover);
                beforePush = new SyncDocument
                {
                    Id = local.Id, Type = local.Type,
                    PayloadJson = (combined.Fatal ? null : combined.MergedJson) ?? merged.PayloadJson,
                    DeviceId = _deviceId, CreatedUtc = local.CreatedUtc,
                    UpdatedUtc = StrictlyAfter(merged.UpdatedUtc),
                    Version = merged.Version,
                    Deleted = merged.Deleted,
                };
            }
        }

        // The local write happens before the push, so a failed push still leaves the merge on this
        // device.
        await _store.ApplyMerged(beforePush);
        changedIds.Add(merged.Id);

        var pushed = await _api.Push(new SyncPushRequest { DeviceId = _deviceId, Changes = [merged] });
        var ack = pushed.Accepted.FirstOrDefault(a => a.Id == merged.Id);
        if (ack is not null && ack.DeviceId == _deviceId && ack.UpdatedUtc == merged.UpdatedUtc)
        {
            _opLog.Clear(merged.Id, watermark);
            // With leftovers, or ops added during the push, applying the ack would overwrite the
            // newer local copy with the pushed payload.
            if (_opLog.ForDocument(merged.Id).Count == 0) await _store.ApplyServerAck([ack]);
            else
            {
                _opLog.UpsertState(new DocumentSyncStateEntry
                {
                    DocumentId = merged.Id,
                    BaseJson = merged.PayloadJson,
                    BaseServerVersion = ack.Version,
                    BaseServerUpdatedUtc = ack.UpdatedUtc,
                    FirstPendingOpUtc = DateTime.UtcNow,
                });
            }
            return new MergeNote(merged.Id, name, applied, conflicts, skipped,
                Fatal: false, Lost: false);
        }

        // The push was not acknowledged as sent; the next sync tries again.
        return new MergeNote(merged.Id, name, applied, conflicts, skipped,
            Fatal: false, Lost: true);
    }

    private static DateTime StrictlyAfter(DateTime than)
    {
        var now = DateTime.UtcNow;
        // This covers clock steps or equal readings. For example, if `than` is ahead of now, the
        // result is `than` plus one tick.
        return now > than ? now : than.AddTicks(1);
    }
}
