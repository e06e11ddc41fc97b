namespace Soltelix.Core.Statistics;

/// <summary>The supported model forms.</summary>
public enum RegressionForm
{
    /// <summary>
    /// Forms other than multiple linear fit a single x variable.
    /// </summary>
    Linear,
    Power,
    Logarithmic,
    Exponential,
    /// <summary>Множественная линейная: multiple linear — y = a + Σ bₖ·xₖ over ≥2 predictors.</summary>
    MultipleLinear,
}
