namespace Soltelix.Core.Ai;

/// <summary>
/// Požadavek na návrh kategorií pro činnost — model navrhne kód pro každou požadovanou dimenzi.
/// </summary>
public sealed record AiSuggestRequest(
    string ActivityName,
    string SystemName,
    string SystemKind,
    string? SystemDescription,
    IReadOnlyList<string> Dimensions,
    string? MCode = null);

/// <summary>Návrh pro jednu dimenzi.</summary>
public sealed record AiSuggestion(
    string Dimension,
    string Code,
    Guid CategoryId,
    string Rationale,
    double Confidence);

/// <summary>
/// Each suggestion names its dimension as a string. Match it against the request's Dimensions by
/// value.
/// </summary>
public sealed record AiSuggestResponse(string Model, IReadOnlyList<AiSuggestion> Suggestions);

public interface IAiSuggestApi
{
    /// <summary>
    /// The result is nullable, so callers must handle null.
    /// </summary>
    Task<AiSuggestResponse?> ClassifyActivity(AiSuggestRequest request, CancellationToken ct);
    Task<bool> IsReachable(CancellationToken ct);
}
