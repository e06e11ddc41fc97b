/*
 * Renders the whole-body manual handling entry form as a Blazor component built directly with
 * RenderTreeBuilder. It reads every shown value from the Value parameter and never writes to it.
 * Each input's change handler wraps a small mutation of KimBm and hands it to Set, which passes
 * that Action to the parent through OnEdit for the parent to apply. The movement A and movement B
 * grids bind straight to the model's arrays. The load-centre and trunk grids get flattened arrays
 * rebuilt from separate row arrays on each render, and their toggles are mapped back to those rows
 * by index. Of the Missing names, only DurationMin and MovementA are looked up.
 */
using CyteMex.UI.Services;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Soltelix.Core.Kim;


namespace CyteMex.UI.Components.Kim
{
    /// <summary>Entry form for the whole-body manual handling method: duration, movement A with its
    /// load centre and trunk posture, space and weather, then movement B, the driveway rows, weather
    /// and work organisation. Every change is handed to the parent through <see cref="OnEdit"/>.</summary>
    public class KimBmForm : ComponentBase
    {
        private static readonly KimGridGroup[] LoadA = [new("kim.bm.movementA.load", 0, 8, null)];

        private static readonly KimGridGroup[] LoadCentreGroup = [new("kim.bm.loadCentre.load", 0, 2, null)];

        private static readonly KimGridGroup[] TrunkGroup = [new("kim.bm.trunk.load", 0, 2, null)];

        private static readonly KimGridGroup[] LoadB = [new("kim.bm.movementB.load", 0, 2, null)];

        private static readonly KimGridGroup[] LoadDriveway = [new("kim.bm.movementB.drivewayLoad", 0, 2, null)];

        private static readonly string[] OneNote = ["note"];

        // First row of each movement A type; the type's index picks its picture.
        private static readonly int[] TypeStartA = [0, 3, 6, 9, 10, 11];

        /// <summary>
        /// Resolves localisation keys for the headings and notes rendered here; the child
        /// components receive key prefixes instead of resolved text.
        /// </summary>
        [Inject] private LocService Loc { get; set; } = default!;

#pragma warning disable BL0007
        /// <summary>
        /// Only read while rendering; every edit leaves through OnEdit as a mutation rather than
        /// being written here.
        /// </summary>
        [Parameter, EditorRequired] public KimBm Value { get; set; } = default!;
#pragma warning restore BL0007
        /// <summary>
        /// Field names the parent flags as incomplete; an empty list flags nothing.
        /// </summary>
        [Parameter] public IReadOnlyList<string> Missing { get; set; } = [];
        /// <summary>
        /// Receives a mutation to apply to the model rather than a new value.
        /// </summary>
        [Parameter] public EventCallback<Action<KimBm>> OnEdit { get; set; }

        /// <summary>
        /// Row keys in the order of rows 0, 1 and 2 of the load-centre grid, matching the layout of
        /// LoadCentre and LoadPoints.
        /// </summary>
        private static readonly string[] LoadRows = ["kim.bm.noLoad", "kim.bm.loadNearBody", "kim.bm.loadAwayFromBody"];
        /// <summary>
        /// Row 0 is the occasional row and row 1 the frequent row, matching Trunk and TrunkPoints.
        /// </summary>
        private static readonly string[] TrunkRows = ["kim.bm.trunkBentOccasional", "kim.bm.trunkBentFrequent"];

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Sequence numbers are fixed literals that rise through the method, so the diff can
            // match each frame with the same frame on the next render.
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "kim-method-entry");
            builder.AddAttribute(2, "data-form", "Bm");

            builder.OpenElement(3, "h3");
            builder.AddAttribute(4, "class", "kim-step");
            builder.AddContent(5, Loc["kim.bm.step1"]);
            builder.CloseElement();

