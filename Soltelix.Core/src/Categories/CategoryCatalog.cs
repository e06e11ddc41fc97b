/*
 * Holds category lists keyed by dimension and builds the standard catalog, whose category IDs are
 * derived from dimension and code, so rebuilding it gives the same Guid for the same pair every
 * time. Find searches through Values, so a dimension with no list behaves like an empty one.
 */
using System.Security.Cryptography;
using System.Text;

namespace Soltelix.Core.Categories;

public sealed class CategoryCatalog
{
    public Dictionary<CategoryDimension, List<Category>> Dimensions { get; set; } = [];

    /// An unknown dimension is an empty list rather than an exception.
    public IReadOnlyList<Category> Values(CategoryDimension dim) =>
        Dimensions.TryGetValue(dim, out var v) ? v : [];

    /// <summary>
    /// Returns null when no category in that dimension has the id, including when the dimension
    /// itself is unmapped.
    /// </summary>
    public Category? Find(CategoryDimension dim, Guid id) => Values(dim).FirstOrDefault(c => c.Id == id);

    /// <summary>
    /// Each standard category's Name is simply its code, and Custom starts with no entries.
    /// </summary>
    public static CategoryCatalog RefaStandard() => new()
    {
        Dimensions = new()
        {
            [CategoryDimension.V] = CategoriesOf(CategoryDimension.V, "G", "Er", "Vsk", "Vsv", "Vp", "N", "F"),
            [CategoryDimension.M] = CategoriesOf(CategoryDimension.M, "MH", "MN", "MZ", "MA", "MS", "MP", "ME", "MX"),
            [CategoryDimension.B] = CategoriesOf(CategoryDimension.B, "BH", "BN", "BZ", "BA", "BS", "BP", "BE", "BX"),
            [CategoryDimension.A] = CategoriesOf(CategoryDimension.A, "AE", "AF", "AZ", "AP", "AA", "AS", "AL", "AX"),
            [CategoryDimension.Custom] = [],
        },
    };

    /// <summary>
    /// MD5 yields exactly the 16 bytes the Guid byte-array constructor requires. The hashed text
    /// includes the dimension, so the same code under two dimensions gets two different IDs.
    /// </summary>
    internal static Guid StableId(CategoryDimension dim, string code) =>
        new(MD5.HashData(Encoding.UTF8.GetBytes($"refa-cat:{dim}:{code}")));

    internal static List<Category> CategoriesOf(CategoryDimension dim, params string[] codes) =>
        codes.Select(c => new Category { Id = StableId(dim, c), Code = c, Name = c }).ToList();
}
