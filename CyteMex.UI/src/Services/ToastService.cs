namespace CyteMex.UI.Services;

/// <summary>
/// A timed toast: a message that appears and disappears on its own. One at a time - a toast
/// still on screen is replaced rather than queued.
///
/// Every toast is also kept in <see cref="History"/>, so a notice that has already gone can
/// still be read.
/// </summary>
public sealed class ToastService
{
    /// <summary>How long a toast rests on screen before it begins to leave.</summary>
    public static readonly TimeSpan DefaultDuration = TimeSpan.FromMilliseconds(1800);

    /// <summary>How long it spends leaving, after <see cref="DefaultDuration"/> (slide out and fade).</summary>
    public static readonly TimeSpan LeaveDuration = TimeSpan.FromMilliseconds(220);

    private readonly List<string> _history = new();
    private int _seq;

    public string? Current { get; private set; }

    /// <summary>
    /// True while the current toast is on its way out, so the host can play the exit animation
    /// before the component disappears. Meaningless once <see cref="Current"/> is null.
    /// </summary>
    public bool Leaving { get; private set; }

    /// <summary>
    /// Messages shown, oldest first, bounded to the last 20.
    /// </summary>
    public IReadOnlyList<string> History => _history;

    public event Action? Changed;

    /// <summary>
    /// Shows <paramref name="message"/> for <paramref name="duration"/> (or <see cref="DefaultDuration"/>);
    /// the slide-out begins <see cref="LeaveDuration"/> before the toast is cleared.
    /// </summary>
    public async Task Show(string message, TimeSpan? duration = null)
    {
        var d = duration ?? DefaultDuration;
        // Each call takes a new sequence number. A later Show bumps it, so an earlier call that is
        // still waiting sees the mismatch and returns without clearing the newer toast.
        var seq = ++_seq;
        Current = message;
        _history.Add(message);
        if (_history.Count > 20) _history.RemoveAt(0);
        // This is reset because the toast being replaced may have been mid-exit.
        Leaving = false;
        Changed?.Invoke();
        // With the defaults, 1800 - 220 gives 1580 ms at rest, then 220 ms leaving, 1800 ms in
        // all. A duration of 220 ms or less skips the exit phase and just clears.
        var rest = d - LeaveDuration;
        if (rest > TimeSpan.Zero)
        {
            await Task.Delay(rest);
            if (seq != _seq) return;
            Leaving = true;
            Changed?.Invoke();
            await Task.Delay(LeaveDuration);
        }
        else
        {
            await Task.Delay(d);
        }
        if (seq != _seq) return;
        Current = null;
        Leaving = false;
        Changed?.Invoke();
    }
}
