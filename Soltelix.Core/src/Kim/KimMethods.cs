namespace Soltelix.Core.Kim;

/// <summary>
/// LHC input (lifting, holding, carrying). Choice fields hold the option index, -1 = unanswered.
/// </summary>
public sealed class KimLhc
{
    public int FrequencyPerDay { get; set; }
    public double LoadMassKg { get; set; }
    public int LoadHandlingConditions { get; set; } = -1;
    public int PosturePictogram { get; set; } = -1;
    public int TrunkTwist { get; set; } = -1;
    public int LoadDistance { get; set; } = -1;
    public int ArmsRaised { get; set; } = -1;
    public int HandsAboveShoulders { get; set; } = -1;
    public int JointLimitPosture { get; set; } = -1;
    public int GripConditions { get; set; } = -1;
    public int AdverseClimate { get; set; } = -1;
    public int SpatialConditions { get; set; } = -1;
    public int Clothing { get; set; } = -1;
    public int HoldCarryDifficulty { get; set; } = -1;
    public int WorkOrganisation { get; set; } = -1;
}

/// <summary>PP input (pushing and pulling); the time factor comes from the field of <see cref="TimeMode"/>.</summary>
public sealed class KimPp
{
    public PpTimeMode TimeMode { get; set; }
    public int DistanceM { get; set; }
    public int DurationMin { get; set; }
    public int TableClass { get; set; } = -1;
    public int Device { get; set; } = -1;
    public int MassClass { get; set; } = -1;
    public int RoadCondition { get; set; } = -1;
    public int Incline { get; set; } = -1;
    public PpConditions Conditions { get; set; }
    public PpDeviceFlaws Flaws { get; set; }
    public int Posture { get; set; } = -1;
    public int WorkOrganisation { get; set; } = -1;
}

/// <summary>MHO input (manual handling operations); one 6×8 grid per hand, row-major.</summary>
public sealed class KimMho
{
    public int DurationMin { get; set; }
    public bool[] Left { get; set; } = new bool[48];
    public bool[] Right { get; set; } = new bool[48];
    public int Grip { get; set; } = -1;
    public int HandArmPosition { get; set; } = -1;
    public int AdverseConditions { get; set; } = -1;
    public int Posture { get; set; } = -1;
    public int WorkOrganisation { get; set; } = -1;

    /// <summary>Whether the grid has a cell at (row, col): the last row has none in its first three columns.</summary>
    public static bool HasCell(int row, int col) =>
        row is >= 0 and < 6 && col is >= 0 and < 8 && !(row == 5 && col < 3);
}

/// <summary>ABP input (awkward body postures); the force grid is 4×7, row-major.</summary>
public sealed class KimAbp
{
    public int DurationMin { get; set; }
    public bool[] Force { get; set; } = new bool[28];
    public int Symmetry { get; set; } = -1;
    public int Posture { get; set; } = -1;
    public int ArmPosition { get; set; } = -1;
    public int Grip { get; set; } = -1;
    public int Environment { get; set; } = -1;
    public int Spatial { get; set; } = -1;
    public int Clothing { get; set; } = -1;
    public int WorkOrganisation { get; set; } = -1;
}

/// <summary>BP input (body postures); grids of 6×4, 3×4, 2×4, 5×3 and 4×3 cells, row-major.</summary>
public sealed class KimBp
{
    public int DurationMin { get; set; }
    public bool[] Back { get; set; } = new bool[24];
    public bool[] Shoulders { get; set; } = new bool[12];
    public bool[] Legs { get; set; } = new bool[8];
    public bool[] Extra { get; set; } = new bool[15];
    public bool[] Environment { get; set; } = new bool[12];
}

/// <summary>BM input (body movement); movement A is 12 rows with a stride of 9, movement B 8×3.</summary>
public sealed class KimBm
{
    public int DurationMin { get; set; }
    public bool[] MovementA { get; set; } = new bool[108];
    public bool NoLoad { get; set; }
    public bool[] LoadNearBody { get; set; } = new bool[3];
    public bool[] LoadAwayFromBody { get; set; } = new bool[3];
    public bool[] TrunkBentOccasional { get; set; } = new bool[3];
    public bool[] TrunkBentFrequent { get; set; } = new bool[3];
    public int Spatial { get; set; } = -1;
    public int WeatherA { get; set; } = -1;
    public bool[] MovementB { get; set; } = new bool[24];
    public int WeatherB { get; set; } = -1;
    public int WorkOrganisation { get; set; } = -1;

    /// <summary>Whether movement A has a cell at (row, col); the lower rows are shorter.</summary>
    public static bool HasMovementACell(int row, int col) =>
        row is >= 0 and < 12 && col >= 0 && col < BmTables.MovementA[row].Length;

    /// <summary>Columns a movement A cell covers: the last cell of a short row fills the rest of the 9 columns.</summary>
    public static int MovementASpan(int row, int col) =>
        HasMovementACell(row, col) && col == BmTables.MovementA[row].Length - 1 ? 9 - col : 1;
}

/// <summary>One load of a composite LHC load (<see cref="KimLoadComposition"/>).</summary>
public sealed class KimLoadRow
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public double MassKg { get; set; }
    public int Frequency { get; set; }
    public bool Include { get; set; } = true;
}

/// <summary>One measure of the assessment: what, by when, and who is responsible.</summary>
public sealed class KimMeasure
{
    public Guid Id { get; set; }
    public string Text { get; set; } = "";
    public DateTime? Date { get; set; }
    public string ResponsiblePerson { get; set; } = "";
}
