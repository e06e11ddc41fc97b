/*
 * Checks the Core statistics against small hand-worked inputs. These cover Z2 section times and
 * epsilon from running frame times, and linear regression on exact points and on too few. They
 * also cover MMA shares with confidence half-widths overall, per point and per category, and the
 * number of observations a target accuracy needs.
 */
using Soltelix.Core.Categories;
using Soltelix.Core.Mma;
using Soltelix.Core.Statistics;
using Soltelix.Core.Z2;

namespace CyteMex.Tests.Core;

public class StatisticsTests
{
    [Fact]
    public void Z2_section_gets_normal_time_and_epsilon_from_two_readings()
    {
        var section = new Z2Section { Id = Guid.NewGuid(), Name = "S" };
        var a = new Z2Analysis { Sections = [section] };
        a.Measurements.Add(new Z2Measurement { SectionId = section.Id, CycleNumber = 1, FrameSeconds = 10, Performance = 100 });
        // FrameSeconds is a running time: 24 after 10 gives a second reading of 14 s.
        a.Measurements.Add(new Z2Measurement { SectionId = section.Id, CycleNumber = 2, FrameSeconds = 24, Performance = 110 });

        var r = Assert.Single(Z2Statistics.ComputeSections(a));

        // Readings 10 s and 14 s; rating (100 + 110 + 1) / 2 = 105 (integer); 1.05 · 12 = 12.6 s.
        // ε = 1.96 · √((10−12)² + (14−12)²) / 24.
        Assert.Equal(105, r.AvgPerformance);
        // The mean reading of 12 s times the rating 1.05.
        Assert.Equal(12.6, r.NormalTimePerUnitSeconds, 9);
        // The 24 in the formula is the sum of the two readings, 10 + 14.
        Assert.Equal(1.96 * Math.Sqrt(8) / 24, r.Epsilon, 9);
        // 12.6 s is shown to whole seconds as H:MM:SS.
        Assert.Equal("0:00:13", r.NormalTimeHms);
    }

    [Fact]
    public void Linear_fit_through_exact_points_and_too_few_points()
    {
        // The response y comes first, and the predictors follow as a list, here the single x.
        RegressionPoint P(double x, double y) => new(y, [x]);

        // The points lie on y = 1 + 2x, so the intercept is 1, the slope is 2 and R² is exactly 1.
        var fit = Regression.Fit(RegressionForm.Linear, [P(1, 3), P(2, 5), P(3, 7)]);
        // Two points are rejected with TooFewPoints rather than fitted.
        var few = Regression.Fit(RegressionForm.Linear, [P(1, 3), P(2, 5)]);

        Assert.True(fit.Ok);
        Assert.Equal(1, fit.R2, 12);
        Assert.Equal(1, fit.Coefficients[0], 12);
        Assert.Equal(2, fit.Coefficients[1], 12);
        Assert.Equal(RegressionStatus.TooFewPoints, few.Status);
        Assert.False(few.Ok);
    }

    [Fact]
    public void Mma_shares_per_activity_point_and_category_with_half_widths()
    {
        var catalog = CategoryCatalog.RefaStandard();
        // The MH category of dimension M in the standard catalog, used to tag activity A.
        var mh = catalog.Values(CategoryDimension.M).First(c => c.Code == "MH");
        var a = new MmaActivity { Id = Guid.NewGuid(), Name = "A", CategoryTags = { [CategoryDimension.M] = mh.Id } };
        var b = new MmaActivity { Id = Guid.NewGuid(), Name = "B" };
        Guid p1 = Guid.NewGuid(), p2 = Guid.NewGuid();
        // P95 gives the z of 1.96 used in the worked numbers below.
        var s = new MmaStudy { Activities = [a, b], Confidence = MmaConfidenceLevel.P95 };
        // Three observations of A at point 1 and one of B at point 2, four in all.
        for (var i = 0; i < 3; i++) s.Observations.Add(new MmaObservation { ActivityId = a.Id, ObservationPointId = p1 });
        s.Observations.Add(new MmaObservation { ActivityId = b.Id, ObservationPointId = p2 });

        var global = MmaStatistics.ComputeGlobal(s);
        var atP1 = MmaStatistics.ComputeForPoint(s, p1);
        var byCategory = MmaStatistics.ComputeByCategory(s, catalog, CategoryDimension.M);

        // p = 3/4; half-width 1.96 · √(0.75 · 0.25 / 4) = 0.4243525; relative 0.4243525 / 0.75.
        Assert.Equal([3, 1], global.Select(r => r.Count));
        Assert.Equal(0.75, global[0].Proportion, 12);
        Assert.Equal(0.4243525, global[0].AbsoluteHalfWidth, 6);
        // 0.4243525 / 0.75 = 0.5658033.
        Assert.Equal(0.5658033, global[0].RelativeAccuracy!.Value, 6);
        // At point 1 only A was seen: p = 1 with no spread, and B has no relative accuracy.
        Assert.Equal((1.0, 0.0), (atP1[0].Proportion, atP1[0].AbsoluteHalfWidth));
        // B has count 0 at point 1, so its proportion is 0 and it gets no relative accuracy.
        Assert.Null(atP1[1].RelativeAccuracy);
        // B has no M tag, so its observation goes to the unset row.
        Assert.Equal([("MH", 3, 0.75), ("<nedefinirano>", 1, 0.25)], byCategory.Select(r => (r.Code, r.Count, r.Proportion)));
    }

    /// <summary>
    /// The needed count is z² · p(1 − p) / e², rounded up to a whole observation.
    /// </summary>
    [Fact]
    public void Required_observations_round_up()
    {
        // 1.96² · 0.5 · 0.5 / 0.05² = 384.16 → 385.
        Assert.Equal(385, MmaStatistics.RequiredObservationsForAbsoluteTarget(0.5, MmaConfidenceLevel.P95, 0.05));
    }
}
