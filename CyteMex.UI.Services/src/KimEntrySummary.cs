using System.Collections.Generic;
using System.Linq;
using Soltelix.Core.Kim;

namespace CyteMex.UI.Services;

/// <summary>
/// One group of a saved KIM sheet's read-only rendering: a heading and the lines under it.
/// One group of the questionnaire as entered.
/// </summary>
/// <param name="Title">The group's heading key.</param>
/// <param name="Lines">The rows under it; a group with none is dropped.</param>
public sealed record KimEntryGroup(string? Title, IReadOnlyList<KimEntryLine> Lines);

/// <summary>One entered row of a KIM group.</summary>
/// <param name="Label">The field's label, or the title of a grid.</param>
/// <param name="Values">What is filled in or ticked for it.</param>
public sealed record KimEntryLine(string Label, IReadOnlyList<KimEntryValue> Values);

/// <summary>One entered score cell. Which fields are set depends on the
/// column's score type.</summary>
/// <param name="Parts">What is ticked (a key, its units, a flag's name). One value may carry several.</param>
/// <param name="Number">The count or the minutes, for a line that carries one.</param>
/// <param name="Points">A grid cell's points.</param>
/// <param name="Image">A pictogram path, for a line that shows one.</param>
/// <param name="ToParts">The heading of the last column this box spans, when it runs past one.</param>
public sealed record KimEntryValue(
    IReadOnlyList<string> Parts,
    double? Number = null,
    double? Points = null,
    string? Image = null,
    string? ToParts = null);

/// <summary>
/// Turns a saved KIM sheet into printable groups of lines.
/// </summary>
public static class KimEntrySummary
{
    /// <param name="a">The saved sheet; everything not ticked or filled in is left out.</param>
    /// <param name="method">Which method's form to read it as.</param>
    /// <returns>One group per step that has anything filled in.</returns>
    public static IReadOnlyList<KimEntryGroup> For(KimAssessment a, KimMethod method) => (method switch
    {
        KimMethod.Lhc when a.Lhc is { } x => Lhc(x),
        KimMethod.Pp when a.Pp is { } x => Pp(x),
        KimMethod.Mho when a.Mho is { } x => Mho(x),
        KimMethod.Abp when a.Abp is { } x => Abp(x),
        KimMethod.Bp when a.Bp is { } x => Bp(x),
        KimMethod.Bm when a.Bm is { } x => Bm(x),
        _ => [],
    }).Where(g => g is not null).Select(g => g!).ToList();

    /// <summary>The column band the BP part grids share.</summary>
    private static readonly (string Key, int First, int Last, string? Units)[] Share =
        [("kim.bp.durationShare", 0, 3, null)];

    /// <summary>
    /// Two steps: the daily frequency, then the load and its conditions. A step whose lines are all
    /// empty is dropped by Group.
    /// </summary>
    private static KimEntryGroup?[] Lhc(KimLhc x) =>
    [
        Group("kim.lhc.step1",
            Number("kim.lhc.frequencyPerDay", x.FrequencyPerDay)),

        Group("kim.lhc.step2",
            Number("kim.lhc.loadMassKg", x.LoadMassKg),
            Choice("kim.lhc.loadHandlingConditions", x.LoadHandlingConditions),
            Picture("kim.lhc.posturePictogram", x.PosturePictogram, "lhc-posture"),
            Choice("kim.lhc.trunkTwist", x.TrunkTwist),
            Choice("kim.lhc.loadDistance", x.LoadDistance),
            Choice("kim.lhc.armsRaised", x.ArmsRaised),
            Choice("kim.lhc.handsAboveShoulders", x.HandsAboveShoulders),
            Choice("kim.lhc.jointLimitPosture", x.JointLimitPosture),
            Choice("kim.lhc.gripConditions", x.GripConditions),
            Choice("kim.lhc.adverseClimate", x.AdverseClimate),
            Choice("kim.lhc.spatialConditions", x.SpatialConditions),
            Choice("kim.lhc.clothing", x.Clothing),
            Choice("kim.lhc.holdCarryDifficulty", x.HoldCarryDifficulty),
            Choice("kim.lhc.workOrganisation", x.WorkOrganisation)),
    ];

