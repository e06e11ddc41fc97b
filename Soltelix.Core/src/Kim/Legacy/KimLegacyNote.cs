/*
 * String codes for notes recorded while parsing old-format data; codes without a prefix are
 * general, and the pp. and screening. prefixes group the rest by area.
 */
namespace Soltelix.Core.Kim.Legacy;

/// <summary>
/// Пометки разбора данных старого формата.
/// </summary>
public static class KimLegacyNote
{
    /// <summary>
    /// Each value is a const, so callers compile the literal in, and changing a value needs every
    /// referencing assembly rebuilt.
    /// </summary>
    public const string Tokens = "tokens";
    public const string EmptyValue = "empty-value";
    public const string PpEmptyNumber = "pp.empty-number";
    public const string PpFlagsOutOfRange = "pp.flags-out-of-range";
    public const string PpTimeModeUnset = "pp.time-mode-unset";
    public const string PpTimeModeClamped = "pp.time-mode-clamped";
    public const string NotANumber = "not-a-number";
    public const string ScreeningOldFormat120 = "screening.old-format-120";
    public const string ScreeningAnswerNotANumber = "screening.answer-not-a-number";
    public const string ScreeningAnswerOutOfRange = "screening.answer-out-of-range";
    public const string ScreeningFlagNot0Or1 = "screening.flag-not-0-or-1";
    public const string ScreeningUnusedSlotEmpty = "screening.unused-slot-empty";
}
