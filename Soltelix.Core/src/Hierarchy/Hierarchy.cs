/*
 * Represents a folder tree stored as a flat list linked by ParentId, plus maps from study id to
 * folder and to description. Lookups tolerate dangling references: an orphaned folder appears at
 * the root, and a study mapped to a missing folder has no folder.
 */
namespace Soltelix.Core.Hierarchy;

public sealed class Hierarchy
{
    public Guid Id { get; set; }

    public List<HierarchyFolder> Folders { get; set; } = [];

    public Dictionary<Guid, Guid> StudyFolders { get; set; } = [];

    public Dictionary<Guid, string> StudyDescriptions { get; set; } = [];

    /// <summary>
    /// With a null parent, returns true roots and also folders whose ParentId names no existing
    /// folder. Results are sorted by Order, then by Name using ordinal comparison.
    /// </summary>
    public IReadOnlyList<HierarchyFolder> Children(Guid? parentId)
    {
        HashSet<Guid> ids = [.. Folders.Select(f => f.Id)];
        return [.. Folders
            .Where(f => parentId is null ? f.ParentId is null || !ids.Contains(f.ParentId.Value)
                : f.ParentId == parentId)
            .OrderBy(f => f.Order).ThenBy(f => f.Name, StringComparer.Ordinal)];
    }

    public string DescriptionOf(Guid studyId) => StudyDescriptions.GetValueOrDefault(studyId, "");

    /// <summary>
    /// Null when the study is unmapped or its mapped folder id is absent from Folders.
    /// </summary>
    public Guid? FolderOf(Guid studyId) =>
        StudyFolders.TryGetValue(studyId, out var folderId) && Folders.Any(f => f.Id == folderId)
            ? folderId : null;

    public static Hierarchy Empty() => new() { Id = Guid.NewGuid() };
}
