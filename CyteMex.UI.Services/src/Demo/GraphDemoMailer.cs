/*
 * Sends the PIN email through Microsoft Graph from the mailbox named in SmtpFrom, using an
 * app-only client-credentials token. SendPinAsync gets a bearer token from GetTokenAsync, which
 * caches it per instance and lets one refresh run at a time, then posts the JSON built by
 * BuildPayload. A non-success reply from either endpoint becomes an InvalidOperationException
 * carrying the status code and response body.
 */
using System.Net.Http.Headers;
using System.Text.Json;

namespace CyteMex.UI.Services.Demo;

/// <summary>
/// Sends the demo PIN via Microsoft Graph sendMail (client-credentials / app-only
/// OAuth2). Used when <see cref="DemoOptions.GraphTenantId"/> is set.
/// </summary>
public sealed class GraphDemoMailer(DemoOptions options) : IDemoMailer
{
    private readonly DemoOptions _options = options;

    /// <summary>
    /// A single static HttpClient serves every instance for both the token and the sendMail
    /// requests.
    /// </summary>
    private static readonly HttpClient Http = new();

    /// <summary>
    /// Held during a refresh, and _token and _tokenExpiresUtc are written only while it is held.
    /// </summary>
    private readonly SemaphoreSlim _tokenLock = new(1, 1);
    private string? _token;
    private DateTime _tokenExpiresUtc;

    public async Task SendPinAsync(string toEmail, string toName, string pin, CancellationToken ct = default)
    {
        var token = await GetTokenAsync(ct);

        using var req = new HttpRequestMessage(HttpMethod.Post,
            $"https://graph.microsoft.com/v1.0/users/{Uri.EscapeDataString(_options.SmtpFrom)}/sendMail");
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        req.Content = new StringContent(BuildPayload(toEmail, toName, pin, _options.PinValidHours), System.Text.Encoding.UTF8, "application/json");

        using var res = await Http.SendAsync(req, ct);
        // When this mailer serves RegisterAsync, the new PIN has already been saved before this
        // throws, so the stored PIN stands even though no mail went out.
        if (!res.IsSuccessStatusCode)
            throw new InvalidOperationException($"Graph sendMail failed: {(int)res.StatusCode} {await res.Content.ReadAsStringAsync(ct)}");
    }

    /// <summary>Builds the JSON payload Graph sendMail expects. Exposed for unit tests.</summary>
    public static string BuildPayload(string toEmail, string toName, string pin, int validHours) =>
        JsonSerializer.Serialize(new
        {
            message = new
            {
                subject = DemoPinMail.Subject(pin),
                body = new { contentType = "Text", content = DemoPinMail.Body(toName, pin, validHours) },
                toRecipients = new[] { new { emailAddress = new { address = toEmail, name = toName } } }
            },
            saveToSentItems = false
        });

    private async Task<string> GetTokenAsync(CancellationToken ct)
    {
        // Fast path: cached token still valid (no lock needed — reads are benign).
        if (_token is not null && DateTime.UtcNow < _tokenExpiresUtc)
            return _token;

        await _tokenLock.WaitAsync(ct);
        try
        {
            // Re-check under the lock; another task may have refreshed it while we waited.
            if (_token is not null && DateTime.UtcNow < _tokenExpiresUtc)
                return _token;

            // Requests a token for the tenant with the .default scope, which grants the
            // application permissions already consented for Graph.
            using var res = await Http.PostAsync($"https://login.microsoftonline.com/{_options.GraphTenantId}/oauth2/v2.0/token",
                new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["client_id"] = _options.GraphClientId,
                    ["client_secret"] = _options.GraphClientSecret,
                    ["scope"] = "https://graph.microsoft.com/.default",
                    ["grant_type"] = "client_credentials"
                }), ct);
            var body = await res.Content.ReadAsStringAsync(ct);
            if (!res.IsSuccessStatusCode)
                throw new InvalidOperationException($"Graph token request failed: {(int)res.StatusCode} {body}");

            using var doc = JsonDocument.Parse(body);
            _token = doc.RootElement.GetProperty("access_token").GetString()
                ?? throw new InvalidOperationException("Graph token response had no access_token.");
            // Without expires_in, the token is taken to last 3600 seconds.
            var expiresIn = doc.RootElement.TryGetProperty("expires_in", out var ei) ? ei.GetInt32() : 3600;
            // For example, expires_in 3600 allows reuse for 3540 seconds. Anything under 60 is
            // raised to 60, which gives an expiry of now, so the next call fetches a token again.
            _tokenExpiresUtc = DateTime.UtcNow.AddSeconds(Math.Max(60, expiresIn) - 60);   // refresh ~60s early
            return _token;
        }
        finally
        {
            _tokenLock.Release();
        }
    }
}
