namespace CyteMex.UI.Services;

/// <summary>One entered score cell. Which fields are set depends on the
/// column's score type.</summary>
public sealed record KimEntryValue(
    IReadOnlyList<string> Keys,
    double? Number = null,
    double? Points = null,
    string? Image = null,
    string? UpToKey = null);

/// <summary>One entered row of a KIM group.</summary>
public sealed record KimEntryLine(
    string LabelKey,
    IReadOnlyList<KimEntryValue> Values);

/// <summary>One group of the questionnaire as entered.</summary>
public sealed record KimEntryGroup(
    string HeadingKey,
    IReadOnlyList<KimEntryLine> Lines);
