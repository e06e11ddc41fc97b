using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using Soltelix.Core.Auth;

namespace CyteMex.Sync;

/// <summary>HTTP client for the unauthenticated <c>/auth/login</c> and <c>/auth/refresh</c>
///   endpoints: 401 means bad credentials / revoked refresh token (a normal outcome, not an
///   error), reported as <c>null</c>.</summary>
public sealed class HttpAuthApi : IAuthApi
{
    private readonly HttpClient _http;

    public HttpAuthApi(HttpClient http)
    {
        _http = http;
    }

    public Task<AuthResponse?> LoginAsync(LoginRequest request) => Post("/auth/login", request);

    public Task<AuthResponse?> RefreshAsync(RefreshRequest request) => Post("/auth/refresh", request);

    public async Task<MfaEmailStatus> SendMfaEmailAsync(MfaEmailRequest request)
    {
        var resp = await _http.PostAsJsonAsync("/auth/mfa/email", request);
        // Each of these four statuses is a normal outcome; anything else, including 401, throws.
        return resp.StatusCode switch
        {
            HttpStatusCode.NoContent => MfaEmailStatus.Sent,
            HttpStatusCode.NotFound => MfaEmailStatus.ChallengeDead,
            HttpStatusCode.TooManyRequests => MfaEmailStatus.TooSoon,
            HttpStatusCode.ServiceUnavailable => MfaEmailStatus.MailFailed,
            _ => throw new HttpRequestException($"Unexpected {(int)resp.StatusCode} from /auth/mfa/email"),
        };
    }

    /// <summary>Maps the three outcomes without throwing on them: 401 splits into a wrong code
    ///   (with the attempts left) versus a spent challenge. A 200 carries tokens; an empty
    ///   body counts as a spent challenge.</summary>
    public async Task<MfaVerifyResult> VerifyMfaAsync(MfaVerifyRequest request)
    {
        var resp = await _http.PostAsJsonAsync("/auth/mfa/verify", request);
        if (resp.StatusCode == HttpStatusCode.Unauthorized)
        {
            // Only the wrong-code path carries a readable body, so an unparseable 401 is
            // treated as a spent challenge.
            VerifyFailure? failure;
            try { failure = await resp.Content.ReadFromJsonAsync<VerifyFailure>(); }
            catch (Exception ex) when (ex is JsonException or NotSupportedException) { failure = null; }
            // A null body or any reason other than "code" falls through to ChallengeDead.
            return failure?.Reason == "code"
                ? new MfaVerifyResult { Status = MfaVerifyStatus.WrongCode, AttemptsLeft = failure.AttemptsLeft }
                : new MfaVerifyResult { Status = MfaVerifyStatus.ChallengeDead };
        }

        // Any failure other than 401 throws here.
        resp.EnsureSuccessStatusCode();
        var auth = await resp.Content.ReadFromJsonAsync<AuthResponse>();
        return new MfaVerifyResult
        {
            Status = auth is null ? MfaVerifyStatus.ChallengeDead : MfaVerifyStatus.Success,
            Auth = auth,
        };
    }

    /// <summary>Body shape of the gateway's code-path 401 (<c>{"attemptsLeft":2,"reason":"code"}</c>).</summary>
    private sealed class VerifyFailure
    {
        /// <summary>
        /// Stays 0 when the body omits it.
        /// </summary>
        public int AttemptsLeft { get; set; }
        public string Reason { get; set; } = "";
    }

    private async Task<AuthResponse?> Post<T>(string path, T body)
    {
        var resp = await _http.PostAsJsonAsync(path, body);
        // 401 is an expected answer (bad credentials or revoked refresh token), reported as null;
        // every other failure throws below.
        if (resp.StatusCode == HttpStatusCode.Unauthorized)
        {
            return null;
        }
        resp.EnsureSuccessStatusCode();
        // A JSON null body also yields null, which the caller cannot tell apart from a 401.
        return await resp.Content.ReadFromJsonAsync<AuthResponse>();
    }
}
