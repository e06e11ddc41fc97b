namespace CyteMex.UI.Components.Kim;

using Microsoft.AspNetCore.Components;
using Soltelix.Core.Kim;
using CyteMex.UI.Services;

/// <summary>
/// The two signatures that close a KIM protocol: assessor and data
/// responsible. Each field is either already signed, or draws its own.
///
/// A registered user can keep their drawn signature and sign with it
/// again in one tap.
/// </summary>
public partial class KimSignaturesPanel : ComponentBase
{
    /// The signed-in user's id. Empty when signing as a guest.
    [Parameter] public Guid UserId { get; set; }

    /// Which have already been signed.
    [Parameter, EditorRequired] public IReadOnlyList<KimSignature> Signatures { get; set; } = Array.Empty<KimSignature>();

    /// The signed-in user's name. Empty when signing as a guest.
    [Parameter] public string UserName { get; set; } = "";

    /// The assessor's saved signature, for one-tap signing. Only the
    /// assessor can have one: they are the logged-in person.
    [Parameter] public KimSavedSignature? Saved { get; set; }

    /// Keeps a freshly drawn PNG as the user's saved signature.
    [Parameter] public Func<byte[], bool>? OnSaveMine { get; set; }

    /// Clears the user's saved signature.
    [Parameter] public EventCallback OnRemoveMine { get; set; }

    [Inject] LocService Loc { get; set; } = null!;

    /// The PNG to the caller. True when it was written.
    [Parameter, EditorRequired] public Func<(KimSignatureKind Kind, Guid UserId, string Name, byte[] Png), Task<bool>>? OnSign { get; set; }
    [Parameter] public EventCallback<KimSignatureKind> OnRemove { get; set; }

    readonly HashSet<KimSignatureKind> _ink = new();
    readonly Dictionary<KimSignatureKind, string> _error = new();
    /// <summary>
    /// A pad that reported failure stays unavailable until its field is signed.
    /// </summary>
    readonly HashSet<KimSignatureKind> _failed = new();
    KimSignaturePad? _assessorPad;
    KimSignaturePad? _dataPad;
    string _name = "";
    KimSignatureKind? _removeAsk;
    bool _busy;
    bool _drawNew;
    bool? _saveMine;

    static readonly KimSignatureKind[] Kinds = { KimSignatureKind.Assessor, KimSignatureKind.DataResponsible };

    /// Is there a registered user to keep the signature for.
    bool HasUser => UserId != Guid.Empty && UserName.Length > 0;

    /// One tap: the assessor signs with what they saved before.
    bool OneTap => HasUser && Saved is { HasPicture: true } && !_drawNew;

    /// Keep what is drawn, unless a saved signature already exists.
    bool SaveMine => _saveMine ?? Saved?.HasPicture != true;

    protected override void OnParametersSet()
    {
        // A signed field no longer draws: drop its drawing state.
        foreach (var sig in Signatures)
        {
            _ink.Remove(sig.Kind);
            _error.Remove(sig.Kind);
            _failed.Remove(sig.Kind);
            // A signed field renders no pad, so its reference is dropped. Resetting _drawNew
            // brings back one-tap signing once the signature is removed.
            if (sig.Kind == KimSignatureKind.Assessor) { _assessorPad = null; _drawNew = false; _saveMine = null; }
            else _dataPad = null;
        }
        // No pad is shown in one-tap mode, so leftover ink must not enable Sign when switching to
        // drawing.
        if (OneTap) _ink.Remove(KimSignatureKind.Assessor);
        // Close the removal dialog when the signature it asks about is gone.
        if (_removeAsk is { } ask && !Signatures.Any(s => s.Kind == ask)) _removeAsk = null;
    }

    KimSignaturePad? Pad(KimSignatureKind kind) =>
        kind == KimSignatureKind.Assessor ? _assessorPad : _dataPad;

    /// A moment as the operator expects to read it: the database keeps UTC,
    /// the office reads local time.
    static DateTime Local(DateTime utc) =>
        (utc.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(utc, DateTimeKind.Utc) : utc).ToLocalTime();

    void SetInk(KimSignatureKind kind, bool ink)
    {
        if (ink) _ink.Add(kind); else _ink.Remove(kind);
    }

    async Task ClearAsync(KimSignatureKind kind)
    {
        _error.Remove(kind);
        var pad = Pad(kind);
        if (pad is not null) await pad.ClearAsync();
    }

    async Task SignAsync(KimSignatureKind kind)
    {
        // One signing at a time across both fields and both ways of signing.
        if (_busy || OnSign is null) return;
        _busy = true;
        _error.Remove(kind);
        try
        {
            // Only the assessor signs as the user. The data responsible signs with a typed name
            // and no id.
            var userId = kind == KimSignatureKind.Assessor ? UserId : Guid.Empty;
            var name = kind == KimSignatureKind.Assessor ? UserName : _name.Trim();
            if (name.Length == 0) { _error[kind] = Loc["kim.sign.nameMissing"]; return; }

            var pad = Pad(kind);
            var png = pad is null ? null : await pad.GetPngAsync();
            if (png is null) { _error[kind] = Loc["kim.sign.failed"]; return; }

            // Read before OnSign: a successful sign changes Signatures, and OnParametersSet then
            // resets _saveMine, which would drop the user's choice.
            var saveMine = kind == KimSignatureKind.Assessor && HasUser && SaveMine;
            if (await OnSign((kind, userId, name, png)))
            {
                // The typed name is kept on failure, so it can be retried.
                if (kind == KimSignatureKind.DataResponsible) _name = "";
                _ink.Remove(kind);
                // Kept only after the signature was written.
                if (saveMine) OnSaveMine?.Invoke(png);
            }
            else if (Signatures.Any(s => s.Kind == kind))
            {
                // Someone else signed it while it was being drawn: not an
                // error of this signature.
                _ink.Remove(kind);
            }
            else _error[kind] = Loc["kim.sign.failed"];
        }
        finally { _busy = false; }
    }

    async Task SignWithSavedAsync()
    {
        // Without a saved picture the tap does nothing.
        if (_busy || OnSign is null || Saved?.PngBase64 is not { Length: > 0 } base64) return;
        _busy = true;
        _error.Remove(KimSignatureKind.Assessor);
        try
        {
            var png = Bytes(base64);
            // && binds tighter than ||. Bad base64 fails without calling OnSign, and a refusal is
            // not an error when the assessor field already shows a signature.
            if (png is null || !await OnSign((KimSignatureKind.Assessor, UserId, UserName, png))
                && !Signatures.Any(s => s.Kind == KimSignatureKind.Assessor))
            {
                _error[KimSignatureKind.Assessor] = Loc["kim.sign.failed"];
            }
        }
        finally { _busy = false; }
    }

    static byte[]? Bytes(string base64)
    {
        // Malformed base64 becomes null and is shown as a failed signing.
        try { return Convert.FromBase64String(base64); }
        catch (FormatException) { return null; }
    }

    async Task ConfirmRemoveAsync()
    {
        if (_removeAsk is not { } kind) return;
        // Cleared before awaiting, so the dialog closes and a second click does nothing.
        _removeAsk = null;
        await OnRemove.InvokeAsync(kind);
    }
}