            builder.OpenComponent<KimNumber>(6);
            builder.AddComponentParameter(7, "KeyPrefix", "kim.bm.durationMin");
            // KimNumber works in double, so the integer duration is widened here; 0 to 720 and
            // Integer are only passed on as parameters.
            builder.AddComponentParameter(8, "Value", (double)Value.DurationMin);
            builder.AddComponentParameter(9, "Min", 0d);
            builder.AddComponentParameter(10, "Max", 720d);
            builder.AddComponentParameter(11, "Integer", true);
            builder.AddComponentParameter(12, "Missing", Missing.Contains("DurationMin"));
            // The int cast truncates toward zero, so an incoming 90.9 is stored as 90.
            builder.AddComponentParameter(13, "ValueChanged",
                EventCallback.Factory.Create<double>(this, v => Set(x => x.DurationMin = (int)v)));
            builder.CloseComponent();

            builder.OpenElement(14, "h3");
            builder.AddAttribute(15, "class", "kim-step");
            builder.AddContent(16, Loc["kim.bm.step2"]);
            builder.CloseElement();

            builder.OpenElement(17, "p");
            builder.AddAttribute(18, "class", "kim-note kim-rule");
            builder.AddContent(19, Loc["kim.bm.noteCountA"]);
            builder.CloseElement();

            builder.OpenComponent<KimGrid>(20);
            builder.AddComponentParameter(21, "Field", "movementA");
            builder.AddComponentParameter(22, "KeyPrefix", "kim.bm.movementA");
            builder.AddComponentParameter(23, "TitleKey", "kim.bm.movementA");
            builder.AddComponentParameter(24, "CornerKey", "kim.bm.movementA.description");
            builder.AddComponentParameter(25, "Rows", 12);
            builder.AddComponentParameter(26, "Cols", 9);
            // A single layer that wraps the model's own array reference, so the grid reads the
            // live MovementA cells.
            builder.AddComponentParameter(27, "Layers", (IReadOnlyList<bool[]>)new bool[][] { Value.MovementA });
            builder.AddComponentParameter(28, "HasCell", (Func<int, int, bool>)KimBm.HasMovementACell);
            builder.AddComponentParameter(29, "Span", (Func<int, int, int>)KimBm.MovementASpan);
            // Scores come from the same BmScoring function that MarkA uses, so marked cells always
            // agree with the shown points.
            builder.AddComponentParameter(30, "Points", (Func<int, int, double>)BmScoring.MovementAPoints);
            builder.AddComponentParameter(31, "Groups", (IReadOnlyList<KimGridGroup>)LoadA);
            builder.AddComponentParameter(32, "Notes", (IReadOnlyList<string>)OneNote);
            builder.AddComponentParameter(33, "RowImage", (Func<int, string?>)PictureA);
            builder.AddComponentParameter(34, "Mark", (Func<int, int, string?>)MarkA);
            builder.AddComponentParameter(35, "Missing", MovementMissing);
            // With only one layer, Layer is ignored and Index goes straight into MovementA; an
            // out-of-range Index is dropped by Assign.
            builder.AddComponentParameter(36, "OnToggle",
                EventCallback.Factory.Create<(int Layer, int Index, bool On)>(this, t => Set(x => Assign(x.MovementA, t.Index, t.On))));
            builder.CloseComponent();

