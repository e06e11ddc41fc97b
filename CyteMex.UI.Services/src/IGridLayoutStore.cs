namespace CyteMex.UI.Services;

/// Saved grid layouts, per user and per grid type (gridKey).
public interface IGridLayoutStore
{
    /// The saved layout JSON for (userId, gridKey), or null if none saved yet
    /// for this user/gridKey.
    string? Load(Guid userId, string gridKey);

    /// Upserts (replaces) the saved layout for (userId, gridKey).
    void Save(Guid userId, string gridKey, string layoutJson);
}
