// Stands in for the platform's UI thread and its dispatcher (DispatcherProvider, MainThread).
using System.Collections.Concurrent;
using Microsoft.Maui.Dispatching;

namespace MauiHost;

/// <summary>One thread that runs posted work in order, like a UI thread; awaits on it come back to it.</summary>
public sealed class MainLoop : SynchronizationContext, IDispatcher, IDispatcherProvider
{
    private readonly BlockingCollection<Action> _queue = new();
    private Thread? _thread;

    public bool IsDispatchRequired => Thread.CurrentThread != _thread;

    /// <summary>Runs the loop on the calling thread until <paramref name="stop"/> is cancelled.</summary>
    public void Run(CancellationToken stop)
    {
        _thread = Thread.CurrentThread;
        SetSynchronizationContext(this);
        try
        {
            foreach (var action in _queue.GetConsumingEnumerable(stop))
            {
                try { action(); }
                catch (Exception e) { Console.Error.WriteLine(e); }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    public override void Post(SendOrPostCallback d, object? state) => _queue.Add(() => d(state));

    public override void Send(SendOrPostCallback d, object? state)
    {
        if (!IsDispatchRequired) d(state);
        else InvokeAsync(() => d(state)).GetAwaiter().GetResult();
    }

    public Task InvokeAsync(Action action)
    {
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _queue.Add(() =>
        {
            try { action(); done.SetResult(); }
            catch (Exception e) { done.SetException(e); }
        });
        return done.Task;
    }

    public bool Dispatch(Action action)
    {
        _queue.Add(action);
        return true;
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        _ = Task.Delay(delay).ContinueWith(_ => Dispatch(action), TaskScheduler.Default);
        return true;
    }

    public IDispatcherTimer CreateTimer() => new LoopTimer(this);

    /// <summary>One UI thread serves every caller.</summary>
    public IDispatcher? GetForCurrentThread() => this;

    /// <summary>Installs the loop as the dispatcher of MAUI and the main thread of Essentials.</summary>
    public void Install()
    {
        DispatcherProvider.SetCurrent(this);
        Internals.Call(typeof(Microsoft.Maui.ApplicationModel.MainThread), "SetCustomImplementation",
            (Func<bool>)(() => !IsDispatchRequired), (Action<Action>)(a => Dispatch(a)));
    }

    private sealed class LoopTimer(MainLoop loop) : IDispatcherTimer
    {
        private Timer? _timer;

        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning => _timer is not null;
        public event EventHandler? Tick;

        public void Start()
        {
            Stop();
            _timer = new Timer(_ => loop.Dispatch(OnTick), null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
        }

        public void Stop()
        {
            _timer?.Dispose();
            _timer = null;
        }

        private void OnTick()
        {
            if (!IsRepeating) Stop();
            Tick?.Invoke(this, EventArgs.Empty);
        }
    }
}
