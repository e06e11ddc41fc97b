namespace CyteMex.UI.Services;

/// Pending analysis-resume offer from crash recovery.
public sealed record Z2ResumeOffer(
    DateTime InterruptedAtLocal,
    int Cycle,
    string SectionName,
    bool CanResume,
    bool InterruptionOpen);