    /// <summary>
    /// Step 1 always records the time mode, then only the one figure that mode uses: the distance,
    /// the fixed duration, or otherwise the table class.
    /// </summary>
    private static KimEntryGroup?[] Pp(KimPp x) =>
    [
        Group("kim.pp.step1",
            Choice("kim.pp.timeMode", (int)x.TimeMode),
            x.TimeMode switch
            {
                PpTimeMode.Distance => Number("kim.pp.distanceM", x.DistanceM),
                PpTimeMode.Duration => Number("kim.pp.durationMin", x.DurationMin),
                _ => Choice("kim.pp.tableClass", x.TableClass),
            }),

        Group("kim.pp.step2",
            Picture("kim.pp.device", x.Device, "pp-device"),
            Choice("kim.pp.massClass", x.MassClass),
            Choice("kim.pp.roadCondition", x.RoadCondition),
            Choice("kim.pp.incline", x.Incline),
            Flags("kim.pp.conditions", (int)x.Conditions, 6),
            Flags("kim.pp.flaws", (int)x.Flaws, 4),
            Choice("kim.pp.posture", x.Posture),
            Choice("kim.pp.workOrganisation", x.WorkOrganisation)),
    ];

    /// <summary>
    /// The grid is read in two layers, left and right hand, so each ticked box leads with its
    /// hand's key. Columns 0–2 fall in the holding band and 3–7 in the moving band.
    /// </summary>
    private static KimEntryGroup?[] Mho(KimMho x) =>
    [
        Group("kim.mho.step1",
            Number("kim.mho.durationMin", x.DurationMin)),

        Group("kim.mho.step2",
            Grid("kim.mho.grid.title", "kim.mho.grid", 6, 8,
                [("kim.mho.left", x.Left), ("kim.mho.right", x.Right)],
                KimMho.HasCell, MhoScoring.CellPoints,
                groups:
                [
                    ("kim.mho.grid.holding", 0, 2, "kim.mho.grid.holdingUnit"),
                    ("kim.mho.grid.moving", 3, 7, "kim.mho.grid.movingUnit"),
                ]),
            Choice("kim.mho.grip", x.Grip),
            Choice("kim.mho.handArmPosition", x.HandArmPosition),
            Choice("kim.mho.adverseConditions", x.AdverseConditions),
            Choice("kim.mho.posture", x.Posture),
            Choice("kim.mho.workOrganisation", x.WorkOrganisation)),
    ];

    /// <summary>
    /// There is a single force layer, so values carry no layer key. No hasCell is given, so every
    /// box of the 4×7 grid is drawn.
    /// </summary>
    private static KimEntryGroup?[] Abp(KimAbp x) =>
    [
        Group("kim.abp.step1",
            Number("kim.abp.durationMin", x.DurationMin)),

        Group("kim.abp.step2",
            Grid("kim.abp.force.title", "kim.abp.force", 4, 7,
                [("kim.abp.force", x.Force)],
                points: AbpScoring.CellPoints,
                groups:
                [
                    ("kim.abp.force.holding", 0, 2, "kim.abp.force.holdingUnit"),
                    ("kim.abp.force.moving", 3, 6, "kim.abp.force.movingUnit"),
                ]),
            Choice("kim.abp.symmetry", x.Symmetry),
            Choice("kim.abp.posture", x.Posture),
            Choice("kim.abp.armPosition", x.ArmPosition),
            Choice("kim.abp.grip", x.Grip),
            Choice("kim.abp.environment", x.Environment),
            Choice("kim.abp.spatial", x.Spatial),
            Choice("kim.abp.clothing", x.Clothing),
            Choice("kim.abp.workOrganisation", x.WorkOrganisation)),
    ];

