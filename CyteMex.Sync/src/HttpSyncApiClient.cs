using System.Net.Http.Json;
using Soltelix.Core.Sync;

namespace CyteMex.Sync;

/// <summary>The real HTTP client for the gateway sync endpoints. Transport only; a non-success
///   status surfaces as <see cref="HttpRequestException"/>.</summary>
public sealed class HttpSyncApiClient(HttpClient http) : ISyncApiClient
{
    /// <summary>The page size requested from the gateway on each pull.</summary>
    public const int PageSize = 200;

    public async Task<SyncPushResponse> Push(SyncPushRequest req)
    {
        var resp = await http.PostAsJsonAsync("/sync/changes", req);
        resp.EnsureSuccessStatusCode();
        return (await resp.Content.ReadFromJsonAsync<SyncPushResponse>())!;
    }

    /// <summary>Pulls everything after <paramref name="since"/>, however many pages that takes,
    ///   as one response to the caller.</summary>
    public async Task<SyncPullResponse> Pull(long since)
    {
        var head = await Page(since);
        // A single page is returned as is, without de-duplication.
        if (!head.More) return head;
        // Example: pages holding versions 3 and 7 of one document return only version 7.
        var changes = new List<SyncDocument>(head.Changes);
        var page = head;
        // Stops on an empty page or a cursor that fails to advance, so a gateway that keeps
        // reporting More cannot loop forever.
        while (page.More && page.Changes.Count > 0 && page.ServerToken > since)
        {
            since = page.ServerToken;
            page = await Page(since);
            changes.AddRange(page.Changes);
        }
        // A document may appear on several pages; only its highest version is kept.
        // `ServerToken` stays the final page's cursor so the next incremental pull resumes
        // exactly where this one stopped.
        return new SyncPullResponse
        {
            Changes = changes.GroupBy(d => d.Id).Select(g => g.MaxBy(d => d.Version)!)
                .OrderBy(d => d.Version).ToList(),
            ServerToken = page.ServerToken,
        };
    }

    /// <summary>
    /// limit is always PageSize.
    /// </summary>
    private async Task<SyncPullResponse> Page(long since) =>
        (await http.GetFromJsonAsync<SyncPullResponse>($"/sync/changes?since={since}&limit={PageSize}"))!;
}
