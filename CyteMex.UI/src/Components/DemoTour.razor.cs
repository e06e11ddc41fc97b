/*
 * Shows a step-by-step guided tour overlay whenever demo mode and the shared tour state are both
 * active. A Changed event from the shared state starts or stops a run, and Begin picks the step
 * list by tour id. Next, Back and Skip move through the steps or finish the tour, and Advance may
 * navigate to a step's screen and flag a measurement. OnAfterRenderAsync then measures the target
 * through a JavaScript module and places the spotlight and card from the returned rectangle.
 * Finishing logs the outcome, marks the tour done and stops the shared state.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using CyteMex.UI.Services;
using CyteMex.UI.Services.Demo;

namespace CyteMex.UI.Components;

/// <summary>
/// Guided demo tour. Renders nothing unless demo mode is on and a tour is active.
/// </summary>
public class DemoTour : ComponentBase, IAsyncDisposable
{
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private IDemoActivityLogger ActLog { get; set; } = default!;
    [Inject] private LocService Loc { get; set; } = default!;
    /// <summary>
    /// Shared tour state whose Active, CurrentTour, Done, Stop, MarkDoneAsync and Changed members
    /// drive this component; the Changed handler added in OnInitialized is removed in DisposeAsync.
    /// </summary>
    [Inject] private DemoTourState Tour { get; set; } = default!;
    [Inject] private DemoOptions Demo { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // When either flag is off nothing renders, but the step fields keep their values.
        if (Demo.Enabled && Tour.Active)
        {
            var r = _rect;
            // With a measured target, a blocker plus a spotlight padded 6px on every side is
            // drawn; for example X=100 and W=50 give left 94 and width 62.
            if (r is not null)
            {
                __builder.AddMarkupContent(0, "<div class=\"tour-blocker\" b-n8dgi9g5kc></div>\r\n        ");
                __builder.OpenElement(1, "div");
                __builder.AddAttribute(2, "class", "tour-spot");
                __builder.AddAttribute(3, "style", $"left:{Px(r.X - 6)}px;top:{Px(r.Y - 6)}px;width:{Px(r.W + 12)}px;height:{Px(r.H + 12)}px");
                __builder.AddAttribute(4, "b-n8dgi9g5kc");
                __builder.CloseElement();
            }
            else
            {
                __builder.AddMarkupContent(5, "<div class=\"tour-dim\" b-n8dgi9g5kc></div>");
            }

            __builder.OpenElement(6, "div");
            // Without a rectangle the card is centred by CSS, and _cardStyle is empty at that
            // point.
            __builder.AddAttribute(7, "class", "tour-card " + (_rect is null ? "tour-card-center" : ""));
            __builder.AddAttribute(8, "style", _cardStyle);
            __builder.AddAttribute(9, "b-n8dgi9g5kc");
            __builder.OpenElement(10, "div");
            __builder.AddAttribute(11, "class", "tour-count");
            __builder.AddAttribute(12, "b-n8dgi9g5kc");
            // The counter is 1-based, so index 0 of a ten-step tour shows step 1 of 10.
            __builder.AddContent(13, Loc.F("tour.step", _index + 1, _steps.Length));
            __builder.CloseElement();
            __builder.AddMarkupContent(14, "\r\n        ");
            __builder.OpenElement(15, "div");
            __builder.AddAttribute(16, "class", "tour-title");
            __builder.AddAttribute(17, "b-n8dgi9g5kc");
            __builder.AddContent(18, Loc[_steps[_index].Title]);
            __builder.CloseElement();
            __builder.AddMarkupContent(19, "\r\n        ");
            __builder.OpenElement(20, "p");
            __builder.AddAttribute(21, "class", "tour-text");
            __builder.AddAttribute(22, "b-n8dgi9g5kc");
            __builder.AddContent(23, Loc[_steps[_index].Text]);
            __builder.CloseElement();
            __builder.AddMarkupContent(24, "\r\n        ");
            __builder.OpenElement(25, "div");
            __builder.AddAttribute(26, "class", "tour-actions");
            __builder.AddAttribute(27, "b-n8dgi9g5kc");
            __builder.OpenElement(28, "button");
            __builder.AddAttribute(29, "type", "button");
            __builder.AddAttribute(30, "class", "mma-btn");
            __builder.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Skip));
            __builder.AddAttribute(32, "b-n8dgi9g5kc");
            __builder.AddContent(33, Loc["tour.skip"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(34, "\r\n            <span class=\"tour-spacer\" b-n8dgi9g5kc></span>");
            if (_index > 0)
            {
                __builder.OpenElement(35, "button");
                __builder.AddAttribute(36, "type", "button");
                __builder.AddAttribute(37, "class", "mma-btn");
                __builder.AddAttribute(38, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Back));
                __builder.AddAttribute(39, "b-n8dgi9g5kc");
                __builder.AddContent(40, Loc["tour.back"]);
                __builder.CloseElement();
            }

            __builder.OpenElement(41, "button");
            __builder.AddAttribute(42, "type", "button");
            __builder.AddAttribute(43, "class", "mma-btn mma-btn-primary");
            __builder.AddAttribute(44, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Next));
            __builder.AddAttribute(45, "b-n8dgi9g5kc");
            // On the last step the primary button reads finish, and Next ends the tour instead of
            // advancing.
            __builder.AddContent(46, IsLast ? Loc["tour.finish"] : Loc["tour.next"]);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }
    }

    /// <summary>
    /// Selector null means nothing to highlight and no measurement. Title and Text are localisation
    /// keys. Path null keeps the current screen, "" means the root, and any other value is a route
    /// segment compared with CurrentPath.
    /// </summary>
    private sealed record TourStep(string? Selector, string Title, string Text, string? Path = null);

    // Steps are grouped into named tours. "app" is the whole-app tour; the method-specific tours
    // stay on the screen they were started from.
    private static readonly Dictionary<string, TourStep[]> Tours = new Dictionary<string, TourStep[]>() {
        {
            "app",
            new TourStep[] {
                    new TourStep(null, "tour.welcomeT", "tour.welcomeD"),
                    new TourStep("[data-tour='methods']", "tour.methodsT", "tour.methodsD"),
                    new TourStep("[data-tour='mma-page']", "tour.mmaT", "tour.mmaD", ""),
                    new TourStep("[data-tour='new-analysis']", "tour.newT", "tour.newD", ""),
                    new TourStep("[data-tour='analyses']", "tour.listT", "tour.listD", ""),
                    new TourStep("[data-tour='sdd-page']", "tour.sddT", "tour.sddD", "sdd"),
                    new TourStep("[data-tour='z2-page']", "tour.z2T", "tour.z2D", "z2"),
                    new TourStep("[data-tour='user']", "tour.helpT", "tour.helpD"),
                    new TourStep("[data-tour='user']", "tour.userT", "tour.userD"),
                    new TourStep(null, "tour.doneT", "tour.doneD")}},
        {
            "mma",
            new TourStep[] {
                    new TourStep(null, "tour.mmaS1T", "tour.mmaS1D"),
                    new TourStep(".mma-slider-wrapper", "tour.mmaS2T", "tour.mmaS2D"),
                    new TourStep(".mma-tile-grid", "tour.mmaS3T", "tour.mmaS3D"),
                    new TourStep(".sdd-dxtabs", "tour.mmaS4T", "tour.mmaS4D")}},
        {
            "sdd",
            new TourStep[] {
                    new TourStep(null, "tour.sddS1T", "tour.sddS1D"),
                    new TourStep(".sdd-record-bar", "tour.sddS2T", "tour.sddS2D"),
                    new TourStep(".sdd-grid-wrap", "tour.sddS3T", "tour.sddS3D"),
                    new TourStep(".sdd-tabs-wrap", "tour.sddS4T", "tour.sddS4D")}},
        {
            "z2",
            new TourStep[] {
                    new TourStep(null, "tour.z2S1T", "tour.z2S1D"),
                    new TourStep(".z2-status", "tour.z2S2T", "tour.z2S2D"),
                    new TourStep(".z2-form-app-wrap", "tour.z2S3T", "tour.z2S3D"),
                    new TourStep(".sdd-dxtabs", "tour.z2S4T", "tour.z2S4D")}}
    };

    private TourStep[] _steps = Tours["app"];
    private string _tourId = "app";
    private int _index;
    private bool _running;
    /// <summary>
    /// Set by Advance and consumed in OnAfterRenderAsync, so measuring happens only after the new
    /// step and any navigation have rendered.
    /// </summary>
    private bool _measurePending;
    private TourRect? _rect;
    private string _cardStyle = "";
    /// <summary>
    /// Direction of the last move, +1 or -1, used to skip over steps whose target cannot be found.
    /// </summary>
    private int _pendingDir = 1;
    private IJSObjectReference? _module;

    /// <summary>
    /// Target position and size plus viewport width and height, as returned by the module's measure
    /// function.
    /// </summary>
    private sealed record TourRect(double X, double Y, double W, double H, double Vw, double Vh);

    private bool IsLast => _index == _steps.Length - 1;
    private static int Px(double v) => (int)Math.Round(v);

    protected override void OnInitialized() => Tour.Changed += OnTourChanged;

    /// <summary>
    /// InvokeAsync runs the handler on the renderer's context. The _running check keeps repeated
    /// Changed events during a run from restarting it at step 0.
    /// </summary>
    private void OnTourChanged() => InvokeAsync(() =>
    {
        if (Tour.Active && !_running) Begin();
        else if (!Tour.Active) _running = false;
        StateHasChanged();
    });

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The tour may already be on when the component first mounts.
        if (firstRender && Tour.Active && !_running)
        {
            Begin();
            StateHasChanged();
            return;
        }

        // Cleared before the await so a render during measuring does not start a second
        // measurement.
        if (_measurePending)
        {
            _measurePending = false;
            await MeasureAsync();
            StateHasChanged();
        }
    }

    private void Begin()
    {
        _running = true;
        _tourId = Tour.CurrentTour;
        // An unknown id falls back to the app steps, but _tourId keeps the unknown id for logging
        // and Done.
        _steps = Tours.GetValueOrDefault(_tourId) ?? Tours["app"];
        // Every tour's first step has a null selector, so no measurement is needed on start.
        _index = 0;
        _rect = null;
        _cardStyle = "";
        _measurePending = false;
        ActLog.Log("tutorial", "start:" + _tourId);

        // The whole-app tour starts at the root; the method tours stay wherever they were started.
        if (_tourId == "app" && Nav.ToBaseRelativePath(Nav.Uri).Length > 0)
        {
            Nav.NavigateTo("/", forceLoad: false);
        }
    }

    private void Next()
    {
        if (IsLast)
        {
            _ = FinishAsync("done:" + _tourId);
            return;
        }

        Advance(_index + 1, dir: 1);
    }

    private void Back() => Advance(_index - 1, dir: -1);

    /// <summary>
    /// Logs the 1-based step where the user left; for example "skip:mma:3".
    /// </summary>
    private void Skip() => _ = FinishAsync($"skip:{_tourId}:{_index + 1}");

    private void Advance(int i, int dir)
    {
        // The clamp keeps the index valid, so Back on step 0 stays on step 0.
        _index = Math.Clamp(i, 0, _steps.Length - 1);
        _rect = null;
        _cardStyle = "";
        _pendingDir = dir;

        // Navigate to the step's screen, if it has one and we are not already there.
        var path = _steps[_index].Path;
        // An empty Path matches the root, whose CurrentPath is "". Path "sdd" navigates to "/sdd"
        // unless CurrentPath is already "sdd".
        if (path is not null && CurrentPath() != path)
        {
            Nav.NavigateTo("/" + path, forceLoad: false);
        }

        // Steps without a selector show the centred card immediately.
        _measurePending = _steps[_index].Selector is not null;
        StateHasChanged();
    }

    private string CurrentPath()
    {
        var p = Nav.ToBaseRelativePath(Nav.Uri);
        var q = p.IndexOf('?');
        // Drops the query and trailing slashes: "sdd/?x=1" gives "sdd/" and then "sdd".
        return (q < 0 ? p : p.Substring(0, q)).TrimEnd('/');
    }

    private async Task MeasureAsync()
    {
        var selector = _steps[_index].Selector;
        if (selector is null) return;
        var stepAtStart = _index;
        try
        {
            // Imported once and cached in _module, which DisposeAsync releases.
            _module ??= await JS.InvokeAsync<IJSObjectReference>("import",
                "./_content/CyteMex.UI/Components/DemoTour.razor.js");
            // Up to 8 tries with a 150 ms wait after each miss, about 1.2 s in all, give a freshly
            // navigated screen time to render its target.
            for (var attempt = 0; attempt < 8 && _rect is null; attempt++)
            {
                _rect = await _module.InvokeAsync<TourRect?>("measure", selector);
                if (_rect is null) await Task.Delay(150);
            }
        }
        catch
        {
            // Any import or call failure counts as the target not being found.
            _rect = null;
        }

        // The user may have clicked Next while we were measuring — never overwrite that.
        if (!Tour.Active || _index != stepAtStart) return;

        // No target on this screen: move on in the direction of travel.
        if (_rect is null)
        {
            // Moving forward onto a missing target at step 4 jumps to step 5, and Advance re-arms
            // measuring if that step has a selector. At either end of the list the step stays,
            // showing the centred card.
            var skipTo = _index + _pendingDir;
            if (skipTo >= 0 && skipTo < _steps.Length) Advance(skipTo, _pendingDir);
            return;
        }

        // Reached only when the target was found and the step is unchanged.
        _cardStyle = PlaceCard(_rect);
    }

    private static string PlaceCard(TourRect r)
    {
        // The card is treated as 330px wide and about 200px tall. It sits below the target with a
        // 14px gap, left-aligned with it, and at least 12px from the viewport edges; with Vw=1000
        // and X=900, left clamps to 658.
        const double cardW = 330, gap = 14;
        var left = Math.Clamp(r.X, 12, Math.Max(12, r.Vw - cardW - 12));
        var top = r.Y + r.H + gap;
        // If the card would overflow below, it goes above; with Y=600, H=50 and Vh=800, 664+200
        // exceeds 800, so top becomes 386.
        if (top + 200 > r.Vh) top = Math.Max(12, r.Y - gap - 200);
        return $"left:{Px(left)}px;top:{Px(top)}px";
    }

    private async Task FinishAsync(string outcome)
    {
        ActLog.Log("tutorial", outcome);
        // Skipped tours are added to Done as well as finished ones.
        Tour.Done.Add(_tourId);
        Tour.Stop();
        _running = false;
        // MarkDoneAsync is optional, and any failure in it is ignored so the tour still closes.
        try
        {
            // Remember this tour as done — a skip counts too.
            if (Tour.MarkDoneAsync is { } markDone) await markDone(_tourId);
        }
        catch
        {
        }

        // Re-renders so the overlay reflects the stopped state.
        StateHasChanged();
    }

    public async ValueTask DisposeAsync()
    {
        // Unsubscribes first so no Changed event reaches a disposed component.
        Tour.Changed -= OnTourChanged;
        try
        {
            // Errors while releasing the JavaScript module are ignored.
            if (_module is not null) await _module.DisposeAsync();
        }
        catch
        {
        }
    }
}
