using Soltelix.Core.Hierarchy;

namespace CyteMex.UI.Services;

/// Läsåtkomst till hierarkin.
public interface IHierarchyReader
{
    /// <summary>
    /// Read-only boundary: no mutators are exposed here.
    /// </summary>
    Hierarchy GetHierarchy();
}
