// CyteMex — shared Z_2 recording clock.
//
// [ElapsedSeconds] is deterministic and driven by an injected
// [IMonotonicClock], so tests run without a wall clock. [Stop] freezes the
// reading; [Start] runs on from a given offset.
//
// It reports a number. It says NOTHING about a message, a label, or a resting
// position — a test over [ElapsedSeconds] stays valid under any copy rewrite.
using System;

namespace CyteMex.UI.Services;

public sealed class Z2RecordingClock
{
    private readonly IMonotonicClock _mono;
    private TimeSpan? _startedAt;
    private double _fromSeconds;
    private double? _stoppedAtSeconds;

    public Z2RecordingClock(IMonotonicClock mono)
    {
        _mono = mono;
    }

    public void Start(double fromSeconds = 0)
    {
        _fromSeconds = fromSeconds;
        _stoppedAtSeconds = null;
        _startedAt = _mono.Now;
    }

    /// <summary>
    /// A stopped reading wins; with no Start since construction or Reset it reads 0. Example:
    /// Start(10) followed by 2.5 s of monotonic time reads 12.5.
    /// </summary>
    public double ElapsedSeconds =>
        _stoppedAtSeconds ?? (_startedAt is { } t ? _fromSeconds + (_mono.Now - t).TotalSeconds : 0);

    public bool Running => _startedAt is not null;

    public void Stop()
    {
        // Reads ElapsedSeconds before clearing _startedAt so the running time is captured; a
        // second Stop keeps the same frozen value.
        _stoppedAtSeconds = ElapsedSeconds;
        _startedAt = null;
    }

    public void Reset()
    {
        _startedAt = null;
        _stoppedAtSeconds = null;
        _fromSeconds = 0;
    }
}
