using Soltelix.Core.Ai;

namespace CyteMex.UI.Services.Ai;

/// Always-offline API. Never reachable, never throws, never returns an answer.
public sealed class NullAiSuggestApi : IAiSuggestApi
{
    /// <summary>
    /// SddAiSuggestService checks IsReachable first, so with this API every pass fails as
    /// "unreachable".
    /// </summary>
    public Task<AiSuggestResponse?> ClassifyActivity(
        AiSuggestRequest request, CancellationToken ct) => Task.FromResult<AiSuggestResponse?>(null);

    public Task<bool> IsReachable(CancellationToken ct) => Task.FromResult(false);
}
