/*
 * Lists the category dimensions: four lettered ones plus Custom.
 */
namespace Soltelix.Core.Categories;

public enum CategoryDimension
{
    M,
    B,
    A,
    V,
    Custom,
}
