namespace Soltelix.Core.Kim;

/// <summary>
/// The points tables on pages 15–18 of "Onui 2025". Types A (movement) and C (load centre and
/// trunk) rise with their score; types B (time factor) and D (organisation) fall.
/// </summary>
internal static class BmTables
{
    // Page 16 — one row per posture.
    internal static readonly double[][] MovementA =
    [
        [4, 6, 8, 10, 12, 14, 25, 35, 100],   // A — Stoop
        [8, 10, 12, 14, 16, 18, 30, 40, 100], // B — Squat
        [12, 14, 16, 18, 20, 22, 35, 50, 100],// C — Straddle
        [10, 12, 14, 16, 18, 20, 35, 50, 100],// D — One leg raised, far
        [12, 14, 16, 18, 20, 22, 35, 50, 100],// E — One leg raised, near
        [24, 26, 28, 30, 32, 34, 40, 50, 100],// F — One knee on ground, far
        [18, 20, 22, 24, 26, 50, 100, 100],   // G — One knee raised, far
        [24, 26, 28, 30, 50, 100, 100],       // H — One knee raised, near
        [30, 32, 34, 50, 100, 100],           // J — Kneel on one knee, far
        [24, 26, 50, 100, 100],               // K — One knee on ground, near
        [30, 32, 50, 100, 100],               // L — Kneel on one knee, near
        [24, 26, 50, 100, 100],               // M — Kneel on both knees, far
    ];

    // Page 16 — load handled nearby / occasionally lifted away.
    internal static readonly double[] LoadNear = [4, 8, 12];
    /// <summary>
    /// Each of these three-entry rows is indexed by the same score step as its partner row, so
    /// LoadNear and LoadAway must stay the same length.
    /// </summary>
    internal static readonly double[] LoadAway = [8, 12, 16];
    // Page 17 — trunk occasionally bent/twisted / frequently bent-twisted or prolonged bending.
    internal static readonly double[] TrunkOcc = [2, 4, 6];
    /// <summary>
    /// TrunkFreq lies two points above TrunkOcc at every step.
    /// </summary>
    internal static readonly double[] TrunkFreq = [4, 6, 8];

    // Page 17 — conditions (none / one or two / several unfavourable).
    internal static readonly double[] Spatial = [0, 3, 5, 15];
    /// <summary>
    /// Spatial has four steps but Weather only three, so the two cannot share one index range.
    /// </summary>
    internal static readonly double[] Weather = [0, 4, 8];

    // Page 18 — movements lifting the load; the larger column counts.
    internal static readonly double[][] MovementB =
    [
        [3, 6, 9],   // A — Walking in a stoop
        [6, 10, 14], // B — Kneeling, squatting, or a single step up
        [9, 15, 21], // C — Climbing
        [1.5, 3, 4.5],// D — Much of the time difficult to walk
        [3, 5, 7],   // E — The load moved with both hands twice or more
        [4.5, 7.5, 10.5],// F — Handling a person / difficult physical work
        [8, 12, 16], // G — Heavy pulling or pushing
        [4, 6, 8],   // H — Lifting with both hands in an unsurveyable area
    ];

    // Page 18 — column D.
    internal static readonly double[] Org = [0, 2, 4];
}
