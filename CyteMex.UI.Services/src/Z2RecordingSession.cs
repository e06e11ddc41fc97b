/*
 * Drives one recording of a stored analysis. The first Tap only starts it, and each later Tap logs
 * a measurement with a cycle number and the section's carried-forward rating, quantity and
 * parameter values. Edits, interruptions and undo write straight to the store and then refresh the
 * cached analysis. After each change the session's cursor and running values are saved as a
 * checkpoint, anchored to a UTC instant and an elapsed time, so a later session on the same
 * analysis can resume or finish it. When a live-recording registry is given, starting or resuming
 * claims the analysis, and mutating calls first check whether another session took it over.
 */
using Soltelix.Core.Z2;

namespace CyteMex.UI.Services;

/// <summary>
/// One Z2 recording, persisting through <see cref="IZ2Store"/> and
/// checkpointing its session state so an interrupted recording can be resumed.
/// </summary>
public sealed partial class Z2RecordingSession
{
    private readonly IZ2Store _store;
    private readonly Guid _analysisId;
    /// <summary>
    /// Cached copy of the stored analysis. Reload replaces it, so lookups see what was just written
    /// to the store.
    /// </summary>
    private Z2Analysis _a;
    /// <summary>
    /// False until the first measurement after starting. It forces that measurement into cycle 1
    /// whatever the section order.
    /// </summary>
    private bool _firstLogDone;
    /// <summary>
    /// Start, in seconds, of an interruption that has begun but is not committed yet. Non-null
    /// means one is open.
    /// </summary>
    private double? _pendingInterruptionStartSec;

    private readonly IZ2CheckpointStore? _checkpoints;
    private readonly TimeProvider _time;
    /// <summary>
    /// The anchor pairs a UTC instant with the recording's elapsed seconds at that instant. Resume
    /// extrapolates the current elapsed time from this pair.
    /// </summary>
    private DateTime _anchorUtc;
    private double _anchorElapsedSec;
    /// <summary>
    /// Checkpoint loaded at construction that has not been resumed or finished yet. While it is
    /// set, Abandon leaves everything untouched.
    /// </summary>
    private Z2RecordingCheckpoint? _pending;

    // Singleton that keeps live capture exclusive to one session.
    private readonly Z2LiveRecordings? _live;
    /// <summary>
    /// True only between Claim and Release. Ownership is checked only while this is set.
    /// </summary>
    private bool _claimed;

    // Session-local edit memory.
    private readonly LinkedList<Action> _undo = new();
    /// <summary>
    /// Per-section values that the next measurement of that section inherits. Parameter values are
    /// keyed by section and parameter.
    /// </summary>
    private readonly Dictionary<Guid, int> _sessRating = new();
    private readonly Dictionary<Guid, double> _sessQty = new();
    private readonly Dictionary<(Guid sectionId, Guid parameterId), double> _sessParam = new();

    public Z2RecordingSession(IZ2Store store, Guid analysisId, IZ2CheckpointStore? checkpoints = null, TimeProvider? time = null,
        Z2LiveRecordings? live = null)
    {
        _store = store;
        _analysisId = analysisId;
        _checkpoints = checkpoints;
        _time = time ?? TimeProvider.System;
        _live = live;
        // Fetch throws for an unknown analysis id, so construction fails there. The checkpoint is
        // read after _a because validating the resume offer needs the cached sections and
        // measurements.
        _a = Fetch();
        LoadPendingResume();
    }

    public bool Started { get; private set; }
    public bool Stopped { get; private set; }
    public int CurrentCycle { get; private set; }
    public Guid? SelectedSectionId { get; private set; }
    public Guid? LastMeasurementId { get; private set; }
    public int InterruptionCount => _a.Interruptions.Count;
    public double? InterruptionStartSeconds => _pendingInterruptionStartSec;
    public bool InterruptionInProgress => _pendingInterruptionStartSec is not null;
    public bool CanUndo => _undo.Count > 0;

    Z2Analysis Fetch() => _store.GetAnalysis(_analysisId)
                          ?? throw new InvalidOperationException($"Z2Analysis {_analysisId} not found.");
    void Reload()
    {
        _a = Fetch();
        AlignRunningParameters();
    }