    /// <summary>
    /// Back, shoulders and legs share one four-column band, so their boxes read with the
    /// duration-share heading. The extra and environment grids have no band.
    /// </summary>
    private static KimEntryGroup?[] Bp(KimBp x) =>
    [
        Group("kim.bp.step1",
            Number("kim.bp.durationMin", x.DurationMin)),

        Group("kim.bp.step2",
            Grid("kim.bp.back", "kim.bp.back", 6, 4,
                [("kim.bp.back", x.Back)],
                points: (r, c) => BpScoring.CellPoints(KimBpPart.Back, r, c), groups: Share),
            Grid("kim.bp.shoulders", "kim.bp.shoulders", 3, 4,
                [("kim.bp.shoulders", x.Shoulders)],
                points: (r, c) => BpScoring.CellPoints(KimBpPart.Shoulders, r, c), groups: Share),
            Grid("kim.bp.legs", "kim.bp.legs", 2, 4,
                [("kim.bp.legs", x.Legs)],
                points: (r, c) => BpScoring.CellPoints(KimBpPart.Legs, r, c), groups: Share),
            Grid("kim.bp.extra", "kim.bp.extra", 5, 3,
                [("kim.bp.extra", x.Extra)], points: (r, c) => BpScoring.CellPoints(KimBpPart.Extra, r, c)),
            Grid("kim.bp.environment", "kim.bp.environment", 4, 3,
                [("kim.bp.environment", x.Environment)], points: (r, c) => BpScoring.CellPoints(KimBpPart.Environment, r, c))),
    ];

    /// <summary>
    /// A null array, a negative index or one past the end counts as unticked, so a stored table
    /// shorter than its grid shows nothing for the missing boxes.
    /// </summary>
    private static bool At(bool[]? cells, int i) => cells is not null && i >= 0 && i < cells.Length && cells[i];

    /// <summary>
    /// The load-centre and trunk tables are rebuilt from separate fields into one row-major array
    /// of three per row. The two false entries after NoLoad pad row 0 so the near and away rows
    /// land at indices 3–8. The driveway grid reads movement B's table from row 6, that is indices
    /// 18–23.
    /// </summary>
    private static KimEntryGroup?[] Bm(KimBm x) =>
    [
        Group("kim.bm.step1",
            Number("kim.bm.durationMin", x.DurationMin)),

        Group("kim.bm.step2",
            Grid("kim.bm.movementA", "kim.bm.movementA", 12, 9,
                [("kim.bm.movementA", x.MovementA)],
                hasCell: KimBm.HasMovementACell, points: BmScoring.MovementAPoints,
                span: KimBm.MovementASpan,
                groups: [("kim.bm.movementA.load", 0, 8, null)]),

            // The no-load row carries one box spanning the three columns; the near and away rows
            // carry three boxes each.
            Grid("kim.bm.loadCentre", "kim.bm.loadCentre", 3, 3,
                [("kim.bm.loadCentre", [
                    x.NoLoad, false, false,
                    At(x.LoadNearBody, 0), At(x.LoadNearBody, 1), At(x.LoadNearBody, 2),
                    At(x.LoadAwayFromBody, 0), At(x.LoadAwayFromBody, 1), At(x.LoadAwayFromBody, 2)])],
                hasCell: (r, c) => r > 0 || c == 0, points: (r, c) => r switch
                {
                    1 => BmScoring.LoadNearPoints(c),
                    0 => 0d,
                    _ => BmScoring.LoadAwayPoints(c),
                },
                rowKeys: LoadRows,
                span: (r, _) => r == 0 ? 3 : 1,
                groups: [("kim.bm.loadCentre.load", 0, 2, null)]),

            // One row for occasional trunk bending and one for frequent bending, three boxes each.
            Grid("kim.bm.trunk.heading", "kim.bm.trunk", 2, 3,
                [("kim.bm.trunk", [
                    At(x.TrunkBentOccasional, 0), At(x.TrunkBentOccasional, 1), At(x.TrunkBentOccasional, 2),
                    At(x.TrunkBentFrequent, 0), At(x.TrunkBentFrequent, 1), At(x.TrunkBentFrequent, 2)])],
                points: (r, c) => r == 0 ? BmScoring.TrunkOccasionalPoints(c) : BmScoring.TrunkFrequentPoints(c),
                rowKeys: TrunkRows,
                groups: [("kim.bm.trunk.load", 0, 2, null)],
                cornerKey: "kim.bm.trunk"),

            Choice("kim.bm.spatial", x.Spatial),
            Choice("kim.bm.weatherA", x.WeatherA),

            Grid("kim.bm.movementB", "kim.bm.movementB", 6, 3,
                [("kim.bm.movementB", x.MovementB)],
                points: BmScoring.MovementBPoints,
                groups: [("kim.bm.movementB.load", 0, 2, null)]),
            // The driveway rows follow movement B's first six rows in the same stored table.
            Grid("kim.bm.movementB.driveway", "kim.bm.movementB", 2, 3,
                [("kim.bm.movementB", x.MovementB)],
                points: BmScoring.MovementBPoints, firstRow: 6,
                groups: [("kim.bm.movementB.drivewayLoad", 0, 2, null)]),
            Choice("kim.bm.weatherB", x.WeatherB),
            Choice("kim.bm.workOrganisation", x.WorkOrganisation)),
    ];

