/*
 * Declares add, read, rename, activate and delete operations on master-data entries, each
 * addressed by its registry plus Guid id.
 */
using Soltelix.Core.MasterData;

namespace CyteMex.UI.Services;

/// Master-data CRUD boundary — mirrors ICategoryStore.
public interface IMasterDataStore
{
    Soltelix.Core.MasterData.MasterData GetMasterData();
    MasterEntry AddEntry(MasterRegistry registry, string code, string name);
    void RenameEntry(MasterRegistry registry, Guid id, string code, string name);
    /// <summary>
    /// Activation is toggled apart from deletion.
    /// </summary>
    void SetEntryActive(MasterRegistry registry, Guid id, bool active);

    void DeleteEntry(MasterRegistry registry, Guid id);
}
