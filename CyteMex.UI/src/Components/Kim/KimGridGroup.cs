namespace CyteMex.UI.Components.Kim;

/// <summary>
/// Visual band drawn above a contiguous range of the KIM input columns.
/// Pure UI grouping: the flat column order is unchanged.
/// </summary>
/// <param name="CaptionKey">A resource key the grid turns into text, or
/// <c>null</c>/empty for a plain unit-only segment.</param>
/// <param name="UnitKey">An existing unit-header resource key (e.g.
/// <c>KIM_UNIT_NEWTON</c>); doubles as the segment label when
/// <paramref name="CaptionKey"/> is empty.</param>
public sealed record KimGridGroup(string CaptionKey, int From, int To, string UnitKey = null);
