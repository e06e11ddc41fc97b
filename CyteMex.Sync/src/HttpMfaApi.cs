using System.Net;
using System.Net.Http.Json;
using Soltelix.Core.Auth;

namespace CyteMex.Sync;

/// <summary>HTTP client for the authenticated <c>/me/mfa</c> endpoints. Any unexpected status,
///   including 401, is left to propagate.</summary>
public sealed class HttpMfaApi : IMfaApi
{
    private readonly HttpClient _http;

    public HttpMfaApi(HttpClient http)
    {
        _http = http;
    }

    public async Task<MfaStatus> GetStatusAsync() =>
        (await _http.GetFromJsonAsync<MfaStatus>("/me/mfa"))!;

    public async Task<TotpEnrolment> BeginTotpAsync()
    {
        // Null content sends the POST with no body.
        var resp = await _http.PostAsync("/me/mfa/totp/begin", null);
        resp.EnsureSuccessStatusCode();
        return (await resp.Content.ReadFromJsonAsync<TotpEnrolment>())!;
    }

    /// <summary>400 is the one expected failure: a wrong code or an expired attempt, reported as
    ///   <c>false</c>.</summary>
    public async Task<bool> ConfirmTotpAsync(string code)
    {
        var resp = await _http.PostAsJsonAsync("/me/mfa/totp/confirm", new TotpConfirmRequest { Code = code });
        // Checked before EnsureSuccessStatusCode so only 400 becomes false; every other failure
        // still throws.
        if (resp.StatusCode == HttpStatusCode.BadRequest)
        {
            return false;
        }
        resp.EnsureSuccessStatusCode();
        return true;
    }

    public async Task RemoveTotpAsync()
    {
        // Any non-success status throws.
        var resp = await _http.DeleteAsync("/me/mfa/totp");
        resp.EnsureSuccessStatusCode();
    }
}
