// Imports the manual-SDD XML save ("Manual_SDD_Z1.xml") into an SDD analysis.
//
// Deliberately a thin translator, not a central abstraction: the mapping is a
// one-off migration artefact, so it stays here rather than in Soltelix.Core.
// This class writes it directly through ISddStore.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Soltelix.Core.Categories;
using Soltelix.Core.Sdd;

namespace CyteMex.UI.Services;

/// <summary>
/// Systems counts distinct system IDs and Activities counts distinct names ignoring case, not rows.
/// </summary>
public sealed record SddImportResult(Guid AnalysisId, string Name, int Systems, int Events, int Activities);

public static class SddXmlImporter
{
    /// <summary>
    /// The date and time elements are joined with ", " to fit this pattern. A row that does not fit
    /// throws FormatException and ends the import, after the analysis, the systems and any earlier
    /// events were already written.
    /// </summary>
    private const string FullTimestampFormat = "dd.MM.yyyy, HH:mm:ss";

    // blokCilj display code → dimension; these are simply the first four
    // dimensions, fixed here because the display codes are.
    private static readonly (CategoryDimension Dim, string Field)[] Dims =
    [
        (CategoryDimension.M, "M"),
        (CategoryDimension.B, "B"),
        (CategoryDimension.A, "A"),
        (CategoryDimension.V, "V"),
    ];

