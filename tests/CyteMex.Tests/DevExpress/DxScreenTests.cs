/*
 * Renders app components with bUnit on UiContext's services and drives them with clicks and select
 * changes. Each test checks both the markup and, where data is involved, the store behind it. Data
 * is seeded through Get<T>() before rendering, so the view shows it from its first render. The
 * menu test toggles a dropdown and closes it through its backdrop. The tab test judges visibility
 * by the hidden attribute on the enclosing tabpanel. The grid test checks that picking a category
 * in a combo writes the tag and that the results count it.
 */
using Bunit;
using CyteMex.Tests.UI;
using CyteMex.UI.Components;
using CyteMex.UI.Services;
using Soltelix.Core.Auth;
using Soltelix.Core.Categories;

namespace CyteMex.Tests.DevExpress;

/// <summary>The stand-in's behaviours that the screens rely on, each through a screen that uses it.</summary>
public class DxScreenTests : UiContext
{
    [Fact]
    public void The_user_menu_closes_on_an_outside_click_and_opens_again_on_the_button()
    {
        // The user menu button is only looked up after a session exists, so sign-in comes first.
        SignIn(TenantModules.Mma);
        var nav = Render<AppNav>();

        nav.Find("#app-user-menu-btn").Click();
        Assert.NotNull(nav.Find(".app-user-menu-body"));
        nav.Find(".dropdown-backdrop").Click();
        // Find throws when nothing matches, so absence is asserted with an empty FindAll.
        Assert.Empty(nav.FindAll(".app-user-menu-body"));

        nav.Find("#app-user-menu-btn").Click();
        Assert.NotNull(nav.Find(".app-user-menu-body"));
    }

    [Fact]
    public void The_study_tabs_switch_to_the_settings_page()
    {
        var store = Get<IMmaStore>();
        var study = store.CreateStudy("Assembly");
        store.AddActivity(study.Id, "Welding");
        var view = Render<MmaStudyView>(p => p.Add(v => v.Id, study.Id));
        // Inactive panels stay in the markup, as the final assertion shows by still finding the
        // tile. A selector therefore counts as shown only when its nearest tabpanel ancestor lacks
        // the hidden attribute.
        bool Shown(string selector) => !view.Find(selector).Closest("[role=tabpanel]")!.HasAttribute("hidden");
        Assert.True(Shown("button.mma-tile"));

        // The third tab (index 2) is expected to open the settings page.
        view.FindAll(".sdd-dxtabs [role=tab]")[2].Click();
        Assert.True(Shown(".mma-settings-body"));
        Assert.False(Shown("button.mma-tile"));
    }

    [Fact]
    public void Tagging_an_activity_in_the_settings_grid_stores_the_tag_and_counts_it_by_category()
    {
        var store = Get<IMmaStore>();
        var machine = Get<ICategoryStore>().AddValue(CategoryDimension.M, "MQ", "Machine");
        var study = store.CreateStudy("Assembly");
        var welding = store.AddActivity(study.Id, "Welding");
        var view = Render<MmaStudyView>(p => p.Add(v => v.Id, study.Id));
        // The activities grid's select is looked up only after this tile click.
        view.Find("button.mma-tile").Click();

        var combo = view.FindAll(".mma-activities-grid select")[0];
        // Change takes the option's value attribute, so the option is picked by its visible text
        // and its value is sent.
        combo.Change(combo.QuerySelectorAll("option").Single(o => o.TextContent == "Machine").GetAttribute("value"));

        Assert.Equal(machine.Id, store.GetStudy(study.Id)!.Activities.Single(a => a.Id == welding.Id).CategoryTags[CategoryDimension.M]);
        // The second results chip is expected to show a table keyed by category code. Its MQ row
        // counts the one tagged activity.
        view.FindAll(".sdd-rezultati-controls .mma-chip")[1].Click();
        var row = view.FindAll("table.grid tbody tr").Single(r => r.Children[0].TextContent == "MQ");
        Assert.Equal("1", row.Children[1].TextContent);
        // After the re-render the combo keeps the stored tag, so its selected option must read
        // Machine.
        Assert.Equal("Machine", view.FindAll(".mma-activities-grid select")[0].QuerySelector("option[selected]")!.TextContent);
    }
}
