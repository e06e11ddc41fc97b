/*
 * Holds the shared checking and lookup helpers that the method scorers call, plus the entry point
 * that scores a whole KimAssessment. Score visits the six methods in a fixed order and adds at
 * most one KimMethodOutcome per supplied input. It turns argument errors from Range and Grid into
 * error outcomes rather than letting them escape.
 */
namespace Soltelix.Core.Kim
{
    /// <summary>
    /// 방법별 점수표 채점 — 결측 원칙에 따라요.
    /// </summary>
    public static class KimScoring
    {
        /// <summary>
        /// -1 always passes as the unanswered marker, even when min is above it. Any other value
        /// outside min..max throws ArgumentOutOfRangeException, which Score catches as an
        /// ArgumentException.
        /// </summary>
        internal static void Range(int value, int max, string property, int min = 0)
        {
            if (value == -1 || (value >= min && value <= max)) return;
            throw new ArgumentOutOfRangeException(
                property, value, $"{property} must be -1 or {min}..{max}");
        }

        /// <summary>
        /// Null is rejected just like a wrong length, and the message reports either null or the
        /// actual length.
        /// </summary>
        internal static void Grid(bool[]? grid, int length, string property)
        {
            if (grid is null || grid.Length != length)
                throw new ArgumentException(
                    $"{property} must have {length} cells (got {(grid is null ? "null" : grid.Length.ToString())})",
                    property);
        }

        /// <summary>
        /// Every negative index scores 0, not only -1.
        /// </summary>
        internal static double Pick(int index, params double[] table) => index < 0 ? 0 : table[index];

        /// <summary>
        /// 선정된 방법을 전부 채점해요. 입력이 없는 방법은 건너뛰고, 비어 있으면 결과 없이,
        /// 결측 필드가 있으면 Missing을 담고, 범위 오류는 Error에 메시지를 담아요.
        /// </summary>
        public static KimResults Score(KimAssessment a)
        {
            // Outcomes follow the order of these calls: Lhc, Pp, Mho, Abp, Bp, Bm. A method with
            // null input leaves no entry.
            var outcomes = new List<KimMethodOutcome>(6);
            Of(KimMethod.Lhc, a.Lhc, LhcScoring.Score, KimBlank.IsBlank, KimCompleteness.Missing);
            Of(KimMethod.Pp, a.Pp, PpScoring.Score, KimBlank.IsBlank, KimCompleteness.Missing);
            Of(KimMethod.Mho, a.Mho, MhoScoring.Score, KimBlank.IsBlank, KimCompleteness.Missing);
            Of(KimMethod.Abp, a.Abp, AbpScoring.Score, KimBlank.IsBlank, KimCompleteness.Missing);
            Of(KimMethod.Bp, a.Bp, BpScoring.Score, KimBlank.IsBlank, KimCompleteness.Missing);
            Of(KimMethod.Bm, a.Bm, BmScoring.Score, KimBlank.IsBlank, KimCompleteness.Missing);
            return new KimResults(outcomes);

            void Of<T>(
                KimMethod method, T? input, Func<T, KimMethodResult> score,
                Func<T, bool> isBlank, Func<T, IReadOnlyList<string>> missing) where T : class
            {
                if (input is null) return;
                try
                {
                    if (isBlank(input)) outcomes.Add(new(method, null));
                    else
                    {
                        // Scoring runs before the missing check, so a range error is reported as
                        // Error even when fields are also missing. When gaps exist, the computed
                        // result is dropped and Missing is set instead.
                        var r = score(input);
                        var gap = missing(input);
                        outcomes.Add(gap.Count > 0
                            ? new KimMethodOutcome(method, null) { Missing = gap }
                            : new KimMethodOutcome(method, r));
                    }
                }
                catch (ArgumentException ex)
                {
                    // Only ArgumentException and its subclasses become Error outcomes, and any
                    // other exception leaves Score.
                    outcomes.Add(new(method, null, Error: ex.Message));
                }
            }
        }
    }
}
