/*
 * Renders a camera button that attaches captured media to an analysis through MediaService. A
 * click first checks whether the analysis's media is already full and, if so, briefly shows a
 * toast instead. Otherwise it uses a native IMediaCaptureService when the runtime registers one,
 * or else shows an in-page BrowserCameraView. Either path ends in Captured, which stores the
 * result under this component's anchor parameters and raises OnAdded with the new item.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Soltelix.Core.Media;
using CyteMex.UI.Services;

namespace CyteMex.UI.Components;

public class MediaButton : ComponentBase, IDisposable
{
    /// <summary>
    /// True while the in-page camera view is shown; Open sets it, and capture or cancel clears it.
    /// </summary>
    private bool _browserCapture;
    private bool _capNotice;
    /// <summary>
    /// Counts toast displays so that only the most recent click's timer hides the toast.
    /// </summary>
    private int _capSeq;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "class", Small ? "media-btn media-btn-small" : "mma-btn media-btn");
        builder.AddAttribute(2, "title", Loc["media.attach"]);
        builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Open));
        // Keeps the click from also reaching onclick handlers on enclosing elements.
        builder.AddEventStopPropagationAttribute(4, "onclick", true);
        builder.AddMarkupContent(5, "<span class=\"media-btn-icon\">📷</span>");
        if (!Small)
        {
            builder.OpenElement(6, "span");
            builder.AddContent(7, Loc["media.capture"]);
            builder.CloseElement();
        }
        builder.CloseElement();

        if (_capNotice)
        {
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "sdd-toast");
            builder.AddContent(10, string.Format(Loc["media.capReached"], 5));
            builder.CloseElement();
        }

        if (_browserCapture)
        {
            builder.OpenComponent<BrowserCameraView>(11);
            builder.AddComponentParameter(12, "MaxVideoSeconds", Media.MaxVideoSeconds);
            builder.AddComponentParameter(13, "Options", Media.Options);
            builder.AddComponentParameter(14, "OnCaptured",
                EventCallback.Factory.Create<MediaCaptureResult>(this, Captured));
            builder.AddComponentParameter(15, "OnCancelled",
                EventCallback.Factory.Create(this, () => { _browserCapture = false; }));
            builder.CloseComponent();
        }
    }

    [Parameter] public MediaMethod Method { get; set; }
    [Parameter] public Guid AnalysisId { get; set; }
    /// <summary>GLOBAL for new-analysis / filter media, else the analysis row/block.</summary>
    [Parameter] public MediaAnchorKind AnchorKind { get; set; }
    [Parameter] public Guid? AnchorId { get; set; }
    /// <summary>Compact round FAB for dense inline spots (inside a textarea).</summary>
    [Parameter] public bool Small { get; set; }
    [Parameter] public EventCallback<MediaItem> OnAdded { get; set; }

    [Inject] private IServiceProvider Services { get; set; } = default!;
    [Inject] private LocService Loc { get; set; } = default!;
    [Inject] private MediaService Media { get; set; } = default!;

    // A language chosen while the button shows relabels it at once.
    protected override void OnInitialized() => Loc.Changed += OnLocChanged;

    private void OnLocChanged() => InvokeAsync(StateHasChanged);

    public void Dispose() => Loc.Changed -= OnLocChanged;

    private async Task Open()
    {
        if (Media.MediaFull(Media.ForAnalysis(AnalysisId).Count))
        {
            // Example: two quick clicks give seq 1 and 2; when the first delay ends, 1 no longer
            // matches 2, so the toast stays until the second delay ends.
            var seq = ++_capSeq;
            _capNotice = true;
            // Renders now so the toast appears before the delay; the re-render that hides it
            // follows when this handler's task completes.
            StateHasChanged();
            await Task.Delay(2500);
            if (seq == _capSeq) _capNotice = false;
            return;
        }

        // Native runtime → straight into the device camera;
        // plain browsers have no native service, fall through.
        if (Services.GetService(typeof(IMediaCaptureService)) is IMediaCaptureService native)
        {
            // A null result counts as nothing captured and adds no item.
            var captured = await native.CaptureAsync(MediaKind.Photo);
            if (captured != null) await Captured(captured);
            return;
        }
        _browserCapture = true;
    }

    private async Task Captured(MediaCaptureResult result)
    {
        // The camera view closes before storing, so it is gone even if storing throws.
        _browserCapture = false;
        var item = await Media.AddCapturedAsync(Method, AnalysisId, AnchorKind, AnchorId, result);
        await OnAdded.InvokeAsync(item);
    }
}
