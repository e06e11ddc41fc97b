using Soltelix.Core.Categories;

namespace CyteMex.UI.Services;

/// Catalog CRUD boundary, so pages and tests can run against any
/// implementation.
public interface ICategoryStore
{
    /// <summary>
    /// SddAiSuggestService reads this once per pass and looks up codes by (dimension, id).
    /// </summary>
    CategoryCatalog GetCatalog();
    Category AddValue(CategoryDimension dim, string code, string name);
    void RenameValue(CategoryDimension dim, Guid id, string code, string name);
    void DeleteValue(CategoryDimension dim, Guid id);
}
