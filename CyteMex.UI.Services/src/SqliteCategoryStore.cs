// The cross-study category catalog, kept as one SyncDocument so it travels.
using System;
using System.Linq;
using Soltelix.Core.Categories;
using Soltelix.Core.Sync;
using CyteMex.Data;

namespace CyteMex.UI.Services;

/// <summary>The device edits a shared copy: adding, renaming and
/// removing values. Confirmation lives in the UI; this just applies.</summary>
public sealed class SqliteCategoryStore : ICategoryStore
{
    /// <summary>
    /// A fixed id, so the whole catalog is one document that every device reads and overwrites
    /// under the same key.
    /// </summary>
    public static readonly Guid CatalogId = Guid.Parse("00000000-0000-0000-0000-0000000ca7a1");
    public const string CatalogType = "CategoryCatalog";

    private readonly IDocumentStore _docs;
    private readonly IDeviceInfo _device;

    public SqliteCategoryStore(IDocumentStore docs, IDeviceInfo device)
    {
        _docs = docs;
        _device = device;
    }

    public CategoryCatalog GetCatalog()
    {
        var doc = _docs.Get(CatalogId);
        // Until a document is stored, reads return the RefaStandard catalog; the first add, rename
        // or delete persists that catalog together with the change.
        return doc is null ? CategoryCatalog.RefaStandard() : SyncJson.Deserialize<CategoryCatalog>(doc.PayloadJson);
    }

    public Category AddValue(CategoryDimension dim, string code, string name)
    {
        var catalog = GetCatalog();
        // A dimension absent from the catalog is registered with an empty list first, so the new
        // value is saved under it.
        if (!catalog.Dimensions.TryGetValue(dim, out var list))
            catalog.Dimensions[dim] = list = [];

        // The value keeps the code and name it was given.
        var category = new Category { Id = Guid.NewGuid(), Code = code, Name = name };
        // Codes are not checked for duplicates here; callers that want reuse look the code up
        // first.
        list.Add(category);
        Persist(catalog);
        return category;
    }

    public void RenameValue(CategoryDimension dim, Guid id, string code, string name)
    {
        var catalog = GetCatalog();
        // An unknown dimension or id leaves the catalog as it was and writes nothing.
        if (catalog.Dimensions.TryGetValue(dim, out var list)
            && list.FirstOrDefault(c => c.Id == id) is { } category)
        {
            category.Code = code;
            category.Name = name;
            Persist(catalog);
        }
    }

    public void DeleteValue(CategoryDimension dim, Guid id)
    {
        var catalog = GetCatalog();
        if (catalog.Dimensions.TryGetValue(dim, out var list))
        {
            // An id not in the list still re-persists the catalog, as long as the dimension
            // exists.
            list.RemoveAll(c => c.Id == id);
            Persist(catalog);
        }
    }

    private void Persist(CategoryCatalog catalog)
    {
        // The stored document is read only to carry its CreatedUtc forward; a first save stamps
        // the current UTC time.
        var existing = _docs.Get(CatalogId);
        _docs.Save(new SyncDocument
        {
            Id = CatalogId,
            Type = CatalogType,
            PayloadJson = SyncJson.Serialize(catalog),
            DeviceId = _device.DeviceId,
            CreatedUtc = existing?.CreatedUtc ?? DateTime.UtcNow,
        });
    }
}
