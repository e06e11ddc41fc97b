namespace Soltelix.Core.Kim;

/// <summary>Scoring of PP work (Pushing and pulling of loads on wheels).</summary>
public static class PpScoring
{
    /// <summary>The device indicator by (device 0…14, mass class 0…9).</summary>
    public static double MassPoints(int device, int massClass)
    {
        // Both indexes are checked here because the mass table is indexed by mass class first and
        // device second.
        if (device is < 0 or > 14)
            throw new ArgumentOutOfRangeException(nameof(device), device, "device must be 0..14");
        if (massClass is < 0 or > 9)
            throw new ArgumentOutOfRangeException(nameof(massClass), massClass, "massClass must be 0..9");
        return PpTables.Mass[massClass, device];
    }

    /// <summary>The road indicator by (device 0…14, road condition 0…4; −1 = not reported, 0) —
    /// one table for device 0, one for devices 1–2 and one for all others.</summary>
    public static double RoadPoints(int device, int road)
    {
        if (device is < 0 or > 14)
            throw new ArgumentOutOfRangeException(nameof(device), device, "device must be 0..14");
        if (road is < -1 or > 4)
            throw new ArgumentOutOfRangeException(nameof(road), road, "road must be -1 or 0..4");
        // A road condition of −1 means not reported and contributes no points for any device.
        if (road < 0) return 0;
        if (device == 0) return PpTables.RoadDevice0[road];
        return device <= 2 ? PpTables.RoadDevice1to2[road] : PpTables.RoadOther[road];
    }

    /// <summary>Points of the conditions bitmask, limited to the range 0 – 4 points.</summary>
    public static double ConditionPoints(PpConditions c)
    {
        double p = 0;
        if (c.HasFlag(PpConditions.HigherStartingForces)) p += 3;
        // Braking stops outweigh stops without braking; when both flags are set only the 3 points
        // count, not 4.
        if (c.HasFlag(PpConditions.FrequentStopsBraking)) p += 3;
        else if (c.HasFlag(PpConditions.FrequentStopsNoBrake)) p += 1;
        if (c.HasFlag(PpConditions.ManyDirectionChanges)) p += 3;
        if (c.HasFlag(PpConditions.PrecisePositioning)) p += 1;
        if (c.HasFlag(PpConditions.IncreasedSpeed)) p += 2;
        // The single flags can add up to 12 points, but at most 4 are counted.
        return Math.Min(p, 4);
    }

    /// <summary>Points of the device flaws bitmask, limited to the range 0 – 4 points.</summary>
    public static double FlawPoints(PpDeviceFlaws f)
    {
        double p = 0;
        if (f.HasFlag(PpDeviceFlaws.NoHandles)) p += 2;
        if (f.HasFlag(PpDeviceFlaws.NoBrakeOnSlopes)) p += 3;
        if (f.HasFlag(PpDeviceFlaws.UnsuitableWheels)) p += 2;
        if (f.HasFlag(PpDeviceFlaws.DamagedWheels)) p += 2;
        // Flaws can add up to 9 points; the result is capped at 4.
        return Math.Min(p, 4);
    }

    /// <summary>The final score — the time factor times the summed indicators;
    /// the maximum variant multiplies the total by 1.3, the minimum one by 0.7.</summary>
    public static KimMethodResult Score(KimPp x)
    {
        var b = Breakdown(x);
        var t = b.TimeFactor;
        var v = b.Indicators;
        // The minimum and maximum variants are the same total scaled by 0.7 and 1.3; for example t
        // = 1.2 and 20 points give 24, 31.2 and 16.8.
        return new KimMethodResult(t * v, t * v * 1.3, t * v * 0.7, t);
    }

    /// <summary>Form column of the device (<see cref="PpTables.Mass"/>): devices 0–4 keep their
    /// number, 5/7/9 → 5, 6/8/10 → 6, 11–12 → 7, 13 → 8, all others from 14 → 9;
    /// a negative device → −1.</summary>
    public static int FormColumn(int device) => device switch
    {
        < 0 => -1,
        0 => 0,
        >= 1 and <= 4 => device,
        5 or 7 or 9 => 5,
        6 or 8 or 10 => 6,
        11 or 12 => 7,
        13 => 8,
        _ => 9,
    };