    /// <summary>
    /// Adds the measurement returned by the store to the cache without a round trip, unless it is
    /// already there.
    /// </summary>
    void Adopt(Z2Measurement saved)
    {
        if (_a.Measurements.All(x => x.Id != saved.Id)) _a.Measurements.Add(saved);
        AlignRunningParameters();
    }

    void AlignRunningParameters()
    {
        // Drops running values whose parameter no longer exists in the analysis.
        foreach (var k in _sessParam.Keys.Where(k => _a.Parameters.All(p => p.Id != k.parameterId)).ToList())
            _sessParam.Remove(k);

        // Seeds missing running values from each section's latest measurement. Existing entries
        // win, so a value carried forward by SetParameterValue is kept. Example: section S last
        // logged P=4.2 and has no entry, so (S,P) becomes 4.2.
        foreach (var s in _a.Sections)
        {
            var m = _a.Measurements.LastOrDefault(m => m.SectionId == s.Id);
            if (m is null) continue;
            foreach (var p in Z2Parameters.ForSection(_a, s.Id))
                if (!_sessParam.ContainsKey((s.Id, p.Id))
                    && Z2Parameters.ValueOf(m, p.Id) is double v)
                    _sessParam[(s.Id, p.Id)] = v;
        }
    }

    public double RunningValue(Guid sectionId, Guid parameterId)
        => _sessParam.TryGetValue((sectionId, parameterId), out var v)
            ? v
            : Z2Parameters.DefaultOf(_a, parameterId);

    /// <summary>
    /// Null when nothing has been logged yet or the last measurement is no longer in the cache.
    /// </summary>
    public double? LastValue(Guid parameterId)
    {
        if (LastMeasurementId is not Guid id) return null;
        var m = _a.Measurements.FirstOrDefault(x => x.Id == id);
        return m is null ? null : Z2Parameters.ValueOf(m, parameterId);
    }

    /// <summary>
    /// Changes a parameter on the last logged measurement. With carryForward, later taps of the
    /// section inherit the value too. Undo restores the stored value and the prior running entry.
    /// </summary>
    public void SetParameterValue(Guid parameterId, double value, bool carryForward)
    {
        if (Stopped || LostToAnotherSession() || LastMeasurementId is not Guid mid || SelectedSectionId is not Guid sid) return;
        var last = _a.Measurements.FirstOrDefault(x => x.Id == mid);
        if (last is null) return;
        var sectionId = sid;
        // Parameters that do not belong to the selected section are ignored.
        if (Z2Parameters.ForSection(_a, sectionId).All(p => p.Id != parameterId)) return;
        var measurementId = last.Id;
        var prevValue = Z2Parameters.ValueOf(last, parameterId);
        // Remembers whether a running entry existed, so undo removes it instead of writing a stale
        // value.
        bool hadRunning = _sessParam.TryGetValue((sectionId, parameterId), out var prevRunning);
        _store.SetMeasurementParameterValue(_analysisId, measurementId, parameterId, value);
        if (carryForward) _sessParam[(sectionId, parameterId)] = value;
        PushUndo(() =>
        {
            _store.SetMeasurementParameterValue(_analysisId, measurementId, parameterId, prevValue);
            if (hadRunning) _sessParam[(sectionId, parameterId)] = prevRunning;
            else _sessParam.Remove((sectionId, parameterId));
        });
        Reload();
        SaveCheckpoint();
    }

    public void Sync() => Reload();

    /// <summary>
    /// Compares cheaply: measurement and interruption counts, the last measurement's id, and JSON
    /// forms of sections, parameters and header.
    /// </summary>
    public bool InStepWith(Z2Analysis stored)
        => stored.Measurements.Count == _a.Measurements.Count
           && stored.Measurements.LastOrDefault()?.Id == _a.Measurements.LastOrDefault()?.Id
           && stored.Interruptions.Count == _a.Interruptions.Count
           && SyncJson.Serialize(stored.Sections) == SyncJson.Serialize(_a.Sections)
           && SyncJson.Serialize(stored.Parameters) == SyncJson.Serialize(_a.Parameters)
           && SyncJson.Serialize(stored.Header) == SyncJson.Serialize(_a.Header);

