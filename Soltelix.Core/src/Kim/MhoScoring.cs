namespace Soltelix.Core.Kim;

/// <summary>Scoring of MHO work (Repetitive manual — hand — operations).</summary>
public static class MhoScoring
{
    // Score contributions of the grid cells (6 rows × 8 columns); cells without a value are NaN.
    private static readonly double[,] Cell =
    {
        { 5.5, 3, 1.5, 0.5, 1, 2.5, 5, 7 },
        { 9, 4.5, 2.5, 0.5, 2, 4, 7.5, 11 },
        { 14, 7, 3.5, 1, 3, 6, 12, 18 },
        { 22, 11, 5.5, 1.5, 5, 10, 19, 100 },
        { 100, 100, 35, 8, 30, 100, 100, 100 },
        { double.NaN, double.NaN, double.NaN, 8, 30, 100, 100, 100 },
    };

    /// <summary>The score contribution of a single grid cell;
    /// an inadmissible combination has no value (<see cref="KimMho.HasCell"/>).</summary>
    public static double CellPoints(int row, int col) =>
        KimMho.HasCell(row, col) ? Cell[row, col] : double.NaN;

    /// <summary>The score of one hand — per row the contributions
    /// of the first marked field from each end of the row.</summary>
    public static double HandPoints(bool[] grid)
    {
        // The grid holds 6 rows of 8 columns, row-major, so cell (r, c) is at r × 8 + c.
        if (grid.Length != 48) throw new ArgumentException("grid must be 6×8", nameof(grid));
        double sum = 0;
        for (var r = 0; r < 6; r++)
        {
            // The three left columns are scanned from the outer edge inwards; the first marked
            // cell with a value counts and NaN cells are passed over, so a mark in an inadmissible
            // cell on row 5 does not end the scan.
            for (var c = 0; c <= 2; c++)
                if (grid[r * 8 + c] && !double.IsNaN(Cell[r, c])) { sum += Cell[r, c]; break; }
            // The right five columns are scanned from the outer end inwards; at most one cell from
            // each side of a row counts, so a row adds up to two contributions.
            for (var c = 8 - 1; c >= 3; c--)
                if (grid[r * 8 + c]) { sum += Cell[r, c]; break; }
        }
        return sum;
    }

    /// <summary>Points of the grip continuity category: 1 → 0, 2 → 2, 3 → 4.</summary>
    public static double GripPoints(int i) => KimScoring.Pick(i, [0, 2, 4]);

    /// <summary>Points of the hand/arm position category: 1 → 0 ... 4 → 3.</summary>
    public static double HandArmPoints(int i) => KimScoring.Pick(i, [0, 1, 2, 3]);

    /// <summary>Points of the adverse conditions category: 1 → 0 ... 3 → 2.</summary>
    public static double AdversePoints(int i) => KimScoring.Pick(i, [0, 1, 2]);

    /// <summary>Points of the posture category: 1 → 0 ... 4 → 6.</summary>
    public static double PosturePoints(int i) => KimScoring.Pick(i, [0, 2, 4, 6]);

    /// <summary>Points of the work organisation category: 1 → 0 ... 3 → 4.</summary>
    public static double OrganisationPoints(int i) => KimScoring.Pick(i, [0, 2, 4]);

    /// <summary>The final score — the time factor times the sum of the indicators,
    /// with the worse hand as the force indicator.</summary>
    public static KimMethodResult Score(KimMho x)
    {
        var b = Breakdown(x);
        // This method has no separate score for women, so the same value fills both fields and no
        // third value is given.
        return new KimMethodResult(b.Score, b.Score, null, b.TimeFactor);
    }

    /// <summary>The hand point totals and the indicators of the formula groups;
    /// the time factor comes from the duration in minutes (60 → 1).</summary>
    public static MhoBreakdown Breakdown(KimMho x)
    {
        if (x.DurationMin < 0) throw new ArgumentOutOfRangeException(nameof(x.DurationMin));
        // Together with the check above, the duration must lie within 0 to 720 minutes.
        KimScoring.Range(x.DurationMin, 720, nameof(x.DurationMin));
        KimScoring.Range(x.Grip, 2, nameof(x.Grip));
        KimScoring.Range(x.HandArmPosition, 3, nameof(x.HandArmPosition));
        KimScoring.Range(x.Posture, 3, nameof(x.Posture));
        KimScoring.Range(x.AdverseConditions, 2, nameof(x.AdverseConditions));
        KimScoring.Range(x.WorkOrganisation, 2, nameof(x.WorkOrganisation));
        KimScoring.Grid(x.Left, 48, nameof(x.Left));
        KimScoring.Grid(x.Right, 48, nameof(x.Right));

        // The factor is linear in duration: 60 minutes gives 1, 120 gives 2, 0 gives 0 and so a
        // zero score whatever the indicators.
        var timeFactor = x.DurationMin > 0 ? x.DurationMin / 60.0 : 0;

        return new MhoBreakdown(
            timeFactor,
            HandPoints(x.Left), HandPoints(x.Right),
            GripPoints(x.Grip), HandArmPoints(x.HandArmPosition),
            AdversePoints(x.AdverseConditions), PosturePoints(x.Posture),
            OrganisationPoints(x.WorkOrganisation));
    }
}

/// <summary>Breakdown of the points by indicator for a MHO work.</summary>
/// <param name="TimeFactor">The time factor.</param>
/// <param name="LeftHand">The left hand point total.</param>
/// <param name="RightHand">The right hand point total.</param>
/// <param name="Grip">Grip continuity indicator.</param>
/// <param name="HandArm">Hand/arm position indicator.</param>
/// <param name="Adverse">Adverse conditions indicator.</param>
/// <param name="Posture">Posture indicator.</param>
/// <param name="Organisation">Work organisation indicator.</param>
public sealed record MhoBreakdown(
    double TimeFactor,
    double LeftHand,
    double RightHand,
    double Grip,
    double HandArm,
    double Adverse,
    double Posture,
    double Organisation)
{
    /// <summary>The worse hand — the force indicator.</summary>
    public double Force => Math.Max(LeftHand, RightHand);

    /// <summary>The sum of the six indicators.</summary>
    public double Indicators => Force + Grip + HandArm + Adverse + Posture + Organisation;

    /// <summary>The final score.</summary>
    public double Score => TimeFactor * Indicators;
}
