using Bunit;
using CyteMex.Tests.UI;
using CyteMex.UI.Components;
using CyteMex.UI.Services;
using Microsoft.AspNetCore.Components.Web;

namespace CyteMex.Tests.Z2;

/// <summary>The Z2 screen (<c>/z2/{id}</c>) on the app's services; the recording clock is moved by hand.</summary>
public abstract class Z2Screen : UiContext
{
    protected sealed class HandClock : IMonotonicClock
    {
        public TimeSpan Now { get; set; }
    }

    protected readonly HandClock Clock;

    protected Z2Screen() : this(new HandClock()) { }

    private Z2Screen(HandClock clock) : base(clock) => Clock = clock;

    protected IZ2Store Store => Get<IZ2Store>();

    protected IRenderedComponent<Z2AnalysisPage> Open(Guid id) => Render<Z2AnalysisPage>(p => p.Add(x => x.Id, id));

    /// <summary>
    /// A tap on the section's row in the recording tab at the given clock time. Awaited: while the
    /// clock runs, the readout's timer renders on another thread, and bunit's Click only queues
    /// the event behind that render.
    /// </summary>
    protected Task Tap(IRenderedComponent<Z2AnalysisPage> cut, string section, double atSeconds)
    {
        Clock.Now = TimeSpan.FromSeconds(atSeconds);
        return cut.FindAll("tbody.z2-seg").First(b => b.QuerySelector(".z2-fz-name")!.TextContent.Contains(section))
            .QuerySelector("tr")!.ClickAsync(new MouseEventArgs { Detail = 1 });
    }
}