    /// <summary>
    /// Throws when the section is not in the cached analysis.
    /// </summary>
    int OrderOf(Guid sectionId) => _a.Sections.First(s => s.Id == sectionId).Order;

    /// <summary>
    /// Keeps only the three most recent reverts. Pushing a fourth drops the oldest.
    /// </summary>
    void PushUndo(Action revert)
    {
        _undo.AddLast(revert);
        if (_undo.Count > 3) _undo.RemoveFirst();
    }

    public void Tap(Guid sectionId, double elapsedHm)
    {
        if (Stopped || LostToAnotherSession()) return;
        // The first tap only starts the recording: it claims, stamps the start, anchors elapsed
        // time at zero and checkpoints. No measurement is logged, and the arguments are unused.
        if (!Started)
        {
            Started = true;
            Claim();
            StampRecordingStart();
            MoveAnchor(0);
            SaveCheckpoint();
            return;
        }
        // An unknown section triggers a reload in case it was added to the store. If it is still
        // absent, the First calls below throw.
        if (_a.Sections.All(s => s.Id != sectionId)) Reload();

        // Tapping a section ordered at or before the selected one opens a new cycle. Example: with
        // order A=1, B=2, C=3, B selected and cycle 2, tapping C keeps cycle 2, while tapping A or
        // B gives cycle 3.
        int cycle = !_firstLogDone
            ? 1
            : OrderOf(sectionId) <= OrderOf(SelectedSectionId!.Value) ? CurrentCycle + 1 : CurrentCycle;

        var section = _a.Sections.First(s => s.Id == sectionId);
        // Rating and quantity come from the session's last edit for this section, otherwise from
        // the section's defaults.
        int perf = _sessRating.TryGetValue(sectionId, out var qr) ? qr : section.DefaultRating;
        double qty = _sessQty.TryGetValue(sectionId, out var q) ? q : section.DefaultQuantity;

        var values = Z2Parameters.ForSection(_a, sectionId)
            .ToDictionary(p => p.Id, p => RunningValue(sectionId, p.Id));
        var m = _store.AddMeasurement(_analysisId, sectionId, cycle,
            Z2Time.SecondsFromHm(elapsedHm), perf, qty, values);

        // Captures the cursor so undo can delete the measurement and restore it. Running values
        // are not reverted.
        var prevSelected = SelectedSectionId;
        var prevCycle = CurrentCycle;
        var prevLast = LastMeasurementId;
        var prevFirstLogDone = _firstLogDone;
        var measurementId = m.Id;

        _firstLogDone = true;
        CurrentCycle = cycle;
        SelectedSectionId = sectionId;
        LastMeasurementId = m.Id;
        PushUndo(() =>
        {
            _store.DeleteMeasurement(_analysisId, measurementId);
            SelectedSectionId = prevSelected;
            CurrentCycle = prevCycle;
            LastMeasurementId = prevLast;
            _firstLogDone = prevFirstLogDone;
        });
        Adopt(m);
        // Anchors to this measurement's frame time, so a resume continues from here.
        MoveAnchor(m.FrameSeconds);
        SaveCheckpoint();
    }

    /// <summary>
    /// Each setter changes one field of the last measurement and keeps the other.
    /// </summary>
    public void SetRating(int leistungsgrad) => EditLast(perf: leistungsgrad);
    public void SetQuantity(double quantity) => EditLast(qty: quantity);

    /// <summary>
    /// Changes only the default for later taps, not any stored measurement.
    /// </summary>
    public void SetSectionDefaultQuantity(Guid sectionId, double quantity)
    {
        _sessQty[sectionId] = quantity;
        SaveCheckpoint();
    }

