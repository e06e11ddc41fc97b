namespace CyteMex.UI.Components.Kim;

/// <summary>
/// Visual label for one of the multi-row check bands drawn above the
/// two-checkbox cells.
/// </summary>
/// <param name="Before">Band renders immediately before this row index in
/// the surface's ordered rows; <c>0</c> anchors it above its first row.</param>
/// <param name="Key">i18n hint key (<c>KIM_SURFACE_*</c>), resolved to text
/// by the grid.</param>
public sealed record KimChecksHeading(int Before, string Key);