    /// <summary>The load-centre grid's row labels, top to bottom.</summary>
    private static readonly string[] LoadRows =
        ["kim.bm.noLoad", "kim.bm.loadNearBody", "kim.bm.loadAwayFromBody"];

    /// <summary>The trunk grid's row labels, top to bottom.</summary>
    private static readonly string[] TrunkRows =
        ["kim.bm.trunkBentOccasional", "kim.bm.trunkBentFrequent"];

    /// <summary>One table of ticked cells, each read as its row, band and column headings.</summary>
    /// <param name="titleKey">The line's label.</param>
    /// <param name="keyPrefix">Prefix of the row and column heading keys.</param>
    /// <param name="layers">Each table's ticks, flattened row-major; with more than one, each value names its table.</param>
    /// <param name="hasCell">Which boxes the sheet draws, by row and column; all of them when null.</param>
    /// <param name="points">The box's points, by row and column; left out when not finite.</param>
    /// <param name="rowKeys">Labels for the rows, in place of numbered row keys.</param>
    /// <param name="firstRow">The row the table's first row is read as.</param>
    /// <param name="span">How many columns a box runs; defaults to one.</param>
    /// <param name="groups">
    /// Bands of columns with a heading (and units) of their own; the band is found by the column the box starts from.
    /// </param>
    /// <param name="cornerKey">Leads every value's parts when set.</param>
    private static KimEntryLine? Grid(string titleKey, string keyPrefix, int rows, int cols,
        (string Key, bool[] Cells)[] layers, System.Func<int, int, bool>? hasCell = null,
        System.Func<int, int, double>? points = null, string?[]? rowKeys = null, int firstRow = 0,
        System.Func<int, int, int>? span = null,
        (string Key, int First, int Last, string? Units)[]? groups = null, string? cornerKey = null)
    {
        // With no hasCell, every box of the rows × cols table is drawn.
        bool Exists(int row, int col) => hasCell is null || hasCell(row, col);
        // A span below one, or no span function, counts as one column.
        int SpanOf(int row, int col) => System.Math.Max(1, span?.Invoke(row, col) ?? 1);

        List<KimEntryValue> values = [];
        foreach (var (key, cells) in layers)
            for (int r = 0; r < rows; r++)
            {
                // The table row indexes hasCell, points, the stored cells and the numbered row
                // keys, while r only picks from rowKeys.
                int row = firstRow + r;

                // The columns the drawn boxes take up; what is left over may be held by blank boxes.
                int shown = 0;
                // This stops once the drawn boxes fill the row, and a span running past the edge
                // counts only up to the last column.
                for (int p = 0; p < cols && shown < cols; p++)
                    if (Exists(row, p))
                        shown += System.Math.Min(SpanOf(row, p), cols - shown);
                int slack = cols - shown;

                // The heading is the column the next box reads its heading from, and it can lag
                // the stored column c. Example with four columns: a two-wide box at c 0, none at c
                // 1, and boxes at c 2 and 3 give slack 0, so c 1 takes no column and c 2 and 3
                // read as headings 2 and 3.
                int heading = 0;
                for (int c = 0; c < cols; c++)
                {
                    if (!Exists(row, c))
                    {
                        // A blank box still holds a column in the row while there is slack left.
                        if (slack > 0) { heading++; slack--; }
                        continue;
                    }
                    // No heading column is left, so any later box in this row is not reported.
                    if (heading >= cols) break;

                    int from = heading;
                    int width = SpanOf(row, c);
                    // The heading advances before the tick is checked, so unticked boxes still
                    // take their columns.
                    heading += System.Math.Min(width, cols - heading);
                    // The index uses the table row, so a three-column table read from firstRow 6
                    // starts at index 18.
                    int index = row * cols + c;
                    if (!At(cells, index)) continue;

                    List<string> parts = [];
                    // A value names its table only when there are several layers.
                    if (layers.Length > 1) parts.Add(key);
                    if (cornerKey is not null) parts.Add(cornerKey);
                    // The end is the last heading column the box covers, cut at the right edge.
                    int end = System.Math.Min(from + width - 1, cols - 1);
                    parts.Add(rowKeys is not null && r < rowKeys.Length ? rowKeys[r] : $"{keyPrefix}.row.{row}");
                    // A box across every column, like the no-load box (from 0, width 3, end 2),
                    // reads by its row label alone, with no band or column heading.
                    bool widensCorner = cols > 1 && from == 0 && end == cols - 1;
                    if (!widensCorner)
                    {
                        // The band is picked by the starting column. With no match, FirstOrDefault
                        // yields a default tuple whose Key is null, so no band heading is added.
                        var band = groups?.FirstOrDefault(g => from >= g.First && from <= g.Last);
                        if (band?.Key is not null)
                        {
                            parts.Add(band.Value.Key);
                            if (band.Value.Units is not null) parts.Add(band.Value.Units);
                        }
                        parts.Add($"{keyPrefix}.col.{from}");
                    }
                    // Points are looked up by the stored column c, not the heading column. NaN or
                    // infinity leaves them out.
                    double? value = points is not null && double.IsFinite(points(row, c)) ? points(row, c) : null;
                    // A wider box also names its last column, so a two-wide box from column 3 runs
                    // to col.4.
                    string? toHeading = !widensCorner && end > from ? $"{keyPrefix}.col.{end}" : null;
                    values.Add(new KimEntryValue(parts, null, value, null, toHeading));
                }
            }

        // A table with no ticked box yields no line, so Group drops it.
        return values.Count is 0 ? null : new KimEntryLine(titleKey, values);
    }