    /// <summary>
    /// Rewrites the last measurement, keeping its section, cycle and frame. The new rating and
    /// quantity also become the section's session values, and undo restores both.
    /// </summary>
    void EditLast(int? perf = null, double? qty = null)
    {
        if (Stopped || LostToAnotherSession() || LastMeasurementId is not Guid || SelectedSectionId is not Guid) return;
        var m = _a.Measurements.FirstOrDefault(x => x.Id == LastMeasurementId!.Value);
        var section = _a.Sections.FirstOrDefault(s => s.Id == SelectedSectionId!.Value);
        if (m is null || section is null) return;
        var prevPerf = m.Performance;
        var prevQty = m.Quantity;
        bool hadSessR = _sessRating.TryGetValue(section.Id, out var prevSessR);
        bool hadSessQ = _sessQty.TryGetValue(section.Id, out var prevSessQ);
        int p = perf ?? m.Performance;
        double q = qty ?? m.Quantity;
        _store.UpdateMeasurement(_analysisId, m.Id, m.SectionId, m.CycleNumber, m.FrameSeconds, p, q);
        _sessRating[section.Id] = p;
        _sessQty[section.Id] = q;
        var measurementId = m.Id;
        var mSection = m.SectionId;
        var sectionId = section.Id;
        var cycle = m.CycleNumber;
        var frame = m.FrameSeconds;
        PushUndo(() =>
        {
            _store.UpdateMeasurement(_analysisId, measurementId, mSection, cycle, frame, prevPerf, prevQty);
            if (hadSessR) _sessRating[sectionId] = prevSessR;
            else _sessRating.Remove(sectionId);
            if (hadSessQ) _sessQty[sectionId] = prevSessQ;
            else _sessQty.Remove(sectionId);
        });
        Reload();
        SaveCheckpoint();
    }

    /// <summary>
    /// Records the start locally only. Nothing reaches the store until CommitInterruption, and a
    /// second start while one is open is ignored.
    /// </summary>
    public void StartInterruption(double atHm)
    {
        if (Stopped || LostToAnotherSession() || InterruptionInProgress) return;
        _pendingInterruptionStartSec = Z2Time.SecondsFromHm(atHm);
        SaveCheckpoint();
    }

    /// <summary>
    /// Writes an interruption from the open start to atHm and closes it. A null description is
    /// stored as an empty string.
    /// </summary>
    public void CommitInterruption(double atHm, string description)
    {
        if (_pendingInterruptionStartSec is null || LostToAnotherSession()) return;
        var it = _store.AddInterruption(_analysisId,
            _pendingInterruptionStartSec.Value, Z2Time.SecondsFromHm(atHm), description ?? "", true);
        _pendingInterruptionStartSec = null;
        var interruptionId = it.Id;
        PushUndo(() => _store.DeleteInterruption(_analysisId, interruptionId));
        Reload();
        SaveCheckpoint();
    }

    /// <summary>
    /// Discards the open start without a store write or an undo entry.
    /// </summary>
    public void CancelInterruption()
    {
        if (LostToAnotherSession()) return;
        _pendingInterruptionStartSec = null;
        SaveCheckpoint();
    }

    /// <summary>
    /// Runs the newest revert and then reloads, so the cache reflects the reverted store.
    /// </summary>
    public void Undo()
    {
        if (_undo.Count == 0 || LostToAnotherSession()) return;
        var action = _undo.Last!.Value;
        _undo.RemoveLast();
        action();
        Reload();
        SaveCheckpoint();
    }

    /// <summary>
    /// Stopped is set first, so SaveCheckpoint becomes a no-op and the cleared checkpoint stays
    /// cleared.
    /// </summary>
    public void Stop()
    {
        if (LostToAnotherSession()) return;
        Stopped = true;
        StampRecordingEnd();
        ClearCheckpoint();
        Release();
    }

    // Live capture is exclusive: a session that lost the recording
    // to another session stops and drops its pending edits.
    public bool TakenOver { get; private set; }

    void Claim()
    {
        if (_live is null) return;
        _live.Claim(_analysisId, this);
        _claimed = true;
    }

    void Release()
    {
        if (_live is null || !_claimed) return;
        _live.Release(_analysisId, this);
        _claimed = false;
    }

