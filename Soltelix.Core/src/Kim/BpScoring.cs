namespace Soltelix.Core.Kim;

/// <summary>
/// The KIM-BP calculation (RULES.md). Each division has a points table; a cell holds the points for
/// one answer on one body part, guidance page 16. The three body divisions fill one indicator area
/// each; a cell gives the same points to every area it touches.
/// </summary>
public static class BpScoring
{
    /// <summary>
    /// Four columns per row, so an answer grid for this table has 6 × 4 = 24 cells in row-major
    /// order, as Validate expects.
    /// </summary>
    private static readonly double[,] Back =
    {
        // low/no resistance, high/moderate, low/no, high/moderate
        { 2, 4, 6, 8 },      // One knee on the ground
        { 7, 15, 22, 30 },    // The load lifted
        { 10, 20, 30, 40 },   // Kneeling on one or both knees
        { 3, 6, 9, 12 },      // The load held away
        { 2, 4, 6, 8 },       // Walking while bending
        { 0.5, 1, 1.5, 2 },   // The load moved
    };

    /// <summary>
    /// Three rows of four columns: the answer grid holds 12 cells.
    /// </summary>
    private static readonly double[,] Shoulders =
    {
        { 10, 20, 30, 40 },  // Reaching or lifting above shoulder height
        { 6, 12, 18, 24 },    // The load carried
        { 7, 14, 21, 28 },    // Holding something in one hand with the other free
    };

    /// <summary>
    /// Two rows of four columns: the answer grid holds 8 cells.
    /// </summary>
    private static readonly double[,] Legs =
    {
        { 2, 4, 6, 8 },      // With care
        { 10, 20, 30, 40 },   // With risk of injury
    };

    // Extra demands, guidance page 17: the one matching indicator 2 counts again.
    private static readonly double[,] Extra =
    {
        { 1, 0, 0 }, // No ongoing visual contact, low cost for failure
        { 2, 0, 1 }, // No ongoing visual contact, high cost for failure
        { 1, 1, 0 }, // A moment of undivided attention, low cost for failure
        { 2, 0, 0 }, // A moment of undivided attention, high cost for failure
        { 2, 2, 2 }, // High physical demands for a long time
    };

    // Environmental factors, guidance page 17.
    private static readonly double[,] Env =
    {
        { 1, 1, 1 }, // Contact with hands
        { 1, 1, 0 }, // Danger of falling or tripping
        { 1, 1, 0 }, // Heat, cold, or wind chill
        { 1, 1, 0 }, // Draught, rain, sleet, or wind gust
    };

    /// <summary>
    /// The points one body-part table gives the answer at (row, col) — RULES.md's table rows.
    /// NaN for an unknown part or a row or column outside its table.
    /// </summary>
    public static double CellPoints(KimBpPart part, int row, int col)
    {
        // Extra and Environment have three columns, not four, so the bounds check below reads each
        // table's own size.
        double[,]? table = part switch
        {
            KimBpPart.Back => Back,
            KimBpPart.Shoulders => Shoulders,
            KimBpPart.Legs => Legs,
            KimBpPart.Extra => Extra,
            KimBpPart.Environment => Env,
            _ => null,
        };
        // Out-of-range input gives NaN rather than throwing, so a caller must test with
        // double.IsNaN; NaN never equals itself.
        return table is not null && row >= 0 && row < table.GetLength(0) && col >= 0 && col < table.GetLength(1)
            ? table[row, col]
            : double.NaN;
    }

    /// <summary>
    /// Reads the flat grid as rows of four; a grid shorter than (row + 1) × 4 would throw, which
    /// Validate rules out first.
    /// </summary>
    private static double RowMax(bool[] grid, double[,] table, int row)
    {
        // Each row has four columns; if more than one is ticked the rightmost, larger one counts,
        // guidance page 16.
        for (int c = 3; c >= 0; c--)
        {
            // Scanning from column 3 down returns the first ticked cell found, the largest in that
            // row.
            if (grid[row * 4 + c]) return table[row, c];
        }
        // A row with nothing ticked adds nothing.
        return 0;
    }

    /// <summary>
    /// The three indicator totals summed down the columns (RULES.md: indicator A / B / C). The
    /// result is the time-weighted maximum of these.
    /// </summary>
    public static (double A, double B, double C) ColumnSums(KimBp input)
    {
        // Parts always leaves TimeFactor at 0, so only the unweighted indicators are used here.
        BpBreakdown b = Parts(input);
        return (b.PostureA + b.ExtraA + b.EnvironmentA,
            b.PostureB + b.ExtraB + b.EnvironmentB,
            b.PostureC + b.ExtraC + b.EnvironmentC);
    }