    /// <summary>
    /// Zero reads as not filled in, so a real zero is left out as well.
    /// </summary>
    private static KimEntryLine? Number(string key, double value) =>
        value is 0 ? null : new KimEntryLine(key, [new KimEntryValue([], value)]);

    /// <summary>
    /// A negative index means no choice. The key is the field key plus the index, such as
    /// kim.pp.incline.2.
    /// </summary>
    private static KimEntryLine? Choice(string key, int index) =>
        index < 0 ? null : new KimEntryLine(key, [new KimEntryValue([$"{key}.{index}"])]);

    /// <summary>
    /// A pictogram choice (LHC posture, PP device), shown as its image.
    /// </summary>
    private static KimEntryLine? Picture(string key, int index, string filePrefix) =>
        index < 0 ? null : new KimEntryLine(key, [new KimEntryValue([], Image: $"kim/{filePrefix}-{index}.png")]);

    /// <summary>
    /// Only the lowest count bits are read and higher bits are ignored. Mask 5 with count 4 gives
    /// the .0 and .2 keys.
    /// </summary>
    private static KimEntryLine? Flags(string key, int mask, int count)
    {
        var bits = Enumerable.Range(0, count).Where(bit => (mask & (1 << bit)) != 0);
        var value = bits.Select(bit => new KimEntryValue([$"{key}.{bit}"])).ToList();
        return value.Count is 0 ? null : new KimEntryLine(key, value);
    }

    /// <summary>One form group, skipping the lines left empty.</summary>
    private static KimEntryGroup? Group(string? headingKey, params KimEntryLine?[] lines)
    {
        // A step with no lines becomes null, and For then removes the null groups.
        var kept = lines.Where(l => l is not null).Select(l => l!).ToList();
        return kept.Count is 0 ? null : new KimEntryGroup(headingKey, kept);
    }
}
