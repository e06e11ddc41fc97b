using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using Soltelix.Core.Ai;

namespace CyteMex.Sync;

/// <summary>HTTP gateway client for activity suggestions. Best-effort by contract: any gateway or
///   transport failure surfaces as <c>null</c>, never an exception; <see cref="IsReachable"/> is a
///   short probe of the gateway's health endpoint.</summary>
public sealed class HttpAiSuggestApi : IAiSuggestApi
{
    private readonly HttpClient _http;

    public HttpAiSuggestApi(HttpClient http)
    {
        _http = http;
    }

    public async Task<AiSuggestResponse?> ClassifyActivity(AiSuggestRequest request, CancellationToken ct)
    {
        try
        {
            using var resp = await _http.PostAsJsonAsync("ai/classify-activity", request, ct);
            return resp.IsSuccessStatusCode
                ? await resp.Content.ReadFromJsonAsync<AiSuggestResponse>(ct)
                : null;
        }
        catch (Exception ex) when (ex is HttpRequestException
            or TaskCanceledException or JsonException)
        {
            // Caller cancellation also arrives as TaskCanceledException, so it yields null here
            // rather than an exception.
            return null;
        }
    }

    public async Task<bool> IsReachable(CancellationToken ct)
    {
        using var probe = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Two seconds caps the probe even if the caller's token never fires; the linked source
        // still honours the caller's own cancellation.
        probe.CancelAfter(TimeSpan.FromSeconds(2));
        try
        {
            using var resp = await _http.GetAsync("health", probe.Token);
            return resp.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return false;
        }
    }
}
