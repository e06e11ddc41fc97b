namespace Soltelix.Core.Kim.Legacy;

/// <summary>Что было написано в полях анализа в старом формате.</summary>
public enum KimLegacyStatus
{
    /// <summary>
    /// No analysis fields were present in the old-format data.
    /// </summary>
    Absent,
    Parsed,
    /// <summary>
    /// Fields were present but could not be parsed.
    /// </summary>
    Unreadable,
}
