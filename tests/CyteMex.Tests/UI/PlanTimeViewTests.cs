/*
 * Tests the plan-time screen end to end. It adds a parameter named Depth and enters four points on
 * the points tab. It then picks the linear form on the relationship tab. Finally it checks the
 * stored choice, the fitted predictions and the highlighted row.
 */
using System.Globalization;
using Bunit;
using CyteMex.UI.Components;
using CyteMex.UI.Services;
using Soltelix.Core.Auth;
using Soltelix.Core.PlanTime;
using Soltelix.Core.Statistics;

namespace CyteMex.Tests.UI;

public class PlanTimeViewTests : UiContext
{
    [Fact]
    public void Adds_points_and_shows_the_chosen_regression()
    {
        SignIn(TenantModules.PlanTime);
        var store = Get<IPlanTimeStore>();
        var id = store.Create("Drilling").Id;
        var cut = Render<PlanTimeView>(p => p.Add(v => v.Id, id).Add(v => v.BackHref, "/plantime"));

        cut.Find("button.plantime-param-add").Click();
        cut.Find("input.plantime-param-name").Change("Depth");
        cut.Find("button[data-tab=points]").Click();
        // Time is 10 × depth + 2 exactly, so a linear fit passes through every point; depth 3
        // gives 32 s.
        double[] depth = [1, 2, 3, 4], time = [12, 22, 32, 42];
        for (var i = 0; i < depth.Length; i++)
        {
            cut.Find("button.plantime-point-add").Click();
            // The invariant culture keeps the typed text free of locale-specific formatting.
            cut.FindAll("tr[data-point] .plantime-cell-time input")[i].Change(time[i].ToString(CultureInfo.InvariantCulture));
            cut.FindAll("tr[data-point] .plantime-cell-value input")[i].Change(depth[i].ToString(CultureInfo.InvariantCulture));
        }
        Assert.Equal(4, store.GetDocument(id)!.Points.Count);

        cut.Find("button[data-tab=relationship]").Click();
        cut.Find("tr[data-form=Linear] input.plantime-rel-choose").Change(true);

        var doc = store.GetDocument(id)!;
        Assert.Equal(RegressionForm.Linear, doc.Choice!.Form);
        var fit = PlanTimeEvaluation.Chosen(doc)!;
        var depthId = doc.Parameters.Single(x => x.Name == "Depth").Id;
        Assert.Equal(depth, doc.Points.Select(pt => pt.Values[depthId]));
        // Each prediction must match its point's time to six decimals, which holds because the
        // data lie exactly on a line.
        Assert.All(doc.Points, pt => Assert.Equal(pt.TimeSeconds, fit.Predict([pt.Values[depthId]]), 6));
        var chosen = Assert.Single(cut.FindAll("tr.plantime-rel-chosen"));
        Assert.Equal("Linear", chosen.GetAttribute("data-form"));
        // The n column shows the four points used in the fit.
        Assert.Equal("4", chosen.QuerySelector(".plantime-rel-n")!.TextContent);
    }
}
