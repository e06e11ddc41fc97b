/*
 * A category's identity, short code and display name, all mutable.
 */
namespace Soltelix.Core.Categories;

public sealed class Category
{
    public Guid Id { get; set; }

    public string Code { get; set; } = "";

    public string Name { get; set; } = "";
}
