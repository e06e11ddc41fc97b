/*
 * Drives the categorization settings screen through its markup and checks the category store after
 * each step. It picks a dimension chip, adds a category with a code and a name, then renames it in
 * the table. The rendered table and the store's catalog must agree at each step.
 */
using Bunit;
using CyteMex.UI.Components;
using CyteMex.UI.Services;
using Soltelix.Core.Categories;

namespace CyteMex.Tests.UI;

public class CategorizationSettingsTests : UiContext
{
    [Fact]
    public void Adds_a_category_to_the_chosen_dimension_and_renames_it()
    {
        var store = Get<ICategoryStore>();
        var cut = Render<CategorizationSettings>();
        // The second chip selects dimension B, which the assertions below check against; M must
        // stay without the new category.
        cut.FindAll(".mma-chip")[1].Click();

        // The code is typed with surrounding spaces, and the assertion expects it stored trimmed
        // as BQ.
        cut.FindAll(".mma-input-row input")[0].Input(" BQ ");
        cut.FindAll(".mma-input-row input")[1].Input("Hand tool");
        cut.Find(".mma-input-row button").Click();

        var added = Assert.Single(store.GetCatalog().Values(CategoryDimension.B), c => c.Name == "Hand tool");
        Assert.Equal("BQ", added.Code);
        Assert.DoesNotContain(store.GetCatalog().Values(CategoryDimension.M), c => c.Name == "Hand tool");
        Assert.Contains("Hand tool", cut.Find("table").TextContent);

        var row = cut.FindAll("table tbody tr").Single(r => r.TextContent.Contains("Hand tool"));
        row.QuerySelector("button")!.Click();
        // The second input of the row in edit mode holds the name, and the code and Id stay
        // unchanged, as the tuple check shows.
        cut.FindAll("table input")[1].Input("Power tool");
        cut.Find("table button.mma-btn-primary").Click();

        var renamed = store.GetCatalog().Values(CategoryDimension.B).Single(c => c.Id == added.Id);
        Assert.Equal(("BQ", "Power tool"), (renamed.Code, renamed.Name));
        Assert.Contains("Power tool", cut.Find("table").TextContent);
    }
}
