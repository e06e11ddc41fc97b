using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using CyteMex.UI.Services;

namespace CyteMex.UI.Components.Kim;

/// <summary>
/// The signing pad: a drawing surface on a canvas, captured through the
/// kimSignaturePad JavaScript module.
/// </summary>
public class KimSignaturePad : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Upper bound in bytes for the PNG read from the pad. A larger stream fails the read, and
    /// GetPngAsync returns null.
    /// </summary>
    private const long MaxSignaturePngBytes = 300_000;

    [Inject] private LocService Loc { get; set; } = null!;
    [Inject] private ILogger<KimSignaturePad> Logger { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;

    private ElementReference _canvas;
    private IJSObjectReference? _module;
    private DotNetObjectReference<KimSignaturePad>? _dotNetRef;
    private bool _attached;
    private bool _disposed;

    [Parameter]
    public EventCallback<bool> HasInkChanged { get; set; }

    [Parameter]
    public EventCallback OnFailed { get; set; }

    /// <summary>True once the pad holds ink.</summary>
    public bool HasInk { get; private set; }

    /// <summary>True when pointer input could not be attached.</summary>
    public bool Failed { get; private set; }

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "kim-sign-pad");
        builder.AddAttribute(2, "b-r2yja8u0lt");
        builder.OpenElement(3, "canvas");
        builder.AddAttribute(4, "class", "kim-sign-canvas");
        // The width and height attributes fix the canvas drawing buffer at 600 by 200 pixels,
        // whatever size CSS gives the element.
        builder.AddAttribute(5, "width", "600");
        builder.AddAttribute(6, "height", "200");
        builder.AddAttribute(7, "aria-label", Loc["kim.sign.pad"]);
        builder.AddAttribute(8, "b-r2yja8u0lt");
        builder.AddElementReferenceCapture(9, value => _canvas = value);
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <inheritdoc />
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Attach only once. Later renders reuse the same canvas element.
        if (!firstRender)
        {
            return;
        }

        try
        {
            var module = await JS.InvokeAsync<IJSObjectReference>(
                "import", "./_content/CyteMex.UI/kimSignaturePad.js");

            // The component may be disposed while the import is pending. DisposeAsync then saw no
            // module, so this module is released here instead.
            if (_disposed)
            {
                await DisposeModuleAsync(module);
                return;
            }

            _module = module;
            _dotNetRef = DotNetObjectReference.Create(this);
            // _module is set before attach. If attach throws, DisposeAsync still disposes the
            // module but skips detach, because _attached stays false.
            await _module.InvokeVoidAsync("attach", _canvas, _dotNetRef);

            _attached = true;
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "The signing pad could not be attached");

            // A failure after disposal is only logged; no OnFailed is raised for a component that
            // is gone.
            if (_disposed)
            {
                return;
            }

            Failed = true;
            await OnFailed.InvokeAsync();
        }
    }

    /// <summary>Receives the JS module's ink-state transitions.</summary>
    [JSInvokable]
    public async Task OnInk(bool ink)
    {
        // Only real transitions are passed on, so repeated reports of the same state raise
        // HasInkChanged at most once.
        if (HasInk == ink)
        {
            return;
        }

        HasInk = ink;
        await HasInkChanged.InvokeAsync(ink);
    }

    /// <summary>
    /// Reads the signature as a PNG through an <see cref="IJSStreamReference"/>, so
    /// the image never crosses the circuit as a JSON number array. Disposes the
    /// JavaScript stream reference on every path.
    /// </summary>
    /// <returns>The signature bytes, or <c>null</c> when nothing could be read.</returns>
    public async Task<byte[]?> GetPngAsync()
    {
        if (_module is null || !_attached)
        {
            return null;
        }

        IJSStreamReference? stream = null;

        try
        {
            stream = await _module.InvokeAsync<IJSStreamReference?>("toPng", _canvas);

            if (stream is null)
            {
                return null;
            }

            // The byte cap is enforced while reading. Exceeding it throws, and the catch below
            // turns that into null.
            await using var source = await stream.OpenReadStreamAsync(MaxSignaturePngBytes);
            using var buffer = new MemoryStream();

            await source.CopyToAsync(buffer);

            return buffer.ToArray();
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "The signature picture could not be read from the pad");

            return null;
        }
        finally
        {
            if (stream is not null)
            {
                try
                {
                    await stream.DisposeAsync();
                }
                catch (Exception)
                {
                    // A failed disposal must not mask the outcome already decided.
                }
            }
        }
    }

    /// <summary>Clears the pad back to its empty state.</summary>
    public async Task ClearAsync()
    {
        if (_module is null || !_attached)
        {
            return;
        }

        try
        {
            await _module.InvokeVoidAsync("clear", _canvas);
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "The signing pad could not be cleared");
            // On a failed clear, HasInk keeps its old value, because the canvas may still hold
            // ink.
            return;
        }

        // Goes through OnInk so HasInkChanged fires only if the pad had ink.
        await OnInk(false);
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        // Set first, so an import that is still in flight sees it and disposes its own module.
        _disposed = true;

        if (_module is not null)
        {
            if (_attached)
            {
                try
                {
                    await _module.InvokeVoidAsync("detach", _canvas);
                }
                catch (JSDisconnectedException)
                {
                    // The circuit is already gone; the module goes with it.
                }
                catch (Exception ex)
                {
                    Logger.LogDebug(ex, "The signing pad could not be detached");
                }
            }

            await DisposeModuleAsync(_module);
        }

        // Released after detach so the module holds no live callback into this component.
        _dotNetRef?.Dispose();
    }

    private async Task DisposeModuleAsync(IJSObjectReference module)
    {
        try
        {
            await module.DisposeAsync();
        }
        catch (JSDisconnectedException)
        {
            // The circuit is already gone.
        }
        catch (Exception ex)
        {
            Logger.LogDebug(ex, "The signing pad's module could not be disposed");
        }
    }
}