    /// <summary>
    /// Once ownership is lost, the result sticks. The session stops and drops its open interruption
    /// and undo history, but never stamps the end or clears the checkpoint. It returns false when
    /// there is no registry or no claim.
    /// </summary>
    bool LostToAnotherSession()
    {
        if (TakenOver) return true;
        if (_live is null || !_claimed || _live.IsOwner(_analysisId, this)) return false;
        TakenOver = true;
        Stopped = true;
        _pendingInterruptionStartSec = null;
        _undo.Clear();
        return true;
    }

    /// <summary>
    /// Stamps the end and drops the checkpoint and the claim, as Stop does, but leaves Stopped
    /// unchanged.
    /// </summary>
    public void Abandon()
    {
        // While a resume offer is open, or after losing the recording to
        // another session, the stored data and the checkpoint stay untouched.
        if (_pending is not null) return;
        if (LostToAnotherSession()) return;
        StampRecordingEnd();
        ClearCheckpoint();
        Release();
    }

    public Z2ResumeOffer? PendingResume { get; private set; }

    /// <summary>
    /// Reads this analysis's checkpoint into the resume offer. It can be resumed while the
    /// section and the measurement it points at still stand in the stored analysis.
    /// </summary>
    void LoadPendingResume()
    {
        // A checkpoint can be resumed only if its selected section and last measurement, when set,
        // still exist. Example: if the measurement was deleted elsewhere, the offer shows with
        // CanResume false.
        _pending = _checkpoints?.Load(_analysisId);
        if (_pending is not { } cp) { PendingResume = null; return; }
        var section = _a.Sections.FirstOrDefault(s => s.Id == cp.SelectedSectionId);
        bool canResume = (cp.SelectedSectionId is null || section is not null)
                         && (cp.LastMeasurementId is null || _a.Measurements.Any(m => m.Id == cp.LastMeasurementId));
        // The anchor is shown in local time.
        PendingResume = new Z2ResumeOffer(cp.AnchorUtc.ToLocalTime(), cp.CurrentCycle, section?.Name,
            canResume, cp.PendingInterruptionStartSec is not null);
    }

    /// <summary>
    /// Ends the interrupted recording instead of resuming it; true when an open interruption was
    /// dropped with it.
    /// </summary>
    public bool FinishInterrupted()
    {
        // Stamps the end and clears the checkpoint without claiming. The stamp still happens while
        // Started is false if the header has a start or the analysis has measurements.
        if (_pending is not { } cp) return false;
        _pending = null;
        PendingResume = null;
        StampRecordingEnd();
        ClearCheckpoint();
        return cp.PendingInterruptionStartSec is not null;
    }

    /// <summary>
    /// Re-reads the store and the checkpoint, since either may have changed since construction, and
    /// throws if the checkpoint is gone or no longer resumable.
    /// </summary>
    public double Resume()
    {
        if (_pending is null)
            throw new InvalidOperationException("There is no interrupted recording that can be resumed.");

        // Refresh from the store before re-reading the checkpoint.
        Reload();
        LoadPendingResume();

        if (_pending is not { } cp || PendingResume is not { CanResume: true })
            throw new InvalidOperationException("There is no interrupted recording that can be resumed.");

        Started = true;
        Claim();
        _firstLogDone = cp.FirstLogDone;
        CurrentCycle = cp.CurrentCycle;
        SelectedSectionId = cp.SelectedSectionId;
        LastMeasurementId = cp.LastMeasurementId;
        _pendingInterruptionStartSec = cp.PendingInterruptionStartSec;
        // Session values are restored only for sections and parameters that still exist.
        foreach (var (sectionId, r) in cp.Ratings)
            if (_a.Sections.Any(s => s.Id == sectionId)) _sessRating[sectionId] = r;
        foreach (var (sectionId, q) in cp.Quantities)
            if (_a.Sections.Any(s => s.Id == sectionId)) _sessQty[sectionId] = q;
        foreach (var p in cp.Parameters)
            if (_a.Sections.Any(s => s.Id == p.SectionId) && _a.Parameters.Any(x => x.Id == p.ParameterId))
                _sessParam[(p.SectionId, p.ParameterId)] = p.Value;
        _anchorUtc = cp.AnchorUtc;
        _anchorElapsedSec = cp.AnchorElapsedSeconds;
        _pending = null;
        PendingResume = null;
        Reload();
        SaveCheckpoint();
        // Returns the elapsed seconds to continue from. Example: anchor elapsed 120 s saved 30 s
        // ago gives 150, but a measurement at 160 s raises it to 160. A negative wall-clock
        // difference counts as 0.
        var now = _time.GetUtcNow().UtcDateTime;
        double elapsed = (now - cp.AnchorUtc.ToUniversalTime()).TotalSeconds;
        double floor = cp.AnchorElapsedSeconds;
        if (_a.Measurements.Count > 0) floor = Math.Max(floor, _a.Measurements.Max(m => m.FrameSeconds));
        if (_a.Interruptions.Count > 0) floor = Math.Max(floor, _a.Interruptions.Max(i => i.StopSeconds));
        if (cp.PendingInterruptionStartSec is { } ps) floor = Math.Max(floor, ps);
        return Math.Max(floor, cp.AnchorElapsedSeconds + Math.Max(0, elapsed));
    }

