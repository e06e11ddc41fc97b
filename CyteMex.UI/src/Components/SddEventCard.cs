namespace CyteMex.UI.Components;

/// <summary>SDD dogodek prikazan v seznamu za določen dan.</summary>
public sealed record SddEventCard(
    Guid Id,
    string DateText,
    string TimeText,
    string ActivityName,
    string Duration,
    bool IsStart,
    string Note,
    int Performance);