    /// <param name="categoryStore">Receives newly coded original system values.</param>
    public static SddImportResult Import(string xmlContent, ISddStore store, ICategoryStore categoryStore)
    {
        var doc = XDocument.Parse(xmlContent);
        var root = doc.Root ?? throw new FormatException("XML has no root element.");

        var name = root.Attribute("Naziv")?.Value;
        if (string.IsNullOrWhiteSpace(name)) name = "Uvožena SDD analiza";
        // The analysis is created before any row is read.
        var analysis = store.CreateAnalysis(name.Trim());

        // ID → system Guid.
        var systemGuids = new Dictionary<int, Guid>();
        foreach (var s in root.Descendants("SDD_sistem"))
        {
            // A system without an integer ID is skipped, and so are all of its measurements.
            if (!int.TryParse(s.Element("ID")?.Value, out var id)) continue;
            var sysName = s.Element("naziv")?.Value?.Trim();
            // The fallback name is one-based: ID 0 becomes "Sistem 1".
            if (string.IsNullOrEmpty(sysName)) sysName = $"Sistem {id + 1}";
            var sys = store.AddSystem(analysis.Id, sysName, SddSystemKind.Person);
            store.SetSystemScope(analysis.Id, sys.Id, false); // out of scope until the operator scopes it
            // A repeated ID adds another system, but the map keeps only the last one, so
            // measurements attach to that one.
            systemGuids[id] = sys.Id;
        }

        // original code text → SDD category id, per dimension.
        var catalog = categoryStore.GetCatalog();
        // Codes match without regard to case. A miss adds a value whose code and name are both the
        // raw text, then reloads the catalog so later rows reuse it instead of adding it again.
        Guid CategoryId(CategoryDimension dim, string code)
        {
            var existing = catalog.Values(dim)
                .FirstOrDefault(c => string.Equals(c.Code, code, StringComparison.OrdinalIgnoreCase));
            if (existing is not null) return existing.Id;

            var created = categoryStore.AddValue(dim, code, code);
            catalog = categoryStore.GetCatalog();
            return created.Id;
        }

        // Names differing only in case share one activity, named by the first spelling seen.
        var activityGuids = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
        // First imported event sets the activity → alphabet tags. Each LATER
        // meritev whose dims differ gets its own per-event tags, while
        // [Exclusive]=true rows keep their own tags and stay
        // transparent to the alphabet.
        var alphabetTags = new Dictionary<Guid, Dictionary<CategoryDimension, Guid>>();
        int events = 0;
        foreach (var t in root.Descendants("SDD_meritve"))
        {
            // The measurement group ID is matched against system IDs. Groups with no imported
            // system are dropped.
            if (!int.TryParse(t.Element("ID")?.Value, out var organId)) continue;
            if (!systemGuids.TryGetValue(organId, out var systemGuid)) continue;

            // Reset for each group. It turns false after every row, so START counts as the bookend
            // only in a group's first row.
            var isFirst = true;
            foreach (var m in t.Elements("SDD_meritev"))
            {
                var date = m.Element("datum")?.Value?.Trim();
                var time = m.Element("ura")?.Value?.Trim();
                var local = DateTime.SpecifyKind(
                    DateTime.ParseExact(date + ", " + time, FullTimestampFormat, CultureInfo.InvariantCulture),
                    DateTimeKind.Local);
                // Converts using the importing machine's time zone.
                var utc = local.ToUniversalTime(); // events are stored in UTC

                // All leading L/l are stripped, so "L7" gives 7. A missing or unparseable value
                // gives layer 100.
                var layerText = (m.Element("L")?.Value?.Trim() ?? "L100").TrimStart('L', 'l');
                var layer = int.TryParse(layerText, out var l) ? l : 100;

                // A missing or unparseable Povezan means connected. Exclusive defaults to off.
                var eventConnected = ParseBool(m.Element("Povezan")?.Value, defaultValue: true);
                var exclusiveFlag = ParseBool(m.Element("Exclusive")?.Value, defaultValue: false);

                var activityText = m.Element("dogodek")?.Value?.Trim();

                var tags = new Dictionary<CategoryDimension, Guid>();
                // Empty codes are left out, so tags may cover only some dimensions or none.
                foreach (var (dim, field) in Dims)
                {
                    var code = m.Element(field)?.Value?.Trim();
                    if (string.IsNullOrEmpty(code)) continue;
                    tags[dim] = CategoryId(dim, code);
                }

                Guid? activityId = null;
                if (!string.IsNullOrEmpty(activityText))
                {
                    // The FIRST meritev of an organ's mission named
                    // START is the bookend. It must arrive without an
                    // activity — every later row identifies itself through
                    // its own activity name.
                    var isNadzorStart =
                        isFirst
                        && string.Equals(activityText, "START", StringComparison.OrdinalIgnoreCase);

                    if (!isNadzorStart)
                    {
                        if (!activityGuids.TryGetValue(activityText, out var id))
                        {
                            id = store.AddActivity(analysis.Id, activityText).Id;
                            activityGuids[activityText] = id;
                        }
                        activityId = id;
                    }
                }

                // Every parsed row becomes an event, including the START bookend and rows without
                // an activity.
                var evt = store.AddEvent(analysis.Id, systemGuid, activityId, utc, layer, eventConnected);
                events++;
                isFirst = false;

                // ---- alphabet handling ------------------
                if (activityId is not null)
                {
                    var aid = activityId.Value;
                    // An exclusive row never seeds or compares against the alphabet. If it is the
                    // first sighting, the next non-exclusive row of that activity still becomes
                    // canonical.
                    if (exclusiveFlag)
                    {
                        // An exclusive flag writes
                        // the per-event tags only, leave the alphabet
                        // entry untouched.
                        foreach (var (dim, _) in Dims)
                            store.SetEventTag(
                                analysis.Id, systemGuid, evt.Id, dim,
                                tags.TryGetValue(dim, out var v) ? v : null);
                        // SI-EXCL-RENDER — stamp the per-event override so the
                        // ❗ chip fires on this row only.
                        store.SetEventExclusive(analysis.Id, systemGuid, evt.Id, true);
                        continue;
                    }

                    // An untagged first row does not seed the alphabet; the next tagged row of the
                    // activity will.
                    if (!alphabetTags.ContainsKey(aid) && tags.Count > 0)
                    {
                        // First non-exclusive sighting becomes canonical.
                        alphabetTags[aid] = tags;
                        foreach (var (dim, value) in tags)
                            store.SetActivityTag(analysis.Id, aid, dim, value, false);
                        continue;
                    }

                    // When an alphabet exists and this row has no tags, nothing is written for the
                    // event.
                    alphabetTags.TryGetValue(aid, out var cur);
                    var dimsDiffer = !SameTags(cur, tags);
                    if (dimsDiffer && tags.Count > 0)
                    {
                        // All four dimensions are written, with null for each one the row leaves
                        // empty.
                        foreach (var (dim, _) in Dims)
                            store.SetEventTag(
                                analysis.Id, systemGuid, evt.Id, dim,
                                tags.TryGetValue(dim, out var v) ? v : null);
                        // SI-EXCL-RENDER — an event whose tags differ from the
                        // activity's alphabet is stamped with the per-event
                        // exclusive override (the ❗ chip) even though the
                        // save did not carry the flag. Re-running the import
                        // writes the same [true] verdict.
                        store.SetEventExclusive(analysis.Id, systemGuid, evt.Id, true);
                    }
                }
                else if (exclusiveFlag && tags.Count > 0)
                {
                    // Without an activity, only the dimensions present are written. Non-exclusive
                    // rows without an activity get no tags.
                    foreach (var (dim, value) in tags)
                        store.SetEventTag(analysis.Id, systemGuid, evt.Id, dim, value);
                    store.SetEventExclusive(analysis.Id, systemGuid, evt.Id, true);
                }
            }
        }

        return new SddImportResult(analysis.Id, name.Trim(), systemGuids.Count, events, activityGuids.Count);
    }

    private static bool ParseBool(string? text, bool defaultValue)
        => bool.TryParse(text?.Trim(), out var value) ? value : defaultValue;

    /// <summary>
    /// A null left side counts as empty. Two sets are equal when the same dimensions map to the
    /// same ids, in any order.
    /// </summary>
    private static bool SameTags(Dictionary<CategoryDimension, Guid>? a, Dictionary<CategoryDimension, Guid> b)
    {
        a ??= [];
        if (a.Count != b.Count) return false;
        foreach (var (key, value) in a)
            if (!b.TryGetValue(key, out var other) || other != value) return false;
        return true;
    }
}
