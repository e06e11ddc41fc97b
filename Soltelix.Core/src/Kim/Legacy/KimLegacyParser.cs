/*
 * Turns pipe-delimited number strings from an older storage format into KIM model objects. Each
 * kind has two entry points. ParseX returns null on a token-count mismatch and quietly turns
 * unparsable tokens into 0. ReadX returns a KimLegacyRead with status Absent, Unreadable or
 * Parsed, plus notes naming each anomaly it tolerated. Both routes share one builder per kind,
 * which maps token positions onto model fields.
 */
using System.Globalization;

namespace Soltelix.Core.Kim.Legacy;

public static class KimLegacyParser
{
    static readonly char[] Pipe = ['|'];

    static bool TryInt(string t, out int v) =>
        int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out v);

    /// <summary>
    /// Returns null for empty input or a wrong token count, and unparsable tokens become 0. With
    /// RemoveEmptyEntries, "1||2" counts as two tokens.
    /// </summary>
    static int[]? Ints(string? s, int count, StringSplitOptions opts)
    {
        if (string.IsNullOrEmpty(s)) return null;
        var parts = s.Split(Pipe, opts);
        if (parts.Length != count) return null;
        var a = new int[count];
        for (var i = 0; i < count; i++) a[i] = TryInt(parts[i], out var v) ? v : 0;
        return a;
    }

    static KimLegacyRead<T> Absent<T>() where T : class =>
        new(null, KimLegacyStatus.Absent, Array.Empty<string>());

    static KimLegacyRead<T> Unreadable<T>(string why) where T : class =>
        new(null, KimLegacyStatus.Unreadable, [why]);

    static string Note(string code, int detail) =>
        string.Create(CultureInfo.InvariantCulture, $"{code}: {detail}");

    static string CountNote(int found, int expected, string hint = "") =>
        string.Create(CultureInfo.InvariantCulture, $"tokens: {found}/{expected}{hint}");

    /// <summary>
    /// Whitespace input is Absent, and a wrong count is Unreadable with a note such as "tokens:
    /// 15/16". A failed TryInt leaves 0 in the slot and adds a not-a-number note, except that "X"
    /// at xIndex is accepted silently. The result is still Parsed when notes exist.
    /// </summary>
    static KimLegacyRead<T> ReadInts<T>(string? s, int count, Func<int[], T> build, int? xIndex = null) where T : class
    {
        if (string.IsNullOrWhiteSpace(s)) return Absent<T>();
        var parts = s.Split(Pipe, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != count) return Unreadable<T>(CountNote(parts.Length, count));
        var notes = new List<string>();
        var a = new int[count];
        for (var i = 0; i < count; i++)
            if (!TryInt(parts[i], out a[i]) && !(i == xIndex && parts[i] == "X"))
                notes.Add(Note("not-a-number", i));
        return new KimLegacyRead<T>(build(a), KimLegacyStatus.Parsed, notes);
    }

    /// <summary>
    /// Keeps empty tokens but drops one trailing empty token, so "1|2|" and "1|2" both give two
    /// values.
    /// </summary>
    static string[] Values(string s)
    {
        var parts = s.Split(Pipe);
        return parts[^1].Length == 0 ? parts[..^1] : parts;
    }

    /// <summary>
    /// Unlike ReadInts, empty tokens keep their positions. An empty token outside numberBoxes makes
    /// the whole read Unreadable, while one inside stays 0 with a note. The builder receives the
    /// same notes list that goes into the result, so it can add notes of its own.
    /// </summary>
    static KimLegacyRead<T> ReadValues<T>(string? s, int count, Func<int[], List<string>, T> build,
        params int[] numberBoxes) where T : class
    {
        if (string.IsNullOrWhiteSpace(s)) return Absent<T>();
        var parts = Values(s);
        if (parts.Length != count) return Unreadable<T>(CountNote(parts.Length, count));
        var notes = new List<string>();
        var a = new int[count];
        for (var i = 0; i < count; i++)
        {
            if (parts[i].Length == 0)
            {
                if (!numberBoxes.Contains(i)) return Unreadable<T>(Note("empty-value", i));
                notes.Add(Note("pp.empty-number", i));
            }
            else if (!TryInt(parts[i], out a[i])) notes.Add(Note("not-a-number", i));
        }
        return new KimLegacyRead<T>(build(a, notes), KimLegacyStatus.Parsed, notes);
    }

    public static KimLhc? ParseLhc(string? s)
    {
        // Token 1 is not mapped to any field; ReadLhc lets it be "X".
        var r = Ints(s, 16, StringSplitOptions.RemoveEmptyEntries);
        return r is null ? null : Lhc(r);
    }

    public static KimLegacyRead<KimLhc> ReadLhc(string? s) =>
        ReadInts(s, 16, Lhc, xIndex: 1);

    /// <summary>
    /// Mass is stored in hundredths of a kilogram, so 2550 becomes 25.5.
    /// </summary>
    static KimLhc Lhc(int[] r) => new()
    {
        FrequencyPerDay = r[0],
        LoadMassKg = r[2] / 100.0,
        LoadHandlingConditions = r[3],
        TrunkTwist = r[4],
        LoadDistance = r[5],
        ArmsRaised = r[6],
        HandsAboveShoulders = r[7],
        JointLimitPosture = r[8],
        GripConditions = r[9],
        AdverseClimate = r[10],
        SpatialConditions = r[11],
        Clothing = r[12],
        HoldCarryDifficulty = r[13],
        WorkOrganisation = r[14],
        PosturePictogram = r[15],
    };

    public static KimPp? ParsePp(string? s)
    {
        var r = Ints(s, 12, StringSplitOptions.RemoveEmptyEntries);
        // The time mode is clamped, so -1 becomes 0 and 5 becomes 2; ReadPp handles -1
        // differently.
        return r is null ? null : Pp(r, (PpTimeMode)Math.Clamp(r[0], 0, 2));
    }

    /// <summary>
    /// Tokens 1 and 2 (distance and duration) may be empty, and the builder checks the mode and
    /// flag tokens before building.
    /// </summary>
    public static KimLegacyRead<KimPp> ReadPp(string? s) =>
        ReadValues(s, 12, (r, notes) =>
        {
            PpTimeMode mode;
            // -1 means unset and maps to Table with a note, instead of being clamped to 0 as in
            // ParsePp.
            if (r[0] == -1)
            {
                mode = PpTimeMode.Table;
                notes.Add("pp.time-mode-unset");
            }
            else if (r[0] is < 0 or > 2)
            {
                mode = (PpTimeMode)Math.Clamp(r[0], 0, 2);
                notes.Add(Note("pp.time-mode-clamped", r[0]));
            }
            else mode = (PpTimeMode)r[0];
            // 63 and 15 are the largest values of 6-bit and 4-bit masks, and -1 is allowed.
            if (r[8] is < -1 or > 63) notes.Add(Note("pp.flags-out-of-range", 8));
            if (r[9] is < -1 or > 15) notes.Add(Note("pp.flags-out-of-range", 9));
            return Pp(r, mode);
        }, 1, 2);

    /// <summary>
    /// A negative flag token becomes no flags; any other value is masked to its low 6 or 4 bits, so
    /// 70 gives 6.
    /// </summary>
    static KimPp Pp(int[] r, PpTimeMode mode) => new()
    {
        TimeMode = mode,
        DistanceM = r[1],
        DurationMin = r[2],
        TableClass = r[3],
        Device = r[4],
        MassClass = r[5],
        RoadCondition = r[6],
        Incline = r[7],
        Conditions = (PpConditions)(r[8] < 0 ? 0 : r[8] & 63),
        Flaws = (PpDeviceFlaws)(r[9] < 0 ? 0 : r[9] & 15),
        Posture = r[10],
        WorkOrganisation = r[11],
    };

    public static KimMho? ParseMho(string? s)
    {
        var r = Ints(s, 96, StringSplitOptions.RemoveEmptyEntries);
        return r is null ? null : Mho(r);
    }

    public static KimLegacyRead<KimMho> ReadMho(string? s) =>
        ReadInts(s, 96, Mho);

    /// <summary>
    /// Layout: token 0 is duration, 1–45 the left hand, 46–90 the right hand, and 91–95 scalar
    /// fields.
    /// </summary>
    static KimMho Mho(int[] r)
    {
        KimMho m = new()
        {
            DurationMin = r[0],
            Grip = r[91], HandArmPosition = r[92], Posture = r[93],
            AdverseConditions = r[94], WorkOrganisation = r[95],
        };
        // Five full rows of eight fill grid 0–39, so row 2, column 3 at offset 0 reads d[11] into
        // grid[10]. A sixth row stores only columns 4–8, which go to grid 43–47, and grid 40–42
        // are left untouched.
        void FillHand(int[] d, int o, bool[] grid)
        {
            for (var row = 1; row <= 5; row++)
                for (var col = 1; col <= 8; col++)
                    grid[(row - 1) * 8 + (col - 1)] = d[o + (row - 1) * 8 + col] != 0;
            for (var col = 4; col <= 8; col++) grid[40 + (col - 1)] = d[o + 41 + (col - 4)] != 0;
        }
        FillHand(r, 0, m.Left);
        FillHand(r, 45, m.Right);
        return m;
    }

    public static KimAbp? ParseAbp(string? s)
    {
        // Empty tokens are kept here and 38 are required, whereas ReadAbp requires 37 after
        // dropping a trailing empty token. A string of 37 values ending in "|" therefore satisfies
        // both.
        var r = Ints(s, 38, StringSplitOptions.None);
        return r is null ? null : Abp(r);
    }

    /// <summary>
    /// No numberBoxes are given, so any empty value makes the read Unreadable.
    /// </summary>
    public static KimLegacyRead<KimAbp> ReadAbp(string? s) =>
        ReadValues(s, 37, (r, _) => Abp(r));

    /// <summary>
    /// Token 0 is duration, 1–28 are force flags and 29–36 are scalars; a 38th token is ignored.
    /// </summary>
    static KimAbp Abp(int[] r)
    {
        KimAbp a = new()
        {
            DurationMin = r[0],
            Symmetry = r[29], Posture = r[30], ArmPosition = r[31],
            Grip = r[32], Environment = r[33], Spatial = r[34],
            Clothing = r[35], WorkOrganisation = r[36],
        };
        for (var i = 0; i < 28; i++) a.Force[i] = r[1 + i] != 0;
        return a;
    }

    public static KimBp? ParseBp(string? s)
    {
        var r = Ints(s, 72, StringSplitOptions.RemoveEmptyEntries);
        return r is null ? null : Bp(r);
    }

    public static KimLegacyRead<KimBp> ReadBp(string? s) =>
        ReadInts(s, 72, Bp);

    /// <summary>
    /// After the duration come contiguous flag blocks at 1–24, 25–36, 37–44, 45–59 and 60–71, where
    /// any nonzero value counts as true.
    /// </summary>
    static KimBp Bp(int[] r)
    {
        KimBp b = new() { DurationMin = r[0] };
        for (var i = 0; i < 24; i++) b.Back[i] = r[1 + i] != 0;
        for (var i = 0; i < 12; i++) b.Shoulders[i] = r[25 + i] != 0;
        for (var i = 0; i < 8; i++) b.Legs[i] = r[37 + i] != 0;
        for (var i = 0; i < 15; i++) b.Extra[i] = r[45 + i] != 0;
        for (var i = 0; i < 12; i++) b.Environment[i] = r[60 + i] != 0;
        return b;
    }

    public static KimBm? ParseBm(string? s)
    {
        var r = Ints(s, 132, StringSplitOptions.RemoveEmptyEntries);
        return r is null ? null : Bm(r);
    }

    public static KimLegacyRead<KimBm> ReadBm(string? s) =>
        ReadInts(s, 132, Bm);

    /// <summary>
    /// Gives the start token and entry count for each row of the first movement grid. Rows are
    /// contiguous, covering tokens 1–90.
    /// </summary>
    internal static readonly (int Start, int Count)[] BmRowsA =
    [
        (1, 9), (10, 9), (19, 9), (28, 9), (37, 9), (46, 9), (55, 8), (63, 7), (70, 6), (76, 5), (81, 5), (86, 5),
    ];

    /// <summary>
    /// Layout: 0 is duration, 1–90 MovementA, 91 NoLoad, 92–103 four groups of three, 104–105
    /// scalars, 106–129 MovementB, and 130–131 scalars.
    /// </summary>
    static KimBm Bm(int[] r)
    {
        KimBm b = new()
        {
            DurationMin = r[0],
            NoLoad = r[91] != 0,
            Spatial = r[104],
            WeatherA = r[105],
            WeatherB = r[130],
            WorkOrganisation = r[131],
        };
        // Rows are stored at a stride of 9, so row 6 (start 55, count 8) fills MovementA[54..61]
        // and leaves slot 62 unset.
        for (var row = 0; row < 12; row++)
            for (var col = 0; col < BmRowsA[row].Count; col++)
                b.MovementA[row * 9 + col] = r[BmRowsA[row].Start + col] != 0;
        for (var i = 0; i < 3; i++)
        {
            b.LoadNearBody[i] = r[92 + i] != 0;
            b.LoadAwayFromBody[i] = r[95 + i] != 0;
            b.TrunkBentOccasional[i] = r[98 + i] != 0;
            b.TrunkBentFrequent[i] = r[101 + i] != 0;
        }
        for (var i = 0; i < 18; i++) b.MovementB[i] = r[106 + i] != 0;
        for (var i = 0; i < 6; i++) b.MovementB[18 + i] = r[124 + i] != 0;
        return b;
    }

    /// <summary>
    /// Memo slots hold free-text task lists, yes/no slots hold answers, and unread slots are never
    /// mapped.
    /// </summary>
    static readonly HashSet<int> ScreeningMemos = [5, 44, 59, 66, 79, 108];

    static readonly HashSet<int> ScreeningYesNo = [3, 42, 57, 64, 77, 106];

    static readonly HashSet<int> ScreeningUnread = [4, 43, 58, 65, 71, 78, 107];

    /// <summary>
    /// Requires 124 split pieces, meaning 123 values plus a final piece that is not checked. An
    /// unparsable yes/no token becomes 0 and therefore reads as true. newFlags is always true here.
    /// </summary>
    public static KimScreening? ParseScreening(string? s)
    {
        if (string.IsNullOrEmpty(s)) return null;
        var t = s.Split(Pipe);
        if (t.Length - 1 != 123) return null;
        return Screening(t, i => TryInt(t[i], out var v) && v != 0,
            i => (TryInt(t[i], out var v) ? v : 0) switch { 0 => true, 1 => false, _ => null }, true);
    }

    /// <summary>
    /// Accepts 123 values or the older 120-value layout, which lacks the three trailing
    /// applicability flags; those then read as false. Only memo and unread slots may be empty.
    /// </summary>
    public static KimLegacyRead<KimScreening> ReadScreening(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return Absent<KimScreening>();
        var t = Values(s);
        if (t.Length is not 123 and not 120) return Unreadable<KimScreening>(CountNote(t.Length, 123,
            t.Length > 120 ? " (a pipe typed into a text?)" : ""));
        for (var i = 0; i < t.Length; i++)
            if (t[i].Length == 0 && !ScreeningMemos.Contains(i) && !ScreeningUnread.Contains(i))
                return Unreadable<KimScreening>(Note("empty-value", i));
        var notes = new List<string>();
        if (t.Length == 120) notes.Add("screening.old-format-120");
        // Yes/no answers must be -1, 0 or 1, and other flags must be 0 or 1. Memo and unread slots
        // are skipped.
        for (var i = 0; i < t.Length; i++)
        {
            if (ScreeningUnread.Contains(i) && t[i].Length == 0)
                notes.Add(Note("screening.unused-slot-empty", i));
            if (ScreeningMemos.Contains(i) || ScreeningUnread.Contains(i)) continue;
            if (!TryInt(t[i], out var v))
                notes.Add(Note(ScreeningYesNo.Contains(i) ? "screening.answer-not-a-number" : "not-a-number", i));
            else if (ScreeningYesNo.Contains(i) && v is not (-1 or 0 or 1))
                notes.Add(Note("screening.answer-out-of-range", i));
            else if (!ScreeningYesNo.Contains(i) && v is not (0 or 1))
                notes.Add(Note("screening.flag-not-0-or-1", i));
        }
        // Here a yes/no of 0 is true and 1 is false, while -1, any other number or text gives
        // null.
        return new KimLegacyRead<KimScreening>(Screening(t, i => TryInt(t[i], out var v) && v != 0,
            i => TryInt(t[i], out var v) ? v == 0 ? true : v == 1 ? false : null : null, t.Length == 123),
            KimLegacyStatus.Parsed, notes);
    }

    /// <summary>
    /// B is true for any parseable nonzero token. Sections run: 0–2 applicability, LHC 3–41, PP
    /// 42–56, MHO 57–63, ABP 64–76, BM 77–105, BP 106–119, then flags 120–122. The newFlags
    /// short-circuit keeps a 120-value array from being indexed past its end.
    /// </summary>
    static KimScreening Screening(string[] t, Func<int, bool> B, Func<int, bool?> YesNo, bool newFlags)
    {
        KimScreening a = new()
        {
            LhcApplicable = B(0), PpApplicable = B(1), MhoApplicable = B(2),
            LhcLoadsHandled = YesNo(3), LhcTasks = t[5],
            PpApplies = YesNo(42), PpTasks = t[44],
            MhoApplies = YesNo(57), MhoTasks = t[59],
            AbpApplies = YesNo(64), AbpTasks = t[66],
            BmApplies = YesNo(77), BmTasks = t[79],
            BpApplies = YesNo(106), BpTasks = t[108],
            AbpApplicable = newFlags && B(120), BmApplicable = newFlags && B(121), BpApplicable = newFlags && B(122),
        };
        for (var i = 0; i < 8; i++)
        {
            a.LhcLifting[i] = B(6 + i);
            a.LhcLiftingFrequency[i] = B(14 + i);
            a.LhcCarrying[i] = B(22 + i);
            a.LhcCarryingFrequency[i] = B(30 + i);
        }
        for (var i = 0; i < 4; i++)
        {
            a.LhcAggravating[i] = B(38 + i);
            a.MhoCriteria[i] = B(60 + i);
            a.AbpCriteria[i] = B(67 + i);
        }
        for (var i = 0; i < 12; i++) a.PpCriteria[i] = B(45 + i);
        for (var i = 0; i < 5; i++) a.AbpSubCriteria[i] = B(72 + i);
        for (var i = 0; i < 26; i++) a.BmCriteria[i] = B(80 + i);
        for (var i = 0; i < 11; i++) a.BpCriteria[i] = B(109 + i);
        return a;
    }
}
