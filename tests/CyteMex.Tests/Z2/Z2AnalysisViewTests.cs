/*
 * Tests for the Z2 analysis page on a clock moved by hand. Taps on section rows record readings,
 * and interruptions are entered and toggled. Picking a results row opens its dispersion chart, and
 * the sections grid renames and adds sections. The tests reach the page's tabs by index: 2 for
 * interruptions, 3 for results and 4 for sections. They check the store alongside the rendered
 * cells.
 */
using System.Globalization;
using Bunit;
using CyteMex.UI.Services;

namespace CyteMex.Tests.Z2;

public class Z2AnalysisViewTests : Z2Screen
{
    /// <summary>
    /// Looks up the localized string, so assertions match whichever language the service serves.
    /// </summary>
    private string L(string key) => Get<LocService>()[key];

    /// <summary>
    /// Two decimals in the current culture, matching how the results cells are compared.
    /// </summary>
    private static string F(double seconds) => seconds.ToString("F2", CultureInfo.CurrentCulture);

    /// <summary>The cells of the by-section results row of the named section.</summary>
    private static List<string> ResultRow(IRenderedComponent<CyteMex.UI.Components.Z2AnalysisPage> cut, int tab, string section) =>
        cut.FindAll(".tab-page")[tab].QuerySelectorAll("table.grid tbody tr")
            .Select(r => r.QuerySelectorAll("td").Select(td => td.TextContent).ToList())
            .Single(cells => cells[1] == section);

    /// <summary>
    /// Each test gets a new analysis with sections A then B, already opened in the page.
    /// </summary>
    private (Guid Id, IRenderedComponent<CyteMex.UI.Components.Z2AnalysisPage> Cut) Create()
    {
        var id = Store.CreateAnalysis("Montaža").Id;
        Store.AddSection(id, "A");
        Store.AddSection(id, "B");
        return (id, Open(id));
    }

    [Fact]
    public async Task Taps_on_the_sections_record_cycles_in_section_order_and_show_in_the_results()
    {
        var (id, cut) = Create();
        // The first tap starts the clock; each later tap closes a reading of the tapped section.
        foreach (var (section, at) in new[] { ("A", 0d), ("A", 10), ("B", 25), ("A", 40), ("B", 52), ("A", 60), ("B", 75) })
            await Tap(cut, section, at);

        var analysis = Store.GetAnalysis(id)!;
        var names = analysis.Sections.ToDictionary(s => s.Id, s => s.Name);
        // The first tap only starts the clock, so seven taps give six readings, and each section
        // numbers its own cycles.
        Assert.Equal(["A1", "B1", "A2", "B2", "A3", "B3"], analysis.Measurements.Select(m => names[m.SectionId] + m.CycleNumber));
        // Frame times equal the tap times after the start at 0; rounding absorbs floating error
        // from the clock conversion.
        Assert.Equal([10d, 25, 40, 52, 60, 75], analysis.Measurements.Select(m => Math.Round(m.FrameSeconds, 3)));

        // Results by section: A reads 10, 15 and 8 s, B 15, 12 and 15 s, all at L 100.
        var a = ResultRow(cut, 3, "A");
        var b = ResultRow(cut, 3, "B");
        // Column 2 is the reading count and column 5 the mean: A averages (10 + 15 + 8) / 3 = 11 s
        // and B (15 + 12 + 15) / 3 = 14 s.
        Assert.Equal("3", a[2]);
        Assert.Equal("3", b[2]);
        Assert.Equal(F(11), a[5]);
        Assert.Equal(F(14), b[5]);
    }

