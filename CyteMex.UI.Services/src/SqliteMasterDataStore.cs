/*
 * Keeps all master-data registries in one document with a fixed id, and reads and writes that
 * document as a whole. Each change method loads it through GetMasterData and edits the
 * deserialized object in memory. It then calls Persist, which writes the full payload back,
 * stamped with this device's id.
 */
using Soltelix.Core;
using Soltelix.Core.MasterData;
using Soltelix.Core.Sync;
using CyteMex.Data;

namespace CyteMex.UI.Services;

/// <summary>SQLite-backed <see cref="IMasterDataStore"/> – the registries live in the shared <c>Documents</c> table
/// (type <c>MasterData</c>, single fixed reference document). Synced like any document.</summary>
public sealed class SqliteMasterDataStore : IMasterDataStore
{
    public const string MasterDataType = "MasterData";
    /// <summary>
    /// Every read and write targets this one id, so only one master-data document ever exists.
    /// </summary>
    public static readonly Guid MasterDataId = Guid.Parse("00000000-0000-0000-0000-00000000da7a");   // one master-data set for the whole customer

    private readonly IDocumentStore _docs;
    private readonly IDeviceInfo _device;

    public SqliteMasterDataStore(IDocumentStore docs, IDeviceInfo device) { _docs = docs; _device = device; }

    public MasterData GetMasterData()
    {
        var doc = _docs.Get(MasterDataId);
        // With no document yet, an empty set comes back, so the first AddEntry starts from it and
        // creates the document.
        return doc is null ? MasterData.Empty() : SyncJson.Deserialize<MasterData>(doc.PayloadJson);
    }

    public MasterEntry AddEntry(MasterRegistry registry, string code, string name)
    {
        var md = GetMasterData();
        // A registry with no list yet gets a new list attached before the add, so Persist writes
        // that list out too.
        if (!md.Registries.TryGetValue(registry, out var list)) { list = new List<MasterEntry>(); md.Registries[registry] = list; }
        var entry = new MasterEntry { Id = Guid.NewGuid(), Code = code, Name = name };
        list.Add(entry);
        Persist(md);
        return entry;
    }

    public void RenameEntry(MasterRegistry registry, Guid id, string code, string name)
    {
        var md = GetMasterData();
        // An unknown registry or id leaves the store untouched, because nothing is saved.
        if (md.Registries.TryGetValue(registry, out var list) && list.FirstOrDefault(e => e.Id == id) is { } e)
        { e.Code = code; e.Name = name; Persist(md); }
    }

    public void SetEntryActive(MasterRegistry registry, Guid id, bool active)
    {
        var md = GetMasterData();
        if (md.Registries.TryGetValue(registry, out var list) && list.FirstOrDefault(e => e.Id == id) is { } e)
        { e.Active = active; Persist(md); }
    }

    public void DeleteEntry(MasterRegistry registry, Guid id)
    {
        var md = GetMasterData();
        // The document is saved whenever the registry exists, even if no entry had this id.
        if (md.Registries.TryGetValue(registry, out var list)) { list.RemoveAll(e => e.Id == id); Persist(md); }
    }

    private void Persist(MasterData md)
    {
        var existing = _docs.Get(MasterDataId);   // preserve the original CreatedUtc
        // Later saves take the creation time from the stored document, and only the first save
        // uses the current time.
        _docs.Save(new SyncDocument { Id = MasterDataId, Type = MasterDataType, PayloadJson = SyncJson.Serialize(md), DeviceId = _device.DeviceId, CreatedUtc = existing?.CreatedUtc ?? DateTime.UtcNow });
    }
}
