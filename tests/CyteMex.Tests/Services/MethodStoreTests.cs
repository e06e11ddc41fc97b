/*
 * Runs one create, list, duplicate, delete and purge sequence over five method stores. Each store
 * is adapted into one record of delegates, so a single loop checks them all. Delete moves an item
 * to the store's deleted list, and purge removes it from there without touching its duplicate.
 * Each pass ends by deleting every remaining item and asserting an empty list.
 */
using CyteMex.UI.Services;

namespace CyteMex.Tests.Services;

public class MethodStoreTests
{
    /// <summary>
    /// Method only prefixes the names. Create and Duplicate take the new item's name, and List
    /// yields (Id, Name) pairs for value comparison.
    /// </summary>
    private sealed record Ops(
        string Method,
        Func<string, Guid> Create,
        Func<IEnumerable<(Guid Id, string Name)>> List,
        Func<Guid, string, Guid> Duplicate,
        Action<Guid> Delete,
        Func<IEnumerable<Guid>> Deleted,
        Action<Guid> Purge);

    [Fact]
    public void EachStore_CreatesListsDuplicatesAndPurges()
    {
        using var host = new ServiceHost();
        var mma = host.Get<IMmaStore>();
        var sdd = host.Get<ISddStore>();
        var z2 = host.Get<IZ2Store>();
        var kim = host.Get<IKimStore>();
        var plan = host.Get<IPlanTimeStore>();
        Ops[] stores =
        [
            new("mma", n => mma.CreateStudy(n).Id, () => mma.GetStudies().Select(x => (x.Id, x.Name)),
                (id, n) => mma.DuplicateStudy(id, true, n).Id, mma.DeleteStudy,
                () => mma.GetDeletedStudies().Select(x => x.Id), mma.PurgeStudy),
            new("sdd", n => sdd.CreateAnalysis(n).Id, () => sdd.GetAnalyses().Select(x => (x.Id, x.Name)),
                (id, n) => sdd.DuplicateAnalysis(id, true, n).Id, sdd.DeleteAnalysis,
                () => sdd.GetDeletedAnalyses().Select(x => x.Id), sdd.PurgeAnalysis),
            new("z2", n => z2.CreateAnalysis(n).Id, () => z2.GetAnalyses().Select(x => (x.Id, x.Name)),
                (id, n) => z2.DuplicateAnalysis(id, true, n).Id, z2.DeleteAnalysis,
                () => z2.GetDeletedAnalyses().Select(x => x.Id), z2.PurgeAnalysis),
            new("kim", n => kim.CreateAssessment(n).Id, () => kim.GetAssessments().Select(x => (x.Id, x.Name)),
                (id, n) => kim.DuplicateAssessment(id, true, n).Id, kim.DeleteAssessment,
                () => kim.GetDeletedAssessments().Select(x => x.Id), kim.PurgeAssessment),
            new("plantime", n => plan.Create(n).Id, () => plan.GetDocuments().Select(x => (x.Id, x.Name)),
                (id, n) => plan.Duplicate(id, true, n).Id, plan.Delete,
                () => plan.GetDeleted().Select(x => x.Id), plan.Purge),
        ];

        foreach (var s in stores)
        {
            var id = s.Create($"{s.Method} A");
            // Tuples compare by value, so both the id and the name must match.
            Assert.Contains((id, $"{s.Method} A"), s.List());

            var copy = s.Duplicate(id, $"{s.Method} B");
            // The duplicate gets its own id.
            Assert.NotEqual(id, copy);
            Assert.Contains((copy, $"{s.Method} B"), s.List());

            // Delete is soft: the item leaves the list and shows up among the deleted.
            s.Delete(id);
            Assert.DoesNotContain(id, s.List().Select(x => x.Id));
            Assert.Contains(id, s.Deleted());

            s.Purge(id);
            Assert.DoesNotContain(id, s.Deleted());
            Assert.DoesNotContain(id, s.List().Select(x => x.Id));
            // Purging the original leaves the copy listed.
            Assert.Contains(copy, s.List().Select(x => x.Id));

            // With every item deleted, listing again seeds no demo item.
            foreach (var (rest, _) in s.List().ToList()) s.Delete(rest);
            // The loop above deletes from a ToList snapshot, not while enumerating the store's
            // listing.
            Assert.Empty(s.List());
        }
    }
}
