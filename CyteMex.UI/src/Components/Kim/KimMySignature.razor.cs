/*
 * Shows the employee's own signature section in one of three states: an open drawing pad, a
 * preview of the saved PNG with replace and remove buttons, or a notice with a save button. Open
 * clears the flags and switches to the pad. The pad reports ink and failure back through
 * callbacks, and its captured reference is what SaveAsync reads the PNG from. SaveAsync passes the
 * bytes to the parent's OnSaveMine and closes the pad only when that returns true. Removal goes
 * straight to the parent, and this component never assigns Saved itself.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Soltelix.Core.Kim;
using CyteMex.UI.Services;

namespace CyteMex.UI.Components.Kim;

/// <summary>
/// The employee's own saved signature. Either it is there, with a replace and a
/// remove, or it is missing, with a save. Editing opens the pad right there.
///
/// The drawing is saved through the parent's <see cref="OnSaveMine"/>.
/// </summary>
public class KimMySignature : ComponentBase
{
    /// <summary>
    /// Added as a bare attribute on each rendered element so that the component's scoped styles
    /// match it.
    /// </summary>
    private const string Scope = "b-tyrd0zl0y7";

    [Inject] private LocService Loc { get; set; } = null!;
    [Parameter] public KimSavedSignature? Saved { get; set; }
    /// <summary>Saves the drawn PNG; returns whether the save worked.</summary>
    [Parameter] public Func<byte[], bool>? OnSaveMine { get; set; }
    [Parameter] public EventCallback OnRemoveMine { get; set; }

    private KimSignaturePad? _minePad;
    /// <summary>
    /// _editing picks the pad branch. _ink enables the save button. _failed shows the save error.
    /// _padFailed hides the save button and shows the unavailable message instead. _busy blocks a
    /// second save while one is in progress.
    /// </summary>
    private bool _editing, _ink, _failed, _padFailed, _busy;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "kim-sign-mine");
        builder.AddAttribute(2, Scope);

        builder.OpenElement(3, "h3");
        builder.AddAttribute(4, "class", "kim-sign-title");
        builder.AddAttribute(5, Scope);
        builder.AddContent(6, Loc["kim.sign.mine"]);
        builder.CloseElement();

        // Editing is checked before Saved, so during a replace the old picture stays hidden until
        // Close or a successful save.
        if (_editing)
        {
            builder.OpenComponent<KimSignaturePad>(7);
            builder.AddComponentParameter(8, "HasInkChanged",
                EventCallback.Factory.Create<bool>(this, (bool ink) => { _ink = ink; }));
            builder.AddComponentParameter(9, "OnFailed",
                EventCallback.Factory.Create(this, () => { _padFailed = true; }));
            // The reference is set only once the pad has rendered. Until then SaveAsync finds it
            // null and does nothing.
            builder.AddComponentReferenceCapture(10, value => _minePad = (KimSignaturePad)value);
            builder.CloseComponent();

            // When the pad has failed, its message wins and a save error is not shown as well, so
            // at most one alert appears.
            if (_padFailed)
            {
                builder.OpenElement(11, "p");
                builder.AddAttribute(12, "class", "kim-sign-error");
                builder.AddAttribute(13, "role", "alert");
                builder.AddAttribute(14, Scope);
                builder.AddContent(15, Loc["kim.sign.unavailable"]);
                builder.CloseElement();
            }
            else if (_failed)
            {
                builder.OpenElement(16, "p");
                builder.AddAttribute(17, "class", "kim-sign-error");
                builder.AddAttribute(18, "role", "alert");
                builder.AddAttribute(19, Scope);
                builder.AddContent(20, Loc["kim.sign.failed"]);
                builder.CloseElement();
            }

            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "kim-sign-actions");
            builder.AddAttribute(23, Scope);

            builder.OpenElement(24, "button");
            builder.AddAttribute(25, "type", "button");
            builder.AddAttribute(26, "class", "mma-btn kim-sign-mine-cancel");
            builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
            builder.AddAttribute(28, Scope);
            builder.AddContent(29, Loc["kim.sign.mineCancel"]);
            builder.CloseElement();

            if (!_padFailed)
            {
                builder.OpenElement(30, "button");
                builder.AddAttribute(31, "type", "button");
                builder.AddAttribute(32, "class", "mma-btn mma-btn-primary kim-sign-mine-save");
                // Stays disabled until the pad reports ink, and again while a save is running.
                builder.AddAttribute(33, "disabled", !_ink || _busy);
                builder.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
                builder.AddAttribute(35, Scope);
                builder.AddContent(36, Loc["kim.sign.mineSave"]);
                builder.CloseElement();
            }

            builder.CloseElement();
        }
        else if (Saved is { HasPicture: true } saved)
        {
            builder.OpenElement(37, "img");
            builder.AddAttribute(38, "class", "kim-sign-image kim-sign-mine-preview");
            builder.AddAttribute(39, "alt", Loc["kim.sign.minePreview"]);
            // The image is shown inline as a data URI, so PngBase64 must already be base64 PNG
            // text without a prefix.
            builder.AddAttribute(40, "src", "data:image/png;base64," + saved.PngBase64);
            builder.AddAttribute(41, Scope);
            builder.CloseElement();
            builder.AddMarkupContent(42, "\r\n        ");

            builder.OpenElement(43, "div");
            builder.AddAttribute(44, "class", "kim-sign-actions");
            builder.AddAttribute(45, Scope);

            builder.OpenElement(46, "button");
            builder.AddAttribute(47, "type", "button");
            builder.AddAttribute(48, "class", "mma-btn kim-sign-mine-replace");
            builder.AddAttribute(49, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Open));
            builder.AddAttribute(50, Scope);
            builder.AddContent(51, Loc["kim.sign.mineReplace"]);
            builder.CloseElement();
            builder.AddMarkupContent(52, "\r\n            ");

            builder.OpenElement(53, "button");
            builder.AddAttribute(54, "type", "button");
            builder.AddAttribute(55, "class", "mma-btn kim-sign-mine-remove");
            builder.AddAttribute(56, "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => OnRemoveMine.InvokeAsync()));
            builder.AddAttribute(57, Scope);
            builder.AddContent(58, Loc["kim.sign.mineRemove"]);
            builder.CloseElement();

            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(59, "p");
            builder.AddAttribute(60, "class", "kim-sign-mine-none");
            builder.AddAttribute(61, Scope);
            builder.AddContent(62, Loc["kim.sign.mineNone"]);
            builder.CloseElement();
            builder.AddMarkupContent(63, "\r\n        ");

            builder.OpenElement(64, "div");
            builder.AddAttribute(65, "class", "kim-sign-actions");
            builder.AddAttribute(66, Scope);

            builder.OpenElement(67, "button");
            builder.AddAttribute(68, "type", "button");
            builder.AddAttribute(69, "class", "mma-btn kim-sign-mine-replace");
            // Uses the same Open handler as replace, only with the save label.
            builder.AddAttribute(70, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Open));
            builder.AddAttribute(71, Scope);
            builder.AddContent(72, Loc["kim.sign.mineSave"]);
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private void Open()
    {
        // Always a blank pad rather than the old drawing.
        _editing = true;
        // Clears errors and ink left from an earlier session, so a reopened pad starts with save
        // disabled and no alert.
        _ink = _failed = _padFailed = false;
    }

    private void Close()
    {
        _editing = false;
        // Dropping the reference keeps a later SaveAsync from using a pad that left the render
        // tree when _editing went false.
        _minePad = null;
    }

    private async Task SaveAsync()
    {
        // Does nothing while a save is already running, when the parent gave no save handler, or
        // before the pad reference exists.
        if (_busy || OnSaveMine is null || _minePad is not { } pad) return;
        _busy = true;
        _failed = false;
        // The finally block clears _busy even if GetPngAsync throws, so the button enables again.
        // The exception is not caught here and leaves the handler without setting _failed.
        try
        {
            // While this awaits, _busy keeps the button disabled and makes a second click return
            // at the guard.
            var png = await pad.GetPngAsync();
            // A null PNG and a false result from the parent both leave the pad open with the
            // failure alert, so the user can try again without drawing anew.
            if (png is not null && OnSaveMine(png)) Close();
            else _failed = true;
        }
        finally { _busy = false; }
    }
}
