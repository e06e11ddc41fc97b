using System.Timers;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using CyteMex.UI.Services;
using Timer = System.Timers.Timer;

namespace CyteMex.UI.Components;

/// <summary>
/// The live reading of the Z2 recording clock, for the places that show an elapsed time
/// while recording.
///
/// It reads the shared clock and renders one number from it: one source of truth
/// for the elapsed time, not a second timer that could drift from the clock. The local
/// timer only polls the clock while it runs and re-renders when the formatted text changes.
///
/// SinceSeconds is an instant on the Z2 elapsed clock; the readout formats the clock's
/// reading minus that instant.
/// </summary>
public class Z2ClockReadout : ComponentBase, IDisposable
{
    private const int TickMs = 100;

    private Timer? _timer;
    private string _text = "";

    [Parameter, EditorRequired] public Z2RecordingClock Clock { get; set; } = null!;
    /// <summary>An instant on the Z2 elapsed clock in seconds; the reading starts there.</summary>
    [Parameter] public double SinceSeconds { get; set; }
    [Parameter, EditorRequired] public Func<double, string> Format { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "span");
        __builder.AddAttribute(1, "class", "num-mono");
        __builder.AddContent(2, _text);
        __builder.CloseElement();
    }

    /// <summary>
    /// Example: clock at 12.5 and SinceSeconds 2.0 gives Format(10.5).
    /// </summary>
    private string Current() => Format(Clock.ElapsedSeconds - SinceSeconds);

    protected override void OnParametersSet()
    {
        _text = Current();
        // A stopped clock shows only the reading taken here, so a paused readout stays frozen
        // until parameters are set again.
        if (Clock.Running) StartTimer(); else StopTimer();
    }

    private void StartTimer()
    {
        // OnParametersSet can run many times while recording; this guard keeps a single timer.
        if (_timer != null) return;
        _timer = new System.Timers.Timer(TickMs) { AutoReset = true };
        _timer.Elapsed += (_, _) => Tick();
        _timer.Start();
    }

    private void StopTimer()
    {
        _timer?.Stop();
        _timer?.Dispose();
        _timer = null;
    }

    private void Tick()
    {
        // Runs on a timer thread and marshals only when the text differs, so a format in whole
        // seconds re-renders about once in ten ticks.
        if (Current() == _text) return;
        InvokeAsync(() => { _text = Current(); StateHasChanged(); });
    }

    public void Dispose() => StopTimer();
}