    /// <summary>The score and its intermediate values, exposed for the breakdown view. Pure.</summary>
    public static BpBreakdown Breakdown(KimBp input)
    {
        // Checked before Range so that a negative duration raises ArgumentOutOfRangeException
        // whatever Range does.
        if (input.DurationMin < 0) throw new ArgumentOutOfRangeException(nameof(input.DurationMin));
        KimScoring.Range(input.DurationMin, 720, nameof(input.DurationMin));
        // 0 minutes gives a zero time factor; 90 minutes gives 1.5; the 720-minute cap gives at
        // most 12.
        return Parts(input) with { TimeFactor = input.DurationMin > 0 ? input.DurationMin / 60.0 : 0 };
    }

    private static BpBreakdown Parts(KimBp input)
    {
        // Every grid length is checked before any index arithmetic runs.
        Validate(input);
        // One body area: take the largest entry in each row, guidance page 16.
        double a = 0, b = 0, c = 0;
        // The loop bounds must match the row counts of Back, Shoulders and Legs.
        for (int r = 0; r < 6; r++) a += RowMax(input.Back, Back, r);
        for (int r = 0; r < 3; r++) b += RowMax(input.Shoulders, Shoulders, r);
        for (int r = 0; r < 2; r++) c += RowMax(input.Legs, Legs, r);

        // Extra demands: the first two rows are handled on their own; rows 2–4 add each ticked cell
        // to its column's group (guidance page 17).
        double pa = 0, pb = 0, pc = 0;
        // Grid cells 0 and 3 are read as the two column-A cells of the first two rows; ticking
        // both counts only the high-cost value, so that total is 2, not 3.
        if (input.Extra[0] && !input.Extra[3]) pa += Extra[0, 0]; // indicator 2: no visual contact, low cost
        if (input.Extra[3]) pa += Extra[1, 0];                    // indicator 2: no visual contact, high cost
        // Grid cell 5 is the column-C cell of the second row.
        if (input.Extra[5]) pc += Extra[1, 2];                    // indicator 3: undivided attention, high cost
        // Rows 2–4 sit at grid cells 6–14; cells 1, 2 and 4 are never read.
        for (int r = 2; r < 5; r++)
        {
            for (int c2 = 0; c2 < 3; c2++)
            {
                // Cell index is r × 3 + c2, because Extra has three columns.
                if (!input.Extra[r * 3 + c2]) continue;
                if (c2 == 0) pa += Extra[r, 0];
                else if (c2 == 1) pb += Extra[r, 1];
                else pc += Extra[r, 2];
            }
        }

        // Environment: each ticked cell adds to its column's group (guidance page 17).
        double ea = 0, eb = 0, ec = 0;
        // Unlike the body tables, every ticked environment cell counts, so two ticks in one row
        // add up.
        for (int r = 0; r < 4; r++)
            for (int col = 0; col < 3; col++)
                if (input.Environment[r * 3 + col])
                {
                    if (col == 0) ea += Env[r, 0];
                    else if (col == 1) eb += Env[r, 1];
                    else ec += Env[r, 2];
                }

        // TimeFactor is 0 here; Breakdown fills it in with a with-expression.
        return new BpBreakdown(0, a, b, c, pa, pb, pc, ea, eb, ec);
    }

    /// <summary>
    /// Lengths here must equal rows × columns of the matching table.
    /// </summary>
    private static void Validate(KimBp input)
    {
        KimScoring.Grid(input.Back, 24, nameof(input.Back));
        KimScoring.Grid(input.Shoulders, 12, nameof(input.Shoulders));
        KimScoring.Grid(input.Legs, 8, nameof(input.Legs));
        KimScoring.Grid(input.Extra, 15, nameof(input.Extra));
        KimScoring.Grid(input.Environment, 12, nameof(input.Environment));
    }

    public static KimMethodResult Score(KimBp input)
    {
        if (input.DurationMin < 0) throw new ArgumentOutOfRangeException(nameof(input.DurationMin));
        // Kept the same as in Breakdown so that both paths reject the same durations.
        KimScoring.Range(input.DurationMin, 720, nameof(input.DurationMin));
        Validate(input);
        // 150 minutes gives t = 2.5.
        var t = input.DurationMin > 0 ? input.DurationMin / 60.0 : 0.0;

        // The largest column sum, multiplied by time: that is the indicator score handed to the
        // value calculation, guidance page 13.
        var (A, B, C) = ColumnSums(input);
        // Because t ≥ 0, the largest weighted sum comes from the largest unweighted sum, the same
        // result as BpBreakdown.Score.
        double points = Math.Max(A * t, Math.Max(B * t, C * t));
        return new KimMethodResult(points, points, null, t);
    }
}
