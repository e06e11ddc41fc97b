/*
 * Imports a small SDD XML document through SddXmlImporter into the host's stores and checks the
 * returned counts and the stored analysis. The document has one system, a START row and one coded
 * event. The START row becomes an event with no activity. The coded event creates activity Montaža
 * and takes its performance from the L element. Its M code becomes a category tag looked up in the
 * category catalog.
 */
using CyteMex.UI.Services;
using Soltelix.Core.Categories;

namespace CyteMex.Tests.Services;

public class SddXmlImporterTests
{
    private const string Xml = """
        <SDD Naziv="Linija 3">
          <SDD_sistem><ID>0</ID><naziv>Delavec</naziv></SDD_sistem>
          <SDD_meritve>
            <ID>0</ID>
            <SDD_meritev><datum>01.02.2024</datum><ura>08:00:00</ura><dogodek>START</dogodek></SDD_meritev>
            <SDD_meritev><datum>01.02.2024</datum><ura>08:05:00</ura><dogodek>Montaža</dogodek><M>MH</M><L>L105</L></SDD_meritev>
          </SDD_meritve>
        </SDD>
        """;

    [Fact]
    public void Import_StartRowAndOneCodedEvent()
    {
        using var host = new ServiceHost();
        var store = host.Get<ISddStore>();
        var categories = host.Get<ICategoryStore>();

        var result = SddXmlImporter.Import(Xml, store, categories);

        // Counts: one system, two events including START, and one activity.
        Assert.Equal(("Linija 3", 1, 2, 1), (result.Name, result.Systems, result.Events, result.Activities));
        var analysis = store.GetAnalysis(result.AnalysisId);
        var events = Assert.Single(analysis.Systems).Events;
        Assert.Null(events[0].ActivityId);
        var activity = Assert.Single(analysis.Activities);
        Assert.Equal("Montaža", activity.Name);
        Assert.Equal(activity.Id, events[1].ActivityId);
        // The L element L105 is read as performance 105.
        Assert.Equal(105, events[1].Performance);
        // datum is read day first, so 01.02 means month 2, day 1. The local time is stored in UTC.
        Assert.Equal(new DateTime(2024, 2, 1, 8, 5, 0, DateTimeKind.Local).ToUniversalTime(), events[1].TimestampUtc);
        var mh = categories.GetCatalog().Values(CategoryDimension.M).Single(c => c.Code == "MH");
        // The M code is resolved to the catalog value with code MH and stored as the activity's M
        // tag.
        Assert.Equal(mh.Id, activity.CategoryTags[CategoryDimension.M]);
    }
}