            builder.OpenComponent<KimGrid>(37);
            builder.AddComponentParameter(38, "Field", "loadCentre");
            builder.AddComponentParameter(39, "KeyPrefix", "kim.bm.loadCentre");
            builder.AddComponentParameter(40, "TitleKey", "kim.bm.loadCentre");
            builder.AddComponentParameter(41, "RowKeys", (IReadOnlyList<string>)LoadRows);
            builder.AddComponentParameter(42, "Rows", 3);
            builder.AddComponentParameter(43, "Cols", 3);
            // LoadCentre builds a new array on each render, so writing into it would not reach the
            // model; toggles go through ToggleLoadCentre instead.
            builder.AddComponentParameter(44, "Layers", (IReadOnlyList<bool[]>)new bool[][] { LoadCentre });
            // Row 0 keeps only column 0, while rows 1 and 2 keep all three columns, so positions 1
            // and 2 are never offered.
            builder.AddComponentParameter(45, "HasCell", new Func<int, int, bool>((r, c) => r > 0 || c == 0));
            // The single no-load cell spans all three columns of row 0.
            builder.AddComponentParameter(46, "Span", new Func<int, int, int>((r, c) => r == 0 ? 3 : 1));
            builder.AddComponentParameter(47, "Points", (Func<int, int, double>)LoadPoints);
            builder.AddComponentParameter(48, "Groups", (IReadOnlyList<KimGridGroup>)LoadCentreGroup);
            builder.AddComponentParameter(49, "Notes", (IReadOnlyList<string>)OneNote);
            builder.AddComponentParameter(50, "OnToggle",
                EventCallback.Factory.Create<(int Layer, int Index, bool On)>(this, ToggleLoadCentre));
            builder.CloseComponent();

            builder.OpenComponent<KimGrid>(51);
            builder.AddComponentParameter(52, "Field", "trunk");
            builder.AddComponentParameter(53, "KeyPrefix", "kim.bm.trunk");
            builder.AddComponentParameter(54, "TitleKey", "kim.bm.trunk.heading");
            builder.AddComponentParameter(55, "CornerKey", "kim.bm.trunk");
            builder.AddComponentParameter(56, "RowKeys", (IReadOnlyList<string>)TrunkRows);
            builder.AddComponentParameter(57, "Rows", 2);
            builder.AddComponentParameter(58, "Cols", 3);
            // Trunk is rebuilt from the two row arrays on each render, so toggles are mapped back
            // through ToggleTrunk.
            builder.AddComponentParameter(59, "Layers", (IReadOnlyList<bool[]>)new bool[][] { Trunk });
            builder.AddComponentParameter(60, "Points", (Func<int, int, double>)TrunkPoints);
            builder.AddComponentParameter(61, "Groups", (IReadOnlyList<KimGridGroup>)TrunkGroup);
            builder.AddComponentParameter(62, "Notes", (IReadOnlyList<string>)OneNote);
            builder.AddComponentParameter(63, "OnToggle",
                EventCallback.Factory.Create<(int Layer, int Index, bool On)>(this, ToggleTrunk));
            builder.CloseComponent();

            builder.OpenComponent<KimChoice>(64);
            builder.AddComponentParameter(65, "KeyPrefix", "kim.bm.spatial");
            builder.AddComponentParameter(66, "Count", 4);
            builder.AddComponentParameter(67, "Value", Value.Spatial);
            builder.AddComponentParameter(68, "ValueChanged",
                EventCallback.Factory.Create<int>(this, v => Set(x => x.Spatial = v)));
            builder.CloseComponent();

            builder.OpenComponent<KimChoice>(69);
            builder.AddComponentParameter(70, "KeyPrefix", "kim.bm.weatherA");
            builder.AddComponentParameter(71, "Count", 3);
            builder.AddComponentParameter(72, "Value", Value.WeatherA);
            builder.AddComponentParameter(73, "ValueChanged",
                EventCallback.Factory.Create<int>(this, v => Set(x => x.WeatherA = v)));
            builder.CloseComponent();

            builder.OpenElement(74, "p");
            builder.AddAttribute(75, "class", "kim-note kim-rule");
            builder.AddContent(76, Loc["kim.bm.noteCountB"]);
            builder.CloseElement();

