/*
 * Renders a grid of media tiles for one analysis, or for one anchor within it when AnchorId is
 * set, under a header with an add button and the analysis's total media size. Each tile's upload
 * attribute, badge and tooltip come from one upload state read from the media service and its
 * upload tracker. Clicking a tile stores it in _viewing, and the next render opens a MediaViewer
 * over the grid; closing or deleting there clears it. Change events from the service and the
 * tracker re-render the grid from initialisation until dispose.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Soltelix.Core.Media;
using CyteMex.UI.Services;

namespace CyteMex.UI.Components;

public class MediaGallery : ComponentBase, IDisposable
{
    /// <summary>
    /// Added as a valueless attribute to every rendered element, including the raw play-icon
    /// markup, so the component's scoped styles match them.
    /// </summary>
    private const string CssScope = "b-q98n0vjsz2";

    [Inject] private IMediaUrlResolver Urls { get; set; } = null!;
    [Inject] private LocService Loc { get; set; } = null!;
    [Inject] private MediaService Media { get; set; } = null!;

    [Parameter] public MediaMethod Method { get; set; }
    [Parameter] public Guid AnalysisId { get; set; }

    [Parameter] public MediaAnchorKind AnchorKind { get; set; }
    [Parameter] public Guid? AnchorId { get; set; }

    private MediaItem? _viewing;

    /// <summary>
    /// Read again on every render, so tiles follow the service and no copy is held here.
    /// </summary>
    private IReadOnlyList<MediaItem> Items => AnchorId.HasValue
        ? Media.ForAnchor(AnalysisId, AnchorId.Value)
        : Media.ForAnalysis(AnalysisId);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "media-gallery");
        builder.AddAttribute(2, CssScope);

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "media-gallery-head");
        builder.AddAttribute(5, CssScope);
        builder.OpenComponent<MediaButton>(6);
        builder.AddComponentParameter(7, "Method", Method);
        builder.AddComponentParameter(8, "AnalysisId", AnalysisId);
        // Anchor kind only goes with an anchor id; without one the button gets the enum's default
        // value.
        builder.AddComponentParameter(9, "AnchorKind", AnchorId.HasValue ? AnchorKind : default(MediaAnchorKind));
        builder.AddComponentParameter(10, "AnchorId", AnchorId);
        // The added item is ignored; a re-render is enough because Items reads the service again.
        builder.AddComponentParameter(11, "OnAdded",
            EventCallback.Factory.Create<MediaItem>(this, (MediaItem _) => StateHasChanged()));
        builder.CloseComponent();
        builder.OpenElement(13, "span");
        builder.AddAttribute(14, "class", "media-gallery-size");
        builder.AddAttribute(15, CssScope);
        // The size covers the whole analysis even when the grid is narrowed to one anchor.
        builder.AddContent(16, string.Format(Loc["media.totalSize"], FormatSize(Media.TotalSize(AnalysisId))));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "media-gallery-grid");
        builder.AddAttribute(20, CssScope);
        // Each tile reuses the same sequence numbers and no key is set, so the renderer's diff
        // matches tiles by position.
        foreach (var item in Items)
        {
            builder.OpenElement(21, "button");
            builder.AddAttribute(22, "class", "media-tile");
            builder.AddAttribute(23, "data-upload", UploadState(item));
            // An EventCallback bound to this component re-renders it after the handler, and that
            // render opens the viewer.
            builder.AddAttribute(24, "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => { _viewing = item; }));
            builder.AddAttribute(25, "title", TileTitle(item));
            builder.AddAttribute(26, CssScope);

            // An empty thumbnail string falls back to an emoji chosen by media kind.
            if (item.ThumbnailJpegBase64.Length > 0)
            {
                builder.OpenElement(27, "img");
                builder.AddAttribute(28, "src", "data:image/jpeg;base64," + item.ThumbnailJpegBase64);
                builder.AddAttribute(29, "alt");
                builder.AddAttribute(30, CssScope);
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(31, "span");
                builder.AddAttribute(32, "class", "media-tile-fallback");
                builder.AddAttribute(33, CssScope);
                builder.AddContent(34, item.Kind == MediaKind.Video ? "🎬" : "🖼");
                builder.CloseElement();
            }

            if (item.Kind == MediaKind.Video)
            {
                // Raw markup takes no separate attributes, so the scope attribute is written into
                // the string.
                builder.AddMarkupContent(35, "<span class=\"media-tile-play\" " + CssScope + ">▶</span>");
                builder.OpenElement(36, "span");
                builder.AddAttribute(37, "class", "media-tile-duration");
                builder.AddAttribute(38, CssScope);
                // Minutes and two-digit seconds, e.g. 75 seconds gives "1:15".
                builder.AddContent(39, TimeSpan.FromSeconds(item.DurationSeconds).ToString("m\\:ss"));
                builder.CloseElement();
            }

            builder.OpenElement(40, "span");
            builder.AddAttribute(41, "class", "media-tile-badge");
            builder.AddAttribute(42, CssScope);
            builder.AddContent(43, Badge(item));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        if (_viewing is not null)
        {
            builder.OpenComponent<MediaViewer>(44);
            builder.AddComponentParameter(45, "Item", _viewing);
            // Closing relies on the callback's automatic re-render; the delete handler also calls
            // StateHasChanged itself.
            builder.AddComponentParameter(46, "OnClosed",
                EventCallback.Factory.Create(this, () => { _viewing = null; }));
            builder.AddComponentParameter(47, "OnDeleted",
                EventCallback.Factory.Create(this, () =>
                {
                    _viewing = null;
                    StateHasChanged();
                }));
            builder.CloseComponent();
        }
    }

    protected override void OnInitialized()
    {
        // Either source can change tile states; Dispose removes the same handlers so the services
        // stop referencing this component.
        Media.Changed += Refresh;
        Media.Uploads.Changed += Refresh;
    }

    public void Dispose()
    {
        Media.Changed -= Refresh;
        Media.Uploads.Changed -= Refresh;
    }

    /// <summary>
    /// Events can be raised off the renderer's context, so the re-render goes through InvokeAsync.
    /// </summary>
    private void Refresh() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// The running upload wins, then the uploaded flag, then a recorded failure; anything else is
    /// local only.
    /// </summary>
    private string UploadState(MediaItem item)
    {
        if (Media.Uploads.CurrentlyUploading == item.Id)
            return "uploading";
        return item.Uploaded ? "uploaded"
            : Media.Uploads.GetLastFailure(item.Id) is not null ? "failed" : "local";
    }

    /// <summary>
    /// While uploading, shows the tracker's percent, or 0 when no progress is reported, with a
    /// non-breaking space before the sign.
    /// </summary>
    private string Badge(MediaItem item) => UploadState(item) switch
    {
        "uploading" => $"↑ {Media.Uploads.Progress?.Percent ?? 0}\u00A0%",
        "uploaded" => "☁",
        "failed" => "⚠",
        _ => "📱",
    };

    /// <summary>
    /// The failed case asks for the failure again; if none comes back, the title falls through to
    /// the local-only text.
    /// </summary>
    private string TileTitle(MediaItem item) => UploadState(item) switch
    {
        "uploading" => Loc["media.uploading"],
        "uploaded" => Loc["media.uploaded"],
        "failed" when Media.Uploads.GetLastFailure(item.Id) is { } failure =>
            Loc.F("media.uploadFailed", TransferFailureText.For(Loc, "media", failure)),
        _ => Loc["media.localOnly"],
    };

    /// <summary>
    /// Binary steps with at most one decimal: 1536 gives "1.5 KB", 1048576 gives "1 MB", 500 gives
    /// "500 B". MediaViewer uses it too.
    /// </summary>
    internal static string FormatSize(long bytes) => bytes switch
    {
        >= 1024 * 1024 * 1024 => $"{bytes / 1024.0 / 1024 / 1024:0.#} GB",
        >= 1024 * 1024 => $"{bytes / 1024.0 / 1024:0.#} MB",
        >= 1024 => $"{bytes / 1024.0:0.#} KB",
        _ => $"{bytes} B",
    };
}
