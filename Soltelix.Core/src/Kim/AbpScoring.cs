/*
 * Scores the ABP method. Breakdown checks each KimAbp field and turns the 4×7 force grid and the
 * weighted indicators into an AbpBreakdown. Score then copies that record's men's and women's
 * totals and its time factor into a KimMethodResult. Unanswered choice fields (-1) pass the checks
 * and add nothing. The record derives both totals from the stored parts, and only the force part
 * differs between them.
 */
namespace Soltelix.Core.Kim
{
    /// <summary>
    /// 평가 ABP(신체 자세) 채점 — 힘 점수와 그 밖의 지표(대칭·자세·조건·조직)를 더하고
    /// 시간 계수(0.56+0.44·√(지속시간))를 곱해요. 여성은 힘 지표를 1.5배해요.
    /// </summary>
    public static class AbpScoring
    {
        // Cell[row, col]: 힘 점수표 4행×7열
        private static readonly double[,] Cell =
        {
            { 18, 12, 6, 1.5, 6, 12, 18 },
            { 25, 17, 8, 2, 8, 17, 25 },
            { 100, 32, 15, 4, 15, 32, 100 },
            { 100, 50, 25, 6, 25, 50, 100 },
        };

        /// <summary>
        /// 힘 점수표의 셀 하나. 범위 밖이면 NaN.
        /// </summary>
        public static double CellPoints(int row, int col) =>
            row < 0 || row >= 4 || col < 0 || col >= 7 ? double.NaN : Cell[row, col];

        /// <summary>
        /// 행마다 왼쪽(0→2열)과 오른쪽(6→3열)에서 처음 체크된 칸의 점수를 더해요.
        /// </summary>
        public static double ForcePoints(bool[] force)
        {
            // Row r takes indices r*7 to r*7+6 of the flat array, so any other length is rejected
            // before indexing.
            if (force.Length != 28) throw new ArgumentException("force must be 4×7", nameof(force));
            double total = 0;
            for (var row = 0; row < 4; row++)
            {
                // The left scan stops at the first checked box going inward, so only the outermost
                // checked left box counts and column 3 is never reached here. For example, row 0
                // with columns 1 and 5 checked adds 12 here and 12 from the right scan, 24 in all.
                for (var c = 0; c <= 2; c++) if (force[row * 7 + c]) { total += Cell[row, c]; break; }
                // The right scan runs from 6 down to 3, so the centre column is counted only from
                // this side, at most once per row.
                for (var c = 6; c >= 3; c--) if (force[row * 7 + c]) { total += Cell[row, c]; break; }
            }
            return total;
        }

        public static KimMethodResult Score(KimAbp x)
        {
            var b = Breakdown(x);
            return new KimMethodResult(b.Men, b.Women, null, b.TimeFactor);
        }

        public static AbpBreakdown Breakdown(KimAbp x)
        {
            // Any negative duration, -1 included, throws here before Range runs, so duration has
            // no unanswered state.
            if (x.DurationMin < 0) throw new ArgumentOutOfRangeException(nameof(x.DurationMin));
            KimScoring.Range(x.DurationMin, 720, nameof(x.DurationMin), 0);
            KimScoring.Range(x.Symmetry, 2, nameof(x.Symmetry), 0);       // 0~2, -1 미답
            KimScoring.Range(x.Posture, 3, nameof(x.Posture), 0);          // 0~3 (ABP 자세: 3 허용)
            KimScoring.Range(x.ArmPosition, 2, nameof(x.ArmPosition), 0);
            KimScoring.Range(x.Grip, 2, nameof(x.Grip), 0);
            KimScoring.Range(x.Environment, 2, nameof(x.Environment), 0);
            KimScoring.Range(x.Spatial, 2, nameof(x.Spatial), 0);
            KimScoring.Range(x.Clothing, 1, nameof(x.Clothing), 0);
            KimScoring.Range(x.WorkOrganisation, 2, nameof(x.WorkOrganisation), 0);
            KimScoring.Grid(x.Force, 28, nameof(x.Force));

            static double Nz(int v) => v < 0 ? 0 : v; // 미답(-1)은 스코어에 기여 없음

            // A duration of 100 gives 0.56 + 0.44·10 = 4.96. A duration of 0 gives a factor of 0,
            // which makes both totals 0 whatever the indicators are.
            var time = x.DurationMin > 0 ? 0.56 + 0.44 * Math.Sqrt(x.DurationMin) : 0.0;
            var force = ForcePoints(x.Force);
            // The weights are: symmetry ×2, posture ×3, clothing ×2 inside conditions, and
            // organisation ×2. For example, Symmetry 2 and Posture 3 give 4 and 9.
            return new AbpBreakdown(
                TimeFactor: time,
                Force: force,
                Symmetry: 2 * Nz(x.Symmetry),
                Posture: 3 * Nz(x.Posture),
                Conditions: Nz(x.ArmPosition) + Nz(x.Grip) + Nz(x.Environment) + Nz(x.Spatial) + 2 * Nz(x.Clothing),
                Organisation: 2 * Nz(x.WorkOrganisation));
        }
    }

    /// <summary>
    /// ABP 점수 내역: men = timeFactor × (force + symmetry + posture + conditions + organisation).
    /// </summary>
    public sealed record AbpBreakdown(
        double TimeFactor, double Force,
        double Symmetry, double Posture, double Conditions, double Organisation)
    {
        public double ForceWomen => Force * 1.5;
        public double Other => Symmetry + Posture + Conditions + Organisation;
        public double IndicatorsMen => Force + Other;
        public double IndicatorsWomen => ForceWomen + Other;
        /// <summary>
        /// With TimeFactor 4.96, Force 24 and Other 10, Men is 4.96·34 = 168.64 and Women is
        /// 4.96·(36+10) = 228.16.
        /// </summary>
        public double Men => TimeFactor * IndicatorsMen;
        public double Women => TimeFactor * IndicatorsWomen;
    }
}
