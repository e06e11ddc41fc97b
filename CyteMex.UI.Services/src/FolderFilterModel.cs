using Soltelix.Core.Hierarchy;

namespace CyteMex.UI.Services;

/// <summary>The folder-filter rules of the patient list, platform-agnostic and
/// EF-Core-free.
/// "All" = everything, "Unfiled" = no folder, otherwise a folder id plus its
/// subtree.</summary>
public sealed class FolderFilterModel
{
    public const string AllKey = "all";
    public const string UnfiledKey = "unfiled";

    public FolderFilterModel(Hierarchy hierarchy)
    {
        _hierarchy = hierarchy;
        Selected = AllKey;
    }

    private readonly Hierarchy _hierarchy;

    public string Selected { get; set; }

    /// <summary>True while there are no folders, so the selector stays hidden.</summary>
    public bool HasFolders => _hierarchy.Folders.Count > 0;

    /// <summary>Pickable options depth-first with an indent per level. The caller
    /// supplies the labels for "All" and "Unfiled".</summary>
    public IReadOnlyList<(string Key, string Label)> Options(
        string allLabel, string unfiledLabel)
    {
        List<(string Key, string Label)> options = [(AllKey, allLabel)];

        void Walk(Guid? parent, int depth)
        {
            foreach (HierarchyFolder folder in _hierarchy.Children(parent))
            {
                options.Add(
                    ($"{folder.Id}",
                     depth == 0 ? folder.Name : new string('\u00A0', depth * 2) + folder.Name));
                Walk(folder.Id, depth + 1);
            }
        }

        Walk(null, 0);
        options.Add((UnfiledKey, unfiledLabel));
        return options;
    }

    /// <summary>
    /// A Selected value that is neither key nor a Guid matches everything, like All.
    /// </summary>
    public bool Matches(Guid studyId) => Selected switch
    {
        AllKey => true,
        UnfiledKey => _hierarchy.FolderOf(studyId) is null,
        _ when Guid.TryParse(Selected, out Guid root)
            => InSubtree(_hierarchy.FolderOf(studyId), root),
        _ => true,
    };

    /// <summary>Ascends from the study's folder; the iteration cap guards a corrupt
    /// payload whose parent chain loops.</summary>
    private bool InSubtree(Guid? folder, Guid root)
    {
        // Allows Count + 1 steps, enough for any chain without a loop.
        int guard = _hierarchy.Folders.Count;
        while (folder is { } current && guard-- >= 0)
        {
            if (current == root) return true;
            // An unknown folder id gives a null parent and ends the walk.
            folder = _hierarchy.Folders.FirstOrDefault(x => x.Id == current)?.ParentId;
        }
        return false;
    }
}
