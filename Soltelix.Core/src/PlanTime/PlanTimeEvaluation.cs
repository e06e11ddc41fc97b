using Soltelix.Core.Statistics;

namespace Soltelix.Core.PlanTime;

/// <summary>
/// Regression fits on the time plan's included points, with the parameters' values as regressors and the points'
/// times as targets.
/// </summary>
public static class PlanTimeEvaluation
{
    /// <summary>The regression forms on one parameter.</summary>
    public static readonly RegressionForm[] OneParameterForms =
    [RegressionForm.Linear, RegressionForm.Power, RegressionForm.Logarithmic, RegressionForm.Exponential];

    /// <summary>The regression points: the included points that have all the given parameters' values.</summary>
    public static IReadOnlyList<RegressionPoint> Points(PlanTimeDocument d, IReadOnlyList<Guid> parameterIds)
    {
        var list = new List<RegressionPoint>();
        var values = PlanTimePlanner.Values(d);
        foreach (var p in d.Points)
        {
            if (!p.Included) continue;
            var x = new double[parameterIds.Count];
            var complete = true;
            for (var i = 0; i < parameterIds.Count; i++)
            {
                var v = values.Value(p, parameterIds[i]);
                // A point missing any one value is skipped whole, so every regressor array has all
                // its entries.
                if (v is null)
                {
                    complete = false;
                    break;
                }

                x[i] = v.Value;
            }

            if (complete) list.Add(new RegressionPoint(p.TimeSeconds, x));
        }

        return list;
    }

    /// <summary>The regression form applied — to the parameter's values (that form, with that parameter) or to all the
    /// parameters' (several-linear); the included points with a time.</summary>
    public static RegressionFit Fit(PlanTimeDocument d, RegressionForm form, Guid? parameterId)
    {
        IReadOnlyList<Guid> ids = form == RegressionForm.MultipleLinear
            ? d.Parameters.Select(p => p.Id).ToList()
            : parameterId is { } id
                ? [id]
                : Array.Empty<Guid>();
        return Soltelix.Core.Statistics.Regression.Fit(form, Points(d, ids));
    }

    /// <summary>The fits on one parameter — every one-parameter form, and, with two or more parameters, the
    /// several-linear one over all the parameters.</summary>
    public static IReadOnlyList<PlanTimeCandidate> Candidates(PlanTimeDocument d, Guid parameterId)
    {
        var list = OneParameterForms
            .Select(f => new PlanTimeCandidate(f, parameterId, Fit(d, f, parameterId)))
            .ToList();
        // The several-linear candidate has no single parameter, so its ParameterId is null.
        if (d.Parameters.Count >= 2)
        {
            list.Add(new PlanTimeCandidate(RegressionForm.MultipleLinear, null,
                Fit(d, RegressionForm.MultipleLinear, null)));
        }

        return list;
    }

    /// <summary>The chosen parameters' IDs — the candidate's one, or the several-linear one's, all of them.</summary>
    public static IReadOnlyList<Guid> ChosenParameterIds(PlanTimeDocument d)
    {
        var c = d.Choice;
        if (c is null) return Array.Empty<Guid>();
        if (c.Form == RegressionForm.MultipleLinear)
        {
            return d.Parameters.Select(p => p.Id).ToList();
        }

        var pid = c.ParameterId;
        // A choice naming a parameter no longer in the document yields no IDs, so Chosen returns
        // null.
        return pid is not null && d.Parameters.Any(p => p.Id == pid)
            ? [pid.Value]
            : Array.Empty<Guid>();
    }

    /// <summary>The champion fit — the chosen candidate's, over the included points.</summary>
    public static RegressionFit? Chosen(PlanTimeDocument d)
    {
        var c = d.Choice;
        return c is not null && (c.Form == RegressionForm.MultipleLinear || ChosenParameterIds(d).Count == 1)
            ? Fit(d, c.Form, c.ParameterId)
            : null;
    }

    /// <summary>A parameter's range, over the included points that have its value.</summary>
    public static RegressionRange Range(PlanTimeDocument d, Guid parameterId)
    {
        var values = PlanTimePlanner.Values(d);
        var xs = d.Points
            .Where(p => p.Included)
            .Select(p => values.Value(p, parameterId))
            .OfType<double>();
        return RegressionRange.Of(xs);
    }

    /// <summary>Every parameter's mean, in the parameters' order.</summary>
    public static IReadOnlyList<(Guid ParameterId, double Mean)> Means(PlanTimeDocument d)
    {
        var ids = d.Parameters.Select(p => p.Id).ToList();
        // These are the same points as the several-linear fit, those with every parameter's value,
        // so the means match that fit.
        var pts = Points(d, ids);
        if (pts.Count == 0) return Array.Empty<(Guid, double)>();
        return ids
            .Select((id, i) => (id, Mean: pts.Average(p => p.X[i])))
            .ToList();
    }

    /// <summary>The partial regression of each parameter: the several-linear fit's line with the other parameters at
    /// their means, and every point with all the values adjusted to it. Empty when the fit fails.</summary>
    public static IReadOnlyList<PlanTimePartial> Partials(PlanTimeDocument d)
    {
        var fit = Fit(d, RegressionForm.MultipleLinear, null);
        if (!fit.Ok) return Array.Empty<PlanTimePartial>();
        var ids = d.Parameters.Select(p => p.Id).ToList();
        var k = ids.Count;
        var means = Means(d).Select(m => m.Mean).ToArray();
        // coef[0] is used as the intercept and coef[j + 1] as parameter j's slope, so ids must
        // keep the parameter order that Fit used.
        var coef = fit.Coefficients;
        var values = PlanTimePlanner.Values(d);
        // Unlike the fits, this keeps excluded points too, carrying Included so the plot can show
        // them. A missing value becomes NaN and the point is then dropped, so each X has all k
        // values.
        var all = d.Points
            .Select(p => (Point: p, X: ids.Select(id => values.Value(p, id) ?? double.NaN).ToArray()))
            .Where(t => t.X.All(double.IsFinite))
            .ToList();
        var partials = new List<PlanTimePartial>(k);
        for (var i = 0; i < k; i++)
        {
            // The line at the other parameters' means is b0 + Σ(j≠i) bj·mean_j. For example, b0 =
            // 10, b2 = 3 and mean2 = 4 give an intercept of 22 for parameter 1.
            var intercept = coef[0];
            for (var j = 0; j < k; j++)
            {
                if (j != i) intercept += coef[j + 1] * means[j];
            }

            var partialPoints = all
                .Select(t =>
                {
                    var adjusted = t.Point.TimeSeconds;
                    for (var j = 0; j < k; j++)
                    {
                        // Each other parameter's deviation from its mean is taken out of the time.
                        // For example, y = 30, b2 = 3, x2 = 6 and mean2 = 4 give an adjusted time
                        // of 24.
                        if (j != i) adjusted -= coef[j + 1] * (t.X[j] - means[j]);
                    }

                    return new PlanTimePartialPoint(t.X[i], adjusted, t.Point.Included);
                })
                .ToList();
            partials.Add(new PlanTimePartial(ids[i], intercept, coef[i + 1], partialPoints));
        }

        return partials;
    }
}
