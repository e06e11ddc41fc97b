/*
 * Tests for the MMA study screens. The list creates and opens a study. Taps on activity tiles
 * become observations that show in the results table. A tap in a circuit with no stations adds a
 * station to that circuit. Each test seeds or reads the study through the store and checks the
 * rendered result against it.
 */
using Bunit;
using CyteMex.UI.Components;
using CyteMex.UI.Services;
using Microsoft.AspNetCore.Components;
using Soltelix.Core.Auth;

namespace CyteMex.Tests.UI;

public class MmaUiTests : UiContext
{
    [Fact]
    public void The_list_creates_a_study_and_opens_it()
    {
        SignIn(TenantModules.Mma);
        var list = Render<MmaStudyList>();

        list.Find("input.mma-input-flex").Input("Line 3");
        list.Find("button.mma-btn-primary").Click();

        var study = Assert.Single(Get<IMmaStore>().GetStudies(), s => s.Name == "Line 3");
        list.WaitForAssertion(() => Assert.EndsWith($"/study/{study.Id}", Get<NavigationManager>().Uri));
        var view = Render<MmaStudyView>(p => p.Add(v => v.Id, study.Id));
        Assert.Equal("Line 3", view.Find("h2.mma-study-head-name").TextContent);
    }

    [Fact]
    public void Recording_an_observation_updates_the_results()
    {
        var store = Get<IMmaStore>();
        var study = store.CreateStudy("Assembly");
        store.AddActivity(study.Id, "Welding");
        store.AddActivity(study.Id, "Waiting");
        var view = Render<MmaStudyView>(p => p.Add(v => v.Id, study.Id));
        // Each results row reduced to its first three cells: activity name, count and share as a
        // percentage with one decimal.
        string[][] Rows() => view.FindAll("table.mma-results-table tbody tr")
            .Select(r => r.Children.Take(3).Select(c => c.TextContent).ToArray()).ToArray();
        // Before any tap, every activity row shows a count of zero.
        Assert.DoesNotContain(Rows(), r => r[1] != "0");

        view.FindAll("button.mma-tile")[0].Click();
        view.FindAll("button.mma-tile")[0].Click();
        view.FindAll("button.mma-tile")[1].Click();

        Assert.Equal(3, store.GetStudy(study.Id)!.Observations.Count);
        // Two of three observations on Welding give 2 / 3 × 100 = 66.7, formatted with one decimal
        // in the current culture.
        Assert.Contains(Rows(), r => r[0] == "Welding" && r[1] == "2" && r[2] == (200 / 3.0).ToString("F1"));
        Assert.Contains(Rows(), r => r[0] == "Waiting" && r[1] == "1");
    }

    [Fact]
    public void A_tap_in_a_circuit_without_stations_adds_one_station_to_that_circuit()
    {
        var store = Get<IMmaStore>();
        var study = store.CreateStudy("Press shop");
        store.AddActivity(study.Id, "Welding");
        store.AddPoint(study.Id, "Press A");
        store.AddCircuit(study.Id, "Round 1");
        var view = Render<MmaStudyView>(p => p.Add(v => v.Id, study.Id));

        // Two taps on the first tile while the study has one point and one circuit that lists no
        // points.
        view.FindAll("button.mma-tile")[0].Click();
        view.FindAll("button.mma-tile")[0].Click();

        var saved = store.GetStudy(study.Id)!;
        // The study started with one point; the tap adds a second, which becomes the circuit's
        // only station, and both observations record it.
        Assert.Equal(2, saved.Points.Count);
        Assert.Equal([saved.Points[1].Id], Assert.Single(saved.Circuits).PointIds);
        Assert.All(saved.Observations, o => Assert.Equal(saved.Points[1].Id, o.ObservationPointId));
    }
}
