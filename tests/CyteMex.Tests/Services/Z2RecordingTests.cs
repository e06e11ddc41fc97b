/*
 * Record taps sections at times converted from seconds to HM. A committed interruption falls
 * between the A tap at 10 s and the B tap at 25 s, and a checkpoint is left in IZ2CheckpointStore.
 * A new Z2RecordingSession on the same analysis finds that checkpoint as PendingResume. Resume
 * clears it, and later taps continue the checkpointed cycle. Stop clears the checkpoint, so the
 * next session offers nothing.
 */
using CyteMex.UI.Services;
using Soltelix.Core.Z2;

namespace CyteMex.Tests.Services;

public class Z2RecordingTests
{
    private static double Hm(double seconds) => Z2Time.HmFromSeconds(seconds);

    /// <summary>Sections A then B; taps A@10, B@25 (a counted 12–16 s interruption between), A@40.</summary>
    internal static (Guid Id, Z2Section A, Z2Section B) Record(ServiceHost host)
    {
        var store = host.Get<IZ2Store>();
        var id = store.CreateAnalysis("Z2 test").Id;
        var a = store.AddSection(id, "A");
        var b = store.AddSection(id, "B");
        // The session saves its checkpoint through the checkpoint store, which the test later
        // reopens.
        var session = new Z2RecordingSession(store, id, host.Get<IZ2CheckpointStore>());
        session.Tap(a.Id, Hm(0));
        session.Tap(a.Id, Hm(10));
        session.StartInterruption(Hm(12));
        session.CommitInterruption(Hm(16), "telefon");
        session.Tap(b.Id, Hm(25));
        session.Tap(a.Id, Hm(40));
        return (id, a, b);
    }

    [Fact]
    public void Checkpoint_IsSavedAndOfferedForResume()
    {
        using var host = new ServiceHost();
        var (id, a, b) = Record(host);
        var store = host.Get<IZ2Store>();

        var next = new Z2RecordingSession(store, id, host.Get<IZ2CheckpointStore>());
        var offer = Assert.IsType<Z2ResumeOffer>(next.PendingResume);
        // The offer is expected at cycle 2 and section A, the section of the last tap at 40.
        Assert.Equal(2, offer.Cycle);
        Assert.Equal("A", offer.SectionName);
        Assert.True(offer.CanResume);
        Assert.False(offer.InterruptionOpen);

        // Resume must return at least 40 and clear the pending offer.
        Assert.True(next.Resume() >= 40);
        Assert.Null(next.PendingResume);
        next.Tap(b.Id, Hm(50));
        // The B tap after resuming lands in cycle 2, the checkpointed one.
        Assert.Equal(2, store.GetAnalysis(id).Measurements.Last().CycleNumber);

        next.Stop();
        Assert.Null(new Z2RecordingSession(store, id, host.Get<IZ2CheckpointStore>()).PendingResume);
    }
}
