/*
 * Covers two Core helpers. The first pastes tab-separated rows into plan-time points, mapping each
 * column to the time or to a parameter and reporting a bad cell by line and column name. The
 * second is StudyDuplicator.Reidentify, which gives an MMA study and everything in it new ids
 * while keeping the references between them consistent.
 */
using Soltelix.Core;
using Soltelix.Core.Mma;
using Soltelix.Core.PlanTime;
using Soltelix.Core.Z2;

namespace CyteMex.Tests.Core;

public class PlanTimeAndDuplicatorTests
{
    [Fact]
    public void Paste_builds_a_point_from_a_good_row_and_rejects_a_bad_time()
    {
        var length = new PlanTimeParameter { Id = Guid.NewGuid(), Name = "Length" };
        var d = new PlanTimeDocument { Parameters = [length] };

        // Rows split on \r\n and \n with the trailing newline adding no row, and cells split on
        // tabs; "12,5" uses a decimal comma.
        var rows = PlanTimePaste.Parse("12,5\t3\r\nabc\t4\n");
        // The mapping list matches the cells in order: first the time, read in minutes, then the
        // Length parameter by its id.
        var built = PlanTimePaste.Build(d, rows,
            [new(PlanTimePasteKind.Time), new(PlanTimePasteKind.Parameter, length.Id)], Z2TimeUnit.Minutes);

        Assert.Equal(2, rows.Count);
        Assert.Null(built[0].Error);
        // 12.5 minutes · 60 = 750 seconds.
        Assert.Equal(750, built[0].Point.TimeSeconds, 9); // 12.5 min
        Assert.Equal(3, built[0].Point.Values[length.Id]);
        Assert.Equal((2, "time"), (built[1].Line, built[1].Error));
        Assert.Null(built[1].Point);
    }

    [Fact]
    public void Duplicated_mma_study_gets_fresh_ids_and_remapped_references()
    {
        var act = new MmaActivity { Id = Guid.NewGuid() };
        var point = new MmaObservationPoint { Id = Guid.NewGuid() };
        var circuit = new MmaCircuit { Id = Guid.NewGuid(), PointIds = [point.Id] };
        var obs = new MmaObservation { Id = Guid.NewGuid(), ActivityId = act.Id, ObservationPointId = point.Id, CircuitId = circuit.Id };
        var s = new MmaStudy { Id = Guid.NewGuid(), Activities = [act], Points = [point], Circuits = [circuit], Observations = [obs] };
        var old = (act: act.Id, point: point.Id, circuit: circuit.Id, obs: obs.Id);
        var newId = Guid.NewGuid();

        // Reidentify changes the objects in place, and the test still holds references to them.
        StudyDuplicator.Reidentify(s, newId);

        Assert.Equal(newId, s.Id);
        Assert.NotEqual(old.act, act.Id);
        Assert.NotEqual(old.point, point.Id);
        Assert.NotEqual(old.circuit, circuit.Id);
        Assert.NotEqual(old.obs, obs.Id);
        // The circuit's point list and all three of the observation's references follow the new
        // ids.
        Assert.Equal([point.Id], circuit.PointIds);
        Assert.Equal((act.Id, point.Id, circuit.Id), (obs.ActivityId, obs.ObservationPointId, obs.CircuitId!.Value));
    }
}