    [Fact]
    public async Task A_counted_interruption_is_taken_off_the_reading_until_it_is_unticked()
    {
        var (id, cut) = Create();
        await Tap(cut, "A", 0);
        await Tap(cut, "A", 10);
        // The interruption opens at 12 s and is confirmed at 16 s, so it takes 4 s out of B's
        // reading from 10 to 25 s.
        Clock.Now = TimeSpan.FromSeconds(12);
        await cut.Find("button.z2-interrupt").ClickAsync(new());
        await cut.Find("#z2-intr-desc").InputAsync(new() { Value = "telefon" });
        Clock.Now = TimeSpan.FromSeconds(16);
        await cut.Find(".z2-modal .mma-btn-primary").ClickAsync(new());
        await Tap(cut, "B", 25);

        var interruption = Assert.Single(Store.GetAnalysis(id)!.Interruptions);
        Assert.Equal("telefon", interruption.Description);
        Assert.True(interruption.Counted);
        // B's 15 s reading less the 4 s interruption leaves 11 s.
        Assert.Equal(F(11), ResultRow(cut, 3, "B")[5]);
        // Start, end and duration show in HM, as the captions say: 12 s, 16 s and 4 s.
        Assert.Equal(["20", "27", "7"], cut.FindAll(".tab-page")[2].QuerySelectorAll("tbody td").Take(3).Select(td => td.TextContent));

        // The interruptions tab: untick "counted", and the whole 15 s count again.
        await cut.FindAll(".tab-page")[2].QuerySelector("input[type=checkbox]")!.ChangeAsync(new() { Value = false });
        // Changing the checkbox writes to the store right away, before the results are read again.
        Assert.False(Store.GetAnalysis(id)!.Interruptions[0].Counted);
        Assert.Equal(F(15), ResultRow(cut, 3, "B")[5]);
    }

    [Fact]
    public async Task Clicking_a_section_results_row_shows_that_sections_dispersion_chart()
    {
        var (_, cut) = Create();
        await Tap(cut, "A", 0);
        await Tap(cut, "A", 10);
        await Tap(cut, "B", 25);
        // No chart is rendered until a results row is picked.
        Assert.Empty(cut.FindAll("#z2dispchart"));

        // The second cell of a results row holds the section name.
        await cut.FindAll(".tab-page")[3].QuerySelectorAll("table.grid tbody tr")
            .First(r => r.QuerySelectorAll("td")[1].TextContent == "B").ClickAsync(new());

        Assert.Contains(cut.FindAll(".tab-page")[3].QuerySelectorAll(".z2-rez-chart-head .mma-eyebrow"),
            e => e.TextContent == Get<LocService>().F("z2.dispersionOf", "B"));
        Assert.Single(cut.FindAll("#z2dispchart"));
    }

    [Fact]
    public void The_sections_grid_edit_form_saves_a_renamed_section_and_adds_a_new_one()
    {
        var (id, cut) = Create();
        var sections = cut.FindAll(".tab-page")[4];
        // The first edit button in the sections tab belongs to section A, found by its localized
        // title.
        sections.QuerySelectorAll("button").First(b => b.GetAttribute("title") == L("z2.edit")).Click();

        cut.Find("tr.grid-edit-form input.textbox").Change("Prijemanje");
        cut.Find("tr.grid-edit-form button.grid-save").Click();

        // Ordering by Order shows that the renamed section kept A's place.
        Assert.Equal(["Prijemanje", "B"], Store.GetAnalysis(id)!.Sections.OrderBy(s => s.Order).Select(s => s.Name));
        // The recording tab's section rows show the new name too.
        Assert.Contains(cut.FindAll("tbody.z2-seg .z2-fz-name"), td => td.TextContent.Contains("Prijemanje"));

        // The command column's header button opens the form for a new row.
        cut.FindAll(".tab-page")[4].QuerySelector("th button.grid-new")!.Click();
        cut.Find("tr.grid-edit-form input.textbox").Change("Odlaganje");
        cut.Find("tr.grid-edit-form button.grid-save").Click();
        // The new section is appended after the existing two.
        Assert.Equal(["Prijemanje", "B", "Odlaganje"], Store.GetAnalysis(id)!.Sections.OrderBy(s => s.Order).Select(s => s.Name));
    }
}