            builder.OpenComponent<KimGrid>(77);
            builder.AddComponentParameter(78, "Field", "movementB");
            builder.AddComponentParameter(79, "KeyPrefix", "kim.bm.movementB");
            builder.AddComponentParameter(80, "TitleKey", "kim.bm.movementB");
            builder.AddComponentParameter(81, "CornerKey", "kim.bm.movementB.description");
            builder.AddComponentParameter(82, "Rows", 6);
            builder.AddComponentParameter(83, "Cols", 3);
            // This grid shows rows 0 to 5 of MovementB.
            builder.AddComponentParameter(84, "Layers", (IReadOnlyList<bool[]>)new bool[][] { Value.MovementB });
            builder.AddComponentParameter(85, "Points", (Func<int, int, double>)BmScoring.MovementBPoints);
            builder.AddComponentParameter(86, "Groups", (IReadOnlyList<KimGridGroup>)LoadB);
            // Only row 0 gets a picture.
            builder.AddComponentParameter(87, "RowImage",
                new Func<int, string?>(r => r == 0 ? "_content/CyteMex.UI/kim/bm-b-0.png" : null));
            // Uses the same MovementA flag as the movement A grid, so both grids are marked
            // together.
            builder.AddComponentParameter(88, "Missing", MovementMissing);
            builder.AddComponentParameter(89, "OnToggle",
                EventCallback.Factory.Create<(int Layer, int Index, bool On)>(this, t => Set(x => Assign(x.MovementB, t.Index, t.On))));
            builder.CloseComponent();

            builder.OpenComponent<KimGrid>(90);
            builder.AddComponentParameter(91, "Field", "driveway");
            builder.AddComponentParameter(92, "KeyPrefix", "kim.bm.movementB");
            builder.AddComponentParameter(93, "TitleKey", "kim.bm.movementB.driveway");
            // Starts at row 6 of the same MovementB layer, so the driveway rows continue after the
            // six rows shown above.
            builder.AddComponentParameter(94, "FirstRow", 6);
            builder.AddComponentParameter(95, "Rows", 2);
            builder.AddComponentParameter(96, "Cols", 3);
            builder.AddComponentParameter(97, "Layers", (IReadOnlyList<bool[]>)new bool[][] { Value.MovementB });
            builder.AddComponentParameter(98, "Points", (Func<int, int, double>)BmScoring.MovementBPoints);
            builder.AddComponentParameter(99, "Groups", (IReadOnlyList<KimGridGroup>)LoadDriveway);
            // Writes through the same Assign into MovementB as the grid above, since both grids
            // share one array.
            builder.AddComponentParameter(100, "OnToggle",
                EventCallback.Factory.Create<(int Layer, int Index, bool On)>(this, t => Set(x => Assign(x.MovementB, t.Index, t.On))));
            builder.CloseComponent();

            builder.OpenComponent<KimChoice>(101);
            builder.AddComponentParameter(102, "KeyPrefix", "kim.bm.weatherB");
            builder.AddComponentParameter(103, "Count", 3);
            builder.AddComponentParameter(104, "Value", Value.WeatherB);
            builder.AddComponentParameter(105, "ValueChanged",
                EventCallback.Factory.Create<int>(this, v => Set(x => x.WeatherB = v)));
            builder.CloseComponent();

            builder.OpenComponent<KimChoice>(106);
            builder.AddComponentParameter(107, "KeyPrefix", "kim.bm.workOrganisation");
            builder.AddComponentParameter(108, "Count", 3);
            builder.AddComponentParameter(109, "Value", Value.WorkOrganisation);
            builder.AddComponentParameter(110, "ValueChanged",
                EventCallback.Factory.Create<int>(this, v => Set(x => x.WorkOrganisation = v)));
            builder.CloseComponent();

