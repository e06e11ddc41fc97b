/*
 * Scores the BM method. Breakdown checks the duration, the choice fields and the grid lengths of a
 * KimBm, then reduces each grid to one maximum from the matching BmTables row. It packs eight
 * parts into a BmBreakdown, whose totals and time factor Score copies into a KimMethodResult. The
 * public per-cell lookups return NaN for cells that do not exist. The choice lookups map -1 to 0
 * through KimScoring.Pick.
 */
namespace Soltelix.Core.Kim
{
    /// <summary>
    /// 평가 BM(신체 움직임) 채점 — 움직임 A/B, 하중, 몸통 굽힘, 조건, 작업 조직 점수를 모아요.
    /// </summary>
    public static class BmScoring
    {
        /// <summary>
        /// Returns the highest table value among the checked flags, reading one flag per table
        /// entry. With nothing checked it returns 0, and because m starts at 0 no negative entry
        /// can win.
        /// </summary>
        private static double MaxOf(bool[] flags, double[] table)
        {
            var m = 0.0;
            for (var i = 0; i < table.Length; i++)
                if (flags[i]) m = Math.Max(m, table[i]);
            return m;
        }

        /// <summary>
        /// 움직임 A 표의 셀 하나. 없는 셀이면 NaN.
        /// </summary>
        public static double MovementAPoints(int row, int col) =>
            !KimBm.HasMovementACell(row, col) ? double.NaN : BmTables.MovementA[row][col];

        /// <summary>
        /// 움직임 B 표(8행×3열)의 셀 하나. 범위 밖이면 NaN.
        /// </summary>
        public static double MovementBPoints(int row, int col)
        {
            if (row < 0 || row >= 8 || col < 0 || col >= 3) return double.NaN;
            return BmTables.MovementB[row][col];
        }

        public static double LoadNearPoints(int col) => At(BmTables.LoadNear, col);

        public static double LoadAwayPoints(int col) => At(BmTables.LoadAway, col);

        public static double TrunkOccasionalPoints(int col) => At(BmTables.TrunkOcc, col);

        public static double TrunkFrequentPoints(int col) => At(BmTables.TrunkFreq, col);

        /// <summary>
        /// Shared by the four one-row lookups: a column outside the table yields NaN instead of
        /// throwing.
        /// </summary>
        private static double At(double[] table, int col) =>
            col < 0 || col >= table.Length ? double.NaN : table[col];

        /// <summary>
        /// An unanswered -1 scores 0, but other indices are used directly, so they must be
        /// range-checked first, as Breakdown does.
        /// </summary>
        public static double SpatialPoints(int i) => KimScoring.Pick(i, BmTables.Spatial);

        public static double WeatherPoints(int i) => KimScoring.Pick(i, BmTables.Weather);

        public static double OrganisationPoints(int i) => KimScoring.Pick(i, BmTables.Org);

        public static KimMethodResult Score(KimBm x)
        {
            var b = Breakdown(x);
            return new KimMethodResult(b.Men, b.Women, null, b.TimeFactor);
        }

        public static BmBreakdown Breakdown(KimBm x)
        {
            // Any negative duration, -1 included, throws here, so duration cannot be left
            // unanswered.
            if (x.DurationMin < 0) throw new ArgumentOutOfRangeException(nameof(x.DurationMin));
            KimScoring.Range(x.DurationMin, 720, nameof(x.DurationMin), 0);
            KimScoring.Range(x.Spatial, 3, nameof(x.Spatial), 0);          // 0~3, 미답 -1
            KimScoring.Range(x.WeatherA, 2, nameof(x.WeatherA), 0);
            KimScoring.Range(x.WeatherB, 2, nameof(x.WeatherB), 0);
            KimScoring.Range(x.WorkOrganisation, 2, nameof(x.WorkOrganisation), 0);
            // Movement A is stored as 12 rows of 9 slots, whatever the length of each table row.
            KimScoring.Grid(x.MovementA, 108, nameof(x.MovementA));        // 12행×9칸
            KimScoring.Grid(x.LoadNearBody, 3, nameof(x.LoadNearBody));
            KimScoring.Grid(x.LoadAwayFromBody, 3, nameof(x.LoadAwayFromBody));
            KimScoring.Grid(x.TrunkBentOccasional, 3, nameof(x.TrunkBentOccasional));
            KimScoring.Grid(x.TrunkBentFrequent, 3, nameof(x.TrunkBentFrequent));
            KimScoring.Grid(x.MovementB, 24, nameof(x.MovementB));         // 8행×3칸

            var time = x.DurationMin > 0 ? 0.56 + 0.44 * Math.Sqrt(x.DurationMin) : 0.0;

            var move = 0.0;
            // Row r starts at index r*9, and slots past BmTables.MovementA[r].Length are never
            // read, so ticks there add nothing. The part is the single highest checked cell across
            // all rows, not a sum.
            for (var r = 0; r < 12; r++)
                for (var c = 0; c < BmTables.MovementA[r].Length; c++)
                    if (x.MovementA[r * 9 + c]) move = Math.Max(move, BmTables.MovementA[r][c]);

            // 가까이·멀리, 가끔·자주 중 높은 점수
            var near = Math.Max(MaxOf(x.LoadNearBody, BmTables.LoadNear), MaxOf(x.LoadAwayFromBody, BmTables.LoadAway));
            // Each pair keeps only the higher maximum. If the near grid's best checked cell is
            // worth 3 and the away grid's is worth 5, the part is 5.
            var trunk = Math.Max(MaxOf(x.TrunkBentOccasional, BmTables.TrunkOcc), MaxOf(x.TrunkBentFrequent, BmTables.TrunkFreq));

            // An unanswered Spatial or WeatherA adds 0 through Pick.
            var cond = SpatialPoints(x.Spatial) + WeatherPoints(x.WeatherA);
            // 움직임 B 1~6행: 행마다 체크된 칸의 최고 점수, 그중 최대
            var bHigh = 0.0;
            // Movement B rows 0–5 each cover three slots starting at r*3. Each slice is copied to
            // its own array so MaxOf can read it against that row's table.
            for (var r = 0; r < 6; r++)
                bHigh = Math.Max(bHigh, MaxOf(
                    x.MovementB.AsSpan(r * 3, 3).ToArray(), BmTables.MovementB[r]));
            // 움직임 B 7·8행: 높은 쪽에 날씨 B 점수를 더해요
            var carry = Math.Max(
                MaxOf(x.MovementB.AsSpan(18, 3).ToArray(), BmTables.MovementB[6]),
                MaxOf(x.MovementB.AsSpan(21, 3).ToArray(), BmTables.MovementB[7])) + WeatherPoints(x.WeatherB);

            var org = OrganisationPoints(x.WorkOrganisation);

            // The argument order must match the BmBreakdown constructor: time, movement A, load,
            // trunk, conditions, Movement B rows 1–6, rows 7–8 with weather, and organisation.
            // WeatherB is added to the carry part even when rows 7 and 8 are unchecked.
            return new BmBreakdown(time, move, near, trunk, cond, bHigh, carry, org);
        }
    }
}
