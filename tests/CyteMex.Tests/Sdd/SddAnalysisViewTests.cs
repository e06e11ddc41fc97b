/*
 * Drives SddAnalysisView through bUnit on UiContext's services and reads outcomes back from
 * ISddStore as well as from the markup. Seeded builds one system with a start row and two events
 * of one activity. Events returns that system's events in time order, so indexes 0 to 2 follow the
 * clock. The tests cover stamping new activities and editing one in the grid, and deleting an
 * event to the bin and restoring it. They also cover refusing an edited time that falls before the
 * previous event. The last test runs the AI category lookup on each stamp once its live switch is
 * on; it is expected to fail with "unreachable" and to be asked again on the next stamp.
 */
using Bunit;
using CyteMex.Tests.UI;
using CyteMex.UI.Components;
using CyteMex.UI.Services;
using CyteMex.UI.Services.Ai;
using Soltelix.Core.Sdd;

namespace CyteMex.Tests.Sdd;

/// <summary>The SDD screen on the app's services (a temporary database); the backend address points nowhere.</summary>
public class SddAnalysisViewTests : UiContext
{
    private readonly ISddStore _store;

    public SddAnalysisViewTests() => _store = Get<ISddStore>();

    /// <summary>
    /// Each call renders a new view for the given analysis id.
    /// </summary>
    private IRenderedComponent<SddAnalysisView> Open(Guid id) => Render<SddAnalysisView>(p => p.Add(v => v.Id, id));

    /// <summary>An analysis with one system and events at 08:00 (START), 08:05 and 08:10 local time.</summary>
    private (SddAnalysis Analysis, SddSystem System) Seeded()
    {
        var a = _store.CreateAnalysis("Linija");
        var sys = _store.AddSystem(a.Id, "Delavec", SddSystemKind.Person);
        var act = _store.AddActivity(a.Id, "Montaža");
        // Today at 08:00 local time. Events are stored in UTC, so the grid's local times line up
        // with 08:00, 08:05 and 08:10.
        var day = DateTime.Today.AddHours(8);
        // The first event has a null activity, which is the start row. The other two share one
        // activity.
        foreach (var (min, activity) in new[] { (0, (Guid?)null), (5, act.Id), (10, act.Id) })
            _store.AddEvent(a.Id, sys.Id, activity, day.AddMinutes(min).ToUniversalTime(), 100, true);
        return (a, sys);
    }

    private List<SddEvent> Events(Guid analysisId) =>
        SddStatistics.Chronological(_store.GetAnalysis(analysisId).Systems.Single());

    [Fact]
    public void StampsTwoEvents_ThenEditsOnesActivityInTheGrid()
    {
        var a = _store.CreateAnalysis("Nova");
        var cut = Open(a.Id);

        // Start adds the first event with no activity, so two stamps after it give three events.
        cut.Find(".sdd-start-btn").Click();
        foreach (var name in new[] { "Montaža", "Transport" })
        {
            // Typing a name that is not yet known and stamping adds it as a new activity, in order
            // of first use.
            cut.Find("input.sdd-record-act").Input(name);
            cut.Find(".sdd-stamp-btn").Click();
        }
        var analysis = _store.GetAnalysis(a.Id);
        Assert.Equal(3, analysis.Systems.Single().Events.Count);
        Assert.Equal(new[] { "Montaža", "Transport" }, analysis.Activities.Select(x => x.Name));

        // Row 1 is the first Montaža event, and clicking it opens the row for editing.
        cut.FindAll("table tr.grid-row")[1].Click();
        // Kontrola is a new name. Saving creates it and points the event at it, while the start
        // row keeps null.
        cut.Find("table input.combo").Change("Kontrola");
        cut.Find(".grid-save").Click();

        var events = Events(a.Id);
        var kontrola = _store.GetAnalysis(a.Id).Activities.Single(x => x.Name == "Kontrola");
        Assert.Equal(new Guid?[] { null, kontrola.Id }, events.Take(2).Select(e => e.ActivityId));
        Assert.Contains("Kontrola", cut.FindAll("table tr.grid-row")[1].TextContent);
    }

