using System.Net;
using System.Net.Http.Headers;
using Soltelix.Core.Media;

namespace CyteMex.Sync;

/// <summary>HTTP client for the gateway media store. Upload and download are each one round trip
///   addressed by the media id.</summary>
public sealed class HttpMediaApiClient : IMediaApi
{
    private readonly HttpClient http;

    /// <summary>Upper bound on waiting for the download's response headers.</summary>
    public TimeSpan AnswerTimeout { get; set; } = TimeSpan.FromSeconds(100);

    public HttpMediaApiClient(HttpClient http)
    {
        this.http = http;
        // No whole-request timeout: a large blob on a slow but healthy connection must not be
        // cut off mid-transfer.
        try { http.Timeout = Timeout.InfiniteTimeSpan; }
        catch (InvalidOperationException) { } // already configured or used, nothing to set now
    }

    public async Task UploadAsync(Guid id, string contentType, Stream content, CancellationToken ct = default)
    {
        // Disposing the StreamContent also disposes the caller's stream after the upload.
        using var body = new StreamContent(content);
        body.Headers.ContentType = new MediaTypeHeaderValue(contentType);
        using var resp = await http.PostAsync($"/media/{id}", body, ct);
        resp.EnsureSuccessStatusCode();
    }

    /// <summary>Null when the gateway reports the media absent (404). The stream is the live
    ///   response content; dispose it to release the connection.</summary>
    public async Task<Stream?> DownloadAsync(Guid id, CancellationToken ct = default)
    {
        // Only the wait for the response headers is bounded by AnswerTimeout on top of any
        // external cancellation.
        HttpResponseMessage resp;
        // The linked source is disposed once headers arrive, so its timer cannot cancel the later
        // body read.
        using (var answer = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            answer.CancelAfter(AnswerTimeout);
            // ResponseHeadersRead returns at the headers, leaving the body to be streamed after
            // the timeout window.
            resp = await http.GetAsync($"/media/{id}", HttpCompletionOption.ResponseHeadersRead, answer.Token);
        }
        if (resp.StatusCode == HttpStatusCode.NotFound)
        {
            resp.Dispose();
            return null;
        }
        try
        {
            resp.EnsureSuccessStatusCode();
        }
        catch
        {
            resp.Dispose();
            throw;
        }
        // resp is not disposed on success; disposing the returned stream releases the connection.
        return await resp.Content.ReadAsStreamAsync(ct);
    }
}
