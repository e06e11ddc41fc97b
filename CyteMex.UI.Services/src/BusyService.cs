namespace CyteMex.UI.Services;

/// <summary>
/// Shared busy/progress flag for long-running network operations (login,
/// substance refresh, XLSX export). The layout listens and shows the global
/// loading overlay, so no page or service has to blank itself or freeze the
/// viewport while it waits.
///
/// Re-entrant / overlapping safe: <see cref="Begin"/> returns a disposable
/// scope and the flag only clears when the LAST open scope disposes, so
/// nested operations cannot clear the overlay early. Raises
/// <see cref="Changed"/> so only the layout re-renders.
/// </summary>
public sealed class BusyService
{
    private int _count;

    public bool IsBusy => System.Threading.Volatile.Read(ref _count) > 0;

    public event Action? Changed;

    public IDisposable Begin()
    {
        // Only the 0→1 transition notifies, so nested scopes do not cause extra re-renders.
        if (System.Threading.Interlocked.Increment(ref _count) == 1)
        {
            Changed?.Invoke();
        }
        return new Scope(this);
    }

    private void End()
    {
        // Only the 1→0 transition notifies. Changed runs on whichever thread disposes the last
        // scope.
        if (System.Threading.Interlocked.Decrement(ref _count) == 0)
        {
            Changed?.Invoke();
        }
    }

    private sealed class Scope(BusyService owner) : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            // A repeated Dispose is a no-op, so one scope can never decrement the count twice.
            if (System.Threading.Interlocked.Exchange(ref _disposed, 1) == 0)
            {
                owner.End();
            }
        }
    }
}