    /// <summary>Road indicator column of the device (<see cref="PpTables.RoadDevice0"/> /
    /// <see cref="PpTables.RoadDevice1to2"/> / <see cref="PpTables.RoadOther"/>): 0 handcart,
    /// 1 devices 1–2, 2 devices from 3; a negative device → −1.</summary>
    public static int RoadColumn(int device) => device switch
    {
        0 => 0,
        >= 1 and <= 2 => 1,
        > 2 => 2,
        _ => -1,
    };

    /// <summary>Points of the incline category.</summary>
    public static double InclinePoints(int incline) => KimScoring.Pick(incline, PpTables.Incline);

    /// <summary>Points of the posture category.</summary>
    public static double PosturePoints(int posture) => KimScoring.Pick(posture, PpTables.Posture);

    /// <summary>Points of the work organisation category.</summary>
    public static double OrganisationPoints(int organisation) => KimScoring.Pick(organisation, PpTables.Org);

    /// <summary>Time factor of a table class.</summary>
    public static double TableTime(int tableClass) => KimScoring.Pick(tableClass, PpTables.TableTime);

    /// <summary>The indicators of the formula groups; the time factor comes from the
    /// route distance, the duration or the table class.</summary>
    public static PpBreakdown Breakdown(KimPp x)
    {
        if (!Enum.IsDefined(x.TimeMode))
            throw new ArgumentOutOfRangeException(nameof(x.TimeMode), x.TimeMode, "TimeMode must be Distance, Duration or Table");
        if (x.DistanceM < 0) throw new ArgumentOutOfRangeException(nameof(x.DistanceM));
        if (x.DurationMin < 0) throw new ArgumentOutOfRangeException(nameof(x.DurationMin));
        KimScoring.Range(x.TableClass, 12, nameof(x.TableClass));
        KimScoring.Range(x.Device, 14, nameof(x.Device));
        KimScoring.Range(x.MassClass, 9, nameof(x.MassClass));
        KimScoring.Range(x.RoadCondition, 4, nameof(x.RoadCondition));
        KimScoring.Range(x.Incline, 3, nameof(x.Incline));
        KimScoring.Range(x.Posture, 2, nameof(x.Posture));
        KimScoring.Range(x.WorkOrganisation, 2, nameof(x.WorkOrganisation));

        var timeFactor = x.TimeMode switch
        {
            PpTimeMode.Distance => 0.56 + 0.44 * Math.Sqrt(x.DistanceM / 42.0),
            PpTimeMode.Duration => 0.56 + 0.44 * Math.Sqrt(x.DurationMin),
            _ => KimScoring.Pick(x.TableClass, PpTables.TableTime),
        };

        // Without a device there is no device indicator.
        var mass = x.Device >= 0 && x.MassClass >= 0 ? MassPoints(x.Device, x.MassClass) : 0.0;
        // The road points depend on the device only through its group (0, 1–2, others), but a
        // negative device gives no road points at all.
        var road = x.Device >= 0 ? RoadPoints(x.Device, x.RoadCondition) : 0.0;

        return new PpBreakdown(timeFactor, mass, road,
            InclinePoints(x.Incline),
            ConditionPoints(x.Conditions),
            FlawPoints(x.Flaws),
            PosturePoints(x.Posture),
            OrganisationPoints(x.WorkOrganisation));
    }
}

/// <summary>Breakdown of the points by indicator for a Pp work.</summary>
/// <param name="TimeFactor">The time factor.</param>
/// <param name="Mass">The device mass indicator.</param>
/// <param name="Road">The road/surface indicator.</param>
/// <param name="Incline">Movement incline indicator.</param>
/// <param name="Conditions">Specific conditions indicator (maximum 4 points).</param>
/// <param name="Flaws">Device flaws indicator (maximum 4 points).</param>
/// <param name="Posture">Posture indicator.</param>
/// <param name="Organisation">Work organisation indicator.</param>
public sealed record PpBreakdown(
    double TimeFactor,
    double Mass,
    double Road,
    double Incline,
    double Conditions,
    double Flaws,
    double Posture,
    double Organisation)
{
    /// <summary>The sum of the indicators.</summary>
    public double Indicators => Mass + Road + Incline + Conditions + Flaws + Posture + Organisation;

    /// <summary>TimeFactor x Indicators.</summary>
    public double Men => TimeFactor * Indicators;

    /// <summary>
    /// For example, TimeFactor 2 with Indicators 10 gives Men 20, Women 26 and Pair 14.
    /// </summary>
    public double Women => Men * 1.3;

    public double Pair => Men * 0.7;
}
