/*
 * Immutable chart entry pairing a label and value with display text and color.
 */
namespace CyteMex.UI.Services;

public sealed record SddChartItem(string Label, double Value, string ValueText, string Color);