    void MoveAnchor(double elapsedSeconds)
    {
        _anchorUtc = _time.GetUtcNow().UtcDateTime;
        _anchorElapsedSec = elapsedSeconds;
    }

    void SaveCheckpoint()
    {
        // No-op without a checkpoint store, before starting or after stopping. The dictionaries
        // are copied so later edits cannot alter the saved object.
        if (_checkpoints is null || !Started || Stopped) return;
        try
        {
            _checkpoints.Save(new Z2RecordingCheckpoint
            {
                AnalysisId = _analysisId,
                AnchorUtc = _anchorUtc,
                AnchorElapsedSeconds = _anchorElapsedSec,
                FirstLogDone = _firstLogDone,
                CurrentCycle = CurrentCycle,
                SelectedSectionId = SelectedSectionId,
                LastMeasurementId = LastMeasurementId,
                PendingInterruptionStartSec = _pendingInterruptionStartSec,
                Ratings = new Dictionary<Guid, int>(_sessRating),
                Quantities = new Dictionary<Guid, double>(_sessQty),
                Parameters = _sessParam
                    .Select(kv => new Z2CheckpointParameter(kv.Key.sectionId, kv.Key.parameterId, kv.Value))
                    .ToList(),
            });
        }
        catch
        {
            // Checkpointing is extra safety; a failed write must never break
            // an in-progress recording.
        }
    }

    void ClearCheckpoint()
    {
        if (_checkpoints is null) return;
        try
        {
            _checkpoints.Clear(_analysisId);
        }
        catch
        {
            // Swallowed for the same reason as SaveCheckpoint.
        }
    }

    /// <summary>
    /// Skips analyses where nothing was ever recorded, and sets the end only once, in local time.
    /// </summary>
    public void StampRecordingEnd()
    {
        if (!Started && _a.Header.RecordingStart is null && _a.Measurements.Count == 0) return;
        if (_a.Header.RecordingEnd is not null) return;
        _a.Header.RecordingEnd = DateTime.Now;
        _store.SetHeader(_analysisId, _a.Header);
        Reload();
    }

    void StampRecordingStart()
    {
        var h = _a.Header;
        // An existing date or start is kept, so a later start never overwrites the first stamp.
        if (h.RecordingDate is not null || h.RecordingStart is not null) return;
        var now = DateTime.Now;
        h.RecordingDate = now.Date;
        h.RecordingStart = now;
        _store.SetHeader(_analysisId, h);
        Reload();
    }

    /// <summary>
    /// Returns the session to not-started, clears the recording in the store and removes the claim,
    /// checkpoint and resume offer. The final Reload fetches the cleared analysis.
    /// </summary>
    public void Reset()
    {
        if (LostToAnotherSession()) return;
        _store.ClearRecording(_analysisId);
        Release();
        Started = false;
        Stopped = false;
        _firstLogDone = false;
        CurrentCycle = 0;
        SelectedSectionId = null;
        LastMeasurementId = null;
        _pendingInterruptionStartSec = null;
        _undo.Clear();
        _sessRating.Clear();
        _sessQty.Clear();
        _sessParam.Clear();
        _pending = null;
        PendingResume = null;
        ClearCheckpoint();
        Reload();
    }
}
