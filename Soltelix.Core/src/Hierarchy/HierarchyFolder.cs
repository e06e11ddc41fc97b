/*
 * A folder node; a null ParentId, or one naming no existing folder, places it at the root.
 */
namespace Soltelix.Core.Hierarchy;

public sealed class HierarchyFolder
{
    public Guid Id { get; set; }

    public string Name { get; set; } = "";

    public Guid? ParentId { get; set; }

    public int Order { get; set; }

    public string Description { get; set; } = "";
}
