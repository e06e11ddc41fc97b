namespace Soltelix.Core.Statistics;

public enum RegressionForm
{
    /// <summary>
    /// Forms other than multiple linear fit a single x variable.
    /// </summary>
    Linear,
    Power,
    Logarithmic,
    Exponential,
    /// <summary>Множественная линейная.</summary>
    MultipleLinear,
}
