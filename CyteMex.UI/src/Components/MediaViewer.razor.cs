/*
 * Shows one media item full size in a modal with its capture time, size, upload state and actions.
 * OnParametersSetAsync runs the local check once per item id and sets the loading, availability
 * and download-failure flags, which choose between a wait indicator, a device-only notice, a video
 * or an image. Upload progress comes from the shared upload tracker and appears only when it
 * belongs to this item; tracker changes re-render the viewer and, once no upload runs, reload the
 * item. Closing and deleting are reported through OnClosed and OnDeleted, and the parent, such as
 * MediaGallery, then clears the viewer.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Soltelix.Core.Media;
using CyteMex.UI.Services;

namespace CyteMex.UI.Components;

/// <summary>Full-size photo/video in a modal. Opening it first makes sure a local
/// copy is there (<see cref="MediaService.EnsureLocalAsync"/>).</summary>
public class MediaViewer : ComponentBase, IDisposable
{
    private const string CssScope = "b-jj427hra3g";

    [Inject] private IMediaUrlResolver Urls { get; set; } = null!;
    [Inject] private LocService Loc { get; set; } = null!;
    [Inject] private MediaService Media { get; set; } = null!;
    [Parameter] public required MediaItem Item { get; set; }
    [Parameter] public EventCallback OnClosed { get; set; }
    [Parameter] public EventCallback OnDeleted { get; set; }

    /// <summary>
    /// Starts true so the render made while the first local check is awaited shows the wait
    /// indicator.
    /// </summary>
    private bool _loading = true;
    private bool _available;
    /// <summary>
    /// Set when an uploaded item could not be made local, or when the check threw.
    /// </summary>
    private bool _downloadFailed;
    /// <summary>
    /// Delete takes two clicks: the first sets this and relabels the button, the second deletes.
    /// </summary>
    private bool _confirmingDelete;
    /// <summary>Id of the item the local check last ran for.</summary>
    private Guid? _checkedId;

    /// <summary>Set while this item is the one going up; the viewer shows its own
    /// progress bar and a Cancel button instead of offering to upload again.</summary>
    private UploadProgress? Uploading
    {
        get
        {
            var progress = Media.Uploads.Progress;
            // Progress for a different item yields null, so another item's upload never shows
            // here.
            return progress is not null && progress.MediaId == Item.Id ? progress : null;
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "z2-modal-backdrop");
        // A click on the backdrop closes the viewer.
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.AddAttribute(3, CssScope);

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "z2-modal media-viewer");
        // Keeps clicks inside the dialog from bubbling to the backdrop and closing it.
        builder.AddEventStopPropagationAttribute(6, "onclick", true);
        builder.AddAttribute(7, CssScope);

        // Exactly one body is drawn, in this priority: wait indicator, device-only notice, video,
        // image.
        if (_loading)
        {
            builder.OpenComponent<SoltelixWait>(8);
            builder.AddComponentParameter(9, "Visible", true);
            builder.CloseComponent();
        }
        else if (!_available)
        {
            builder.OpenElement(10, "p");
            builder.AddAttribute(11, CssScope);
            // The localized text takes the item's device id as its format argument.
            builder.AddContent(12, string.Format(Loc["media.onDeviceOnly"], Item.DeviceId));
            builder.CloseElement();
            if (_downloadFailed)
            {
                builder.OpenElement(13, "p");
                builder.AddAttribute(14, "class", "media-viewer-error");
                builder.AddAttribute(15, CssScope);
                builder.AddContent(16, Loc["media.downloadFailed"]);
                builder.CloseElement();
            }
        }
        else if (Item.Kind == MediaKind.Video)
        {
            builder.OpenElement(17, "video");
            // The media element is reached only after the local check reported the item available,
            // and loads from the resolver's URL for it.
            builder.AddAttribute(18, "src", Urls.UrlFor(Item));
            builder.AddAttribute(19, "controls");
            builder.AddAttribute(20, "autoplay");
            builder.AddAttribute(21, "playsinline");
            builder.AddAttribute(22, "class", "media-viewer-media");
            builder.AddAttribute(23, CssScope);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(24, "img");
            builder.AddAttribute(25, "src", Urls.UrlFor(Item));
            builder.AddAttribute(26, "alt");
            builder.AddAttribute(27, "class", "media-viewer-media");
            builder.AddAttribute(28, CssScope);
            builder.CloseElement();
        }

        builder.OpenElement(29, "div");
        builder.AddAttribute(30, "class", "media-viewer-meta");
        builder.AddAttribute(31, CssScope);
        builder.OpenElement(32, "span");
        builder.AddAttribute(33, CssScope);
        // Capture time is converted to local time and printed in the current culture's short date
        // and time pattern.
        builder.AddContent(34, Item.CapturedUtc.ToLocalTime().ToString("g"));
        builder.CloseElement();
        builder.OpenElement(36, "span");
        builder.AddAttribute(37, CssScope);
        builder.AddContent(38, MediaGallery.FormatSize(Item.SizeBytes));
        builder.CloseElement();
        // While this item uploads, its percent replaces the uploaded or local-only status text.
        if (Uploading is { } progress)
        {
            builder.OpenElement(39, "span");
            builder.AddAttribute(40, "data-role", "upload-progress");
            builder.AddAttribute(41, CssScope);
            builder.AddContent(42, Loc["media.uploading"]);
            builder.AddContent(43, " ");
            builder.AddContent(44, progress.Percent);
            builder.AddContent(45, "\u00A0%");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(46, "span");
            builder.AddAttribute(47, CssScope);
            builder.AddContent(48, Item.Uploaded ? Loc["media.uploaded"] : Loc["media.localOnly"]);
            builder.CloseElement();
        }
        builder.CloseElement();

        // A recorded failure shows only for an item that is neither uploaded nor uploading, so a
        // running retry hides the old error.
        if (!Item.Uploaded && Uploading is null && Media.Uploads.GetLastFailure(Item.Id) is { } failure)
        {
            builder.OpenElement(49, "p");
            builder.AddAttribute(50, "class", "media-viewer-error");
            builder.AddAttribute(51, "data-role", "upload-failure");
            builder.AddAttribute(52, CssScope);
            builder.AddContent(53, Loc.F("media.uploadFailed", TransferFailureText.For(Loc, "media", failure)));
            builder.CloseElement();
        }

        builder.OpenElement(54, "div");
        builder.AddAttribute(55, "class", "z2-modal-actions");
        builder.AddAttribute(56, CssScope);
        // Cancel shows while this item uploads; otherwise Upload now shows only for an item that
        // has a local copy and isn't uploaded. Delete and Close are always present.
        if (Uploading is { } running)
        {
            builder.OpenElement(57, "progress");
            builder.AddAttribute(58, "max", "100");
            builder.AddAttribute(59, "value", (object)running.Percent);
            builder.AddAttribute(60, "class", "media-viewer-progress");
            builder.AddAttribute(61, CssScope);
            builder.CloseElement();
            builder.OpenElement(63, "button");
            builder.AddAttribute(64, "class", "mma-btn");
            builder.AddAttribute(65, "data-act", "upload-cancel");
            builder.AddAttribute(66, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelUpload));
            builder.AddAttribute(67, CssScope);
            builder.AddContent(68, Loc["media.queue.cancel"]);
            builder.CloseElement();
        }
        else if (!Item.Uploaded && Media.IsLocal(Item))
        {
            builder.OpenElement(69, "button");
            builder.AddAttribute(70, "class", "mma-btn");
            builder.AddAttribute(71, "data-act", "upload-now");
            builder.AddAttribute(72, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, UploadNow));
            builder.AddAttribute(73, CssScope);
            builder.AddContent(74, Loc["media.uploadNow"]);
            builder.CloseElement();
        }
        builder.OpenElement(75, "button");
        builder.AddAttribute(76, "class", "mma-btn");
        builder.AddAttribute(77, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Delete));
        builder.AddAttribute(78, CssScope);
        builder.AddContent(79, _confirmingDelete ? Loc["media.deleteConfirm"] : Loc["media.delete"]);
        builder.CloseElement();
        builder.OpenElement(81, "button");
        builder.AddAttribute(82, "class", "mma-btn mma-btn-primary");
        builder.AddAttribute(83, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.AddAttribute(84, CssScope);
        builder.AddContent(85, Loc["media.close"]);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Subscribed for the component's lifetime; Dispose removes the same handler.
    /// </summary>
    protected override void OnInitialized() => Media.Uploads.Changed += OnUploadsChanged;

    public void Dispose() => Media.Uploads.Changed -= OnUploadsChanged;

    /// <summary>Once no upload is running the item is read again, so the buttons
    /// follow its new state.</summary>
    private void OnUploadsChanged()
    {
        _ = InvokeAsync(() =>
        {
            // Reloading only when the tracker is idle picks up the item's new Uploaded flag after
            // an upload ends; if the service no longer finds it, the current item is kept.
            if (Media.Uploads.Progress is null)
                Item = Media.Get(Item.Id) ?? Item;
            StateHasChanged();
        });
    }

    /// <summary>
    /// The tracker's Cancel takes no id; the button calling this is only drawn while the running
    /// upload is this item's.
    /// </summary>
    private void CancelUpload() => Media.Uploads.Cancel();

    /// <summary>
    /// Runs EnsureLocalAsync only when the item id differs from the one last checked.
    /// Setting _loading first makes the render at the first await show the wait indicator. Any
    /// exception counts as a failed download.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        // Parent re-renders that pass the same item repeat neither the local check nor a download.
        if (_checkedId == Item.Id)
            return;
        // The id is recorded before awaiting, so a parameter update for the same item arriving
        // during the check returns early.
        _checkedId = Item.Id;
        _loading = true;
        try
        {
            _available = await Media.EnsureLocalAsync(Item.Id);
            // A never-uploaded item that isn't local gets only the device-only notice, without the
            // download error.
            _downloadFailed = !_available && Item.Uploaded;
        }
        catch
        {
            _available = false;
            _downloadFailed = true;
        }
        // Once this method completes, the framework renders again and the wait indicator gives way
        // to the result.
        _loading = false;
    }

    private async Task UploadNow()
    {
        // The item is read again afterwards so Uploaded and the buttons reflect the outcome; if
        // none is found, the current one stays.
        await Media.UploadNowAsync(Item.Id);
        Item = Media.Get(Item.Id) ?? Item;
    }

    private async Task Delete()
    {
        // The first click only arms confirmation and relabels the button.
        if (!_confirmingDelete)
        {
            _confirmingDelete = true;
            return;
        }
        await Media.DeleteAsync(Item.Id);
        // The parent is told only after the delete has finished; MediaGallery then clears its
        // viewer and re-renders.
        await OnDeleted.InvokeAsync();
    }

    /// <summary>
    /// Closing only notifies the parent, which decides whether to remove the viewer.
    /// </summary>
    private Task Close() => OnClosed.InvokeAsync();
}