            builder.CloseElement();
        }

        /// <summary>
        /// Only the first row of each type gets a picture, for example row 3 gives index 1 and
        /// bm-a-1.png, while row 4 is not in TypeStartA and gets null.
        /// </summary>
        private static string? PictureA(int row) { var t = Array.IndexOf(TypeStartA, row); return t < 0 ? null : $"_content/CyteMex.UI/kim/bm-a-{t}.png"; }
        /// <summary>
        /// Any cell scoring exactly 100 is labelled "1)", and every other cell gets no label.
        /// </summary>
        private static string? MarkA(int row, int col) => BmScoring.MovementAPoints(row, col) == 100 ? "1)" : null;
        /// <summary>
        /// Shared by the movement A and movement B grids.
        /// </summary>
        private bool MovementMissing => Missing.Contains("MovementA");

        // Row 0 is the no-load row: only its first cell exists and it scores 0.
        private bool[] LoadCentre => [Value.NoLoad, false, false, At(Value.LoadNearBody, 0), At(Value.LoadNearBody, 1), At(Value.LoadNearBody, 2),
            At(Value.LoadAwayFromBody, 0), At(Value.LoadAwayFromBody, 1), At(Value.LoadAwayFromBody, 2)];
        /// <summary>
        /// Flattened 2×3 layer, row × 3 + column; At yields false past the end of a shorter row
        /// array.
        /// </summary>
        private bool[] Trunk => [At(Value.TrunkBentOccasional, 0), At(Value.TrunkBentOccasional, 1), At(Value.TrunkBentOccasional, 2),
            At(Value.TrunkBentFrequent, 0), At(Value.TrunkBentFrequent, 1), At(Value.TrunkBentFrequent, 2)];

        /// <summary>
        /// Any row above 1 falls to the away-from-body score, so row 2 and any larger row score
        /// alike.
        /// </summary>
        private static double LoadPoints(int row, int col) => row switch
        {
            0 => 0,
            1 => BmScoring.LoadNearPoints(col),
            _ => BmScoring.LoadAwayPoints(col),
        };

        /// <summary>
        /// Row 0 scores as occasional; any other row scores as frequent.
        /// </summary>
        private static double TrunkPoints(int row, int col) =>
            row == 0 ? BmScoring.TrunkOccasionalPoints(col) : BmScoring.TrunkFrequentPoints(col);

        /// <summary>
        /// The component itself never changes the model, and the shown values only change once a
        /// new Value arrives.
        /// </summary>
        private Task Set(Action<KimBm> change) => OnEdit.InvokeAsync(change);

        /// <summary>Cell 0 is the no-load checkbox; cells 3-5 are the near-body row and cells 6-8
        /// the away-from-body row.</summary>
        private Task ToggleLoadCentre((int Layer, int Index, bool On) t) => Set(x =>
        {
            // Index is the position in the flattened 3x3 layer, row × 3 + column. Positions
            // 1 and 2 have no cell because HasCell rejects them, so no branch handles them.
            if (t.Index == 0) { x.NoLoad = t.On; return; }
            // For example, Index 4 becomes LoadNearBody[1] and Index 8 becomes
            // LoadAwayFromBody[2]; any other index changes nothing.
            if (t.Index is >= 3 and <= 5) Assign(x.LoadNearBody, t.Index - 3, t.On);
            else if (t.Index is >= 6 and <= 8) Assign(x.LoadAwayFromBody, t.Index - 6, t.On);
        });

        // Cells 0-2 are the occasional row, cells 3-5 the frequent row.
        private Task ToggleTrunk((int Layer, int Index, bool On) t) => Set(x =>
        {
            // For example, Index 2 sets TrunkBentOccasional[2] and Index 5 sets
            // TrunkBentFrequent[2]; indexes outside 0 to 5 change nothing.
            if (t.Index is >= 0 and <= 2) Assign(x.TrunkBentOccasional, t.Index, t.On);
            else if (t.Index is >= 3 and <= 5) Assign(x.TrunkBentFrequent, t.Index - 3, t.On);
        });

        /// <summary>
        /// An index past the end reads as false, so a row array shorter than three renders its
        /// missing cells unchecked instead of throwing.
        /// </summary>
        private static bool At(bool[] cells, int i) => i < cells.Length && cells[i];
        /// <summary>
        /// An index outside the array is ignored, so a toggle past the end of a short array is
        /// silently dropped.
        /// </summary>
        private static void Assign(bool[] cells, int i, bool on) { if (i >= 0 && i < cells.Length) cells[i] = on; }
    }
}
