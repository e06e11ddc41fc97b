/*
 * No-op implementations of the media and MFA interfaces. Uploads are discarded and downloads
 * return null, while MFA reports a default status and refuses every code.
 */
using Soltelix.Core.Auth;
using Soltelix.Core.Media;

namespace CyteMex.UI.Services.Demo;

/// <summary>Demo build has no cloud media.</summary>
public sealed class NullMediaApi : IMediaApi
{
    public Task UploadAsync(Guid id, string contentType, Stream content, CancellationToken ct = default) => Task.CompletedTask;
    public Task<Stream?> DownloadAsync(Guid id, CancellationToken ct = default) => Task.FromResult<Stream?>(null);
}

/// <summary>Demo build has no cloud MFA.</summary>
public sealed class NullMfaApi : IMfaApi
{
    public Task<MfaStatus> GetStatusAsync() => Task.FromResult(new MfaStatus());
    public Task<TotpEnrolment> BeginTotpAsync() => Task.FromResult(new TotpEnrolment());
    /// <summary>
    /// Always false, so TOTP enrolment can never be completed.
    /// </summary>
    public Task<bool> ConfirmTotpAsync(string code) => Task.FromResult(false);
    public Task RemoveTotpAsync() => Task.CompletedTask;
}
