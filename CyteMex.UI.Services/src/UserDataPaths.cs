namespace CyteMex.UI.Services;

/// <summary>
/// Where each user's local DB and media live under the app-data root. Per-user files keep one profile's offline work from
/// bleeding into another's.
/// </summary>
public sealed class UserDataPaths(string root)
{
    public string Root { get; } = root;

    /// <summary>
    /// The "N" format gives 32 hex digits with no dashes, so each user gets one flat file name
    /// directly under Root.
    /// </summary>
    public string DbFor(Guid userId) => Path.Combine(Root, $"user-{userId:N}.db");
    public string MediaFor(Guid userId) => Path.Combine(Root, "media", userId.ToString("N"));
}