    [Fact]
    public void DeletesAnEventToTheBin_AndRestoresIt()
    {
        var (a, sys) = Seeded();
        var cut = Open(a.Id);
        var second = Events(a.Id)[1].Id;

        cut.FindAll("table .sdd-del-btn")[1].Click();
        cut.Find(".sdd-modal .mma-btn-primary").Click();   // ask before delete is on
        Assert.Equal(2, Events(a.Id).Count);
        // The deleted event moves to the system's DeletedEvents list, and it is exactly the second
        // event by time.
        Assert.Equal(second, Assert.Single(_store.GetAnalysis(a.Id).Systems.Single().DeletedEvents).Id);

        // The bin is opened through its button's Slovenian title.
        cut.Find("button[title='Izbrisani dogodki']").Click();
        // The single bin row's button restores the event, bringing the count back to three.
        cut.Find(".sdd-recycle-row .mma-btn").Click();
        Assert.Equal(3, Events(a.Id).Count);
        Assert.Empty(_store.GetAnalysis(a.Id).Systems.Single(s => s.Id == sys.Id).DeletedEvents);
    }

    [Fact]
    public void TimeOrderCheck_RejectsATimeBeforeThePreviousEvent()
    {
        var (a, _) = Seeded();
        var cut = Open(a.Id);
        var before = Events(a.Id)[2].TimestampUtc;

        // Row 2 is the 08:10 event. 08:01 lies before the previous event at 08:05, so saving must
        // be refused, the stored time kept and an error shown.
        cut.FindAll("table tr.grid-row")[2].Click();
        cut.Find("table input.timeedit").Change("08:01:00");
        cut.Find(".grid-save").Click();

        Assert.Equal(before, Events(a.Id)[2].TimestampUtc);
        Assert.NotEmpty(cut.FindAll(".sdd-time-error"));

        // 08:07 is after the previous 08:05 event, so it is saved as today's local 08:07 in UTC.
        cut.Find("table input.timeedit").Change("08:07:00");
        cut.Find(".grid-save").Click();
        Assert.Equal(DateTime.Today.AddHours(8).AddMinutes(7).ToUniversalTime(), Events(a.Id)[2].TimestampUtc);
    }

    [Fact]
    public async Task EachStampOfAnActivity_AsksForItsCategories_WhenTheLiveSwitchIsOn()
    {
        var (a, _) = Seeded();
        // Idle lets the test await the background request. LastFailure and Changed expose its
        // outcome.
        var ai = Get<SddAiSuggestService>();
        var cut = Open(a.Id);

        cut.Find("input.sdd-record-act").Input("Kontrola");   // switch off: nothing is asked
        cut.Find(".sdd-stamp-btn").Click();
        await ai.Idle;
        // With the switch off no request is made, so no failure is recorded.
        Assert.Null(ai.LastFailure);

        Get<SddAiSuggestSettings>().Enabled = true;
        cut.Find("input.sdd-record-act").Input("Transport");
        cut.Find(".sdd-stamp-btn").Click();
        await ai.Idle;

        Assert.Equal("unreachable", ai.LastFailure);
        // The view shows the failure text inside a Slovenian message after a re-render, hence
        // WaitForAssertion rather than an immediate check.
        cut.WaitForAssertion(() => Assert.Contains("ni dosegljiv: unreachable", cut.Markup));

        // The failed activity is asked again on its next stamp.
        var asked = 0;
        // Subscribing only now counts notifications from the third stamp alone, and exactly one is
        // expected.
        ai.Changed += () => asked++;
        cut.Find("input.sdd-record-act").Input("Transport");
        cut.Find(".sdd-stamp-btn").Click();
        await ai.Idle;
        Assert.Equal(1, asked);
    }
}
