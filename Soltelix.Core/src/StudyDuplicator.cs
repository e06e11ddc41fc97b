/*
 * Prepares a duplicated study to be saved as a new one. Each Reidentify overload sets the given id
 * on the root object and gives child objects fresh Guids. Where children refer to each other, it
 * rewrites those links through old-to-new id dictionaries that are built before any id changes.
 * Some overloads replace null lists with empty ones so later loops can run. The three ClearData
 * overloads drop entered data and keep settings. Every method changes its argument in place.
 */
using Soltelix.Core.Kim;
using Soltelix.Core.Mma;
using Soltelix.Core.PlanTime;
using Soltelix.Core.Sdd;
using Soltelix.Core.Z2;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Soltelix.Core;

/// <summary>
/// Создание нового исследования на основе существующего.
/// Каждый объект получает свежий Guid, ссылки между объектами переназначаются на новые id.
/// ClearData удаляет из копии внесённые данные.
/// </summary>
public static class StudyDuplicator
{
    public static void Reidentify(Z2Analysis a, System.Guid newId)
    {
        a.Id = newId;
        a.Parameters ??= new List<Z2Parameter>();
        // Builds the map from old section ids before any section changes, so references can still
        // be looked up by their old id; duplicate section ids make ToDictionary throw.
        var map = a.Sections.ToDictionary(s => s.Id, _ => Guid.NewGuid());
        foreach (var s in a.Sections) s.Id = map[s.Id];
        foreach (var p in a.Parameters)
            if (p.SectionId is { } sid && map.TryGetValue(sid, out var nid)) p.SectionId = nid;
        foreach (var m in a.Measurements)
        {
            m.Id = Guid.NewGuid();
            // Measurements always get a new id, but their section link moves only if it names a
            // section of this analysis.
            if (map.TryGetValue(m.SectionId, out var nid)) m.SectionId = nid;
        }
        // No references to interruptions are rewritten here, so only their ids change.
        foreach (var i in a.Interruptions) i.Id = Guid.NewGuid();
    }

    public static void Reidentify(MmaStudy s, System.Guid newId)
    {
        s.Id = newId;
        var activities = s.Activities.ToDictionary(a => a.Id, _ => Guid.NewGuid());
        var points = s.Points.ToDictionary(p => p.Id, _ => Guid.NewGuid());
        var circuits = s.Circuits.ToDictionary(c => c.Id, _ => Guid.NewGuid());
        foreach (var a in s.Activities) a.Id = activities[a.Id];
        foreach (var p in s.Points) p.Id = points[p.Id];
        foreach (var c in s.Circuits)
        {
            c.Id = circuits[c.Id];
            // GetValueOrDefault(id, id) keeps ids unknown to this study unchanged; a circuit
            // listing a known point P and an unknown X becomes [new P, X].
            c.PointIds = c.PointIds.Select(id => points.GetValueOrDefault(id, id)).ToList();
        }
        foreach (var o in s.Observations)
        {
            o.Id = Guid.NewGuid();
            // Each link is remapped on its own, and a link with no match keeps the old id.
            if (activities.TryGetValue(o.ActivityId, out var na)) o.ActivityId = na;
            if (points.TryGetValue(o.ObservationPointId, out var np)) o.ObservationPointId = np;
            if (o.CircuitId is { } cid && circuits.TryGetValue(cid, out var nc)) o.CircuitId = nc;
        }
    }

    public static void Reidentify(SddAnalysis a, System.Guid newId)
    {
        a.Id = newId;
        var systems = a.Systems.ToDictionary(s => s.Id, _ => Guid.NewGuid());
        var activities = a.Activities.ToDictionary(x => x.Id, _ => Guid.NewGuid());
        foreach (var s in a.Systems) s.Id = systems[s.Id];
        foreach (var x in a.Activities)
        {
            x.Id = activities[x.Id];
            if (x.SystemId is { } sid && systems.TryGetValue(sid, out var ns)) x.SystemId = ns;
        }
        // Events in both the live and the deleted lists of every system get new ids and remapped
        // activity links.
        foreach (var e in a.Systems.SelectMany(s => s.Events.Concat(s.DeletedEvents)))
        {
            e.Id = Guid.NewGuid();
            if (e.ActivityId is { } aid && activities.TryGetValue(aid, out var na)) e.ActivityId = na;
        }
    }

    public static void Reidentify(KimAssessment a, System.Guid newId)
    {
        a.Id = newId;
        a.LoadRows ??= new List<KimLoadRow>();
        a.Measures ??= new List<KimMeasure>();
        a.Signatures ??= new List<KimSignature>();
        foreach (var r in a.LoadRows) r.Id = Guid.NewGuid();
        foreach (var m in a.Measures) m.Id = Guid.NewGuid();
        // Signatures are removed rather than given new ids, so the duplicate starts with none.
        a.Signatures.Clear();
    }

    /// <summary>
    /// Удалить из дубликата внесённые данные, оставив настройки.
    /// </summary>
    public static void ClearData(KimAssessment a)
    {
        // Calls Remove once for each value of KimMethod, then resets the screening and replaces
        // both lists with empty ones.
        foreach (var m in Enum.GetValues<KimMethod>()) a.Remove(m);
        a.Screening = null;
        a.LoadRows = new List<KimLoadRow>();
        a.Measures = new List<KimMeasure>();
    }

    public static void Reidentify(PlanTimeDocument d, System.Guid newId)
    {
        d.Id = newId;
        d.Parameters ??= new List<PlanTimeParameter>();
        d.Points ??= new List<PlanTimePoint>();
        d.Planning ??= new PlanTimePlanning();
        d.Planning.Table ??= new List<PlanTimeTableAxis>();
        // Only points get new ids; parameters and the planning table keep theirs.
        foreach (var p in d.Points) p.Id = Guid.NewGuid();
    }

    public static void ClearData(PlanTimeDocument d)
    {
        // Parameters and Planning are left untouched, so only the points and the choice are
        // cleared.
        d.Points = new List<PlanTimePoint>();
        d.Choice = null;
    }

    public static void Reidentify(KimMultiDocument d, System.Guid newId)
    {
        d.Id = newId;
        d.Rows ??= new List<KimMultiRow>();
        foreach (var r in d.Rows) r.Id = Guid.NewGuid();
    }

    public static void ClearData(KimMultiDocument d)
    {
        d.Rows = new List<KimMultiRow>();
    }
}
