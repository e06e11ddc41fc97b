/*
 * Takes values measured in a study into a planning document, with no UI involved. It lists studies
 * from the source and loads the chosen one. It then pairs the section's study parameters with plan
 * parameters by trimmed, case-insensitive name, prefills column values from study means or
 * defaults, and builds import candidates: one per cycle in per-cycle mode, otherwise a single one.
 * Each setter reruns the steps it needs in the fixed order Match, Prefill, Rebuild, because
 * Prefill reads the pairing and Rebuild reads the prefilled values through the columns. Result
 * turns the candidates not already in the document into points, plus the study parameters to
 * create.
 */
using Soltelix.Core;
using Soltelix.Core.PlanTime;
using Soltelix.Core.Z2;
using CyteMex.UI.Components.PlanTime;
using CyteMex.UI.Services;

namespace CyteMex.UI.PlanTime;

/// <summary>
/// Perejimo logika, be UI. Studijos parametrai sutapdinami su plano parametrais pagal pavadinima,
/// reiksmes uzpildomos is studijos vidurkio arba, per-ciklo rezimu, is kiekvieno ciklo matavimo.
/// Kandidatai, kurie jau yra plane, neimportuojami dar karta.
/// </summary>
public sealed class PlanTimeTakeOverModel
{
    /// <summary>
    /// Column values keyed by column key. The key is a plan parameter id for existing columns and a
    /// study parameter id for columns that will be created.
    /// </summary>
    private readonly Dictionary<Guid, double> _values = [];
    private List<PlanTimeTakeOverCandidate> _candidates = [];
    /// <summary>
    /// Maps a plan parameter id to a study parameter id and is filled only by Match.
    /// </summary>
    private readonly Dictionary<Guid, Guid> _matched = [];
    /// <summary>
    /// Plan parameter ids whose study-held value was released. Every Match and Prefill clears this
    /// set, so an unlock lasts only until the next study, section or mode change.
    /// </summary>
    private readonly HashSet<Guid> _unlocked = [];
    private List<Z2Parameter> _unmatched = [];
    /// <summary>
    /// Unmatched study parameter ids that become new columns. Match adds every unmatched one, and
    /// SetCreate toggles them.
    /// </summary>
    private readonly HashSet<Guid> _create = [];
    /// <summary>
    /// Ranges from the last Prefill that had a loaded study; Value and RangeOf read them.
    /// </summary>
    private IReadOnlyDictionary<Guid, PlanTimeStudyValue> _ranges =
        new Dictionary<Guid, PlanTimeStudyValue>();
    private IZ2StudySource _source;

    public PlanTimeTakeOverModel(PlanTimeDocument doc, IZ2StudySource source)
    {
        _source = source;
        Doc = doc;
    }

    /// <summary>Planavimo dokumentas, kuri perimame.</summary>
    public PlanTimeDocument Doc { get; }

    /// <summary>Studiju sarasas is saltinio.</summary>
    public IReadOnlyList<Z2StudyRef>? Refs { get; private set; }
    /// <summary>
    /// Set when listing throws; Refs then stays unset, and Ordered treats a null list as empty.
    /// </summary>
    public bool ListFailed { get; private set; }
    public bool LoadingStudy { get; private set; }
    public bool StudyGone { get; private set; }

    public Z2Analysis? Study { get; private set; }
    public Guid? StudyId { get; private set; }
    public Guid? SectionId { get; private set; }
    public bool PerCycle { get; private set; }

    public IReadOnlyDictionary<Guid, double> Values => _values;
    public IReadOnlyList<PlanTimeTakeOverCandidate> Candidates => _candidates;
    public IReadOnlyDictionary<Guid, Guid> Matched => _matched;
    public IReadOnlyCollection<Guid> Unlocked => _unlocked;
    public IReadOnlyList<Z2Parameter> Unmatched => _unmatched;
    /// <summary>
    /// Cols appends a column for each id here, keyed by the study parameter id and linked to
    /// itself, after the plan parameters that have no formula.
    /// </summary>
    public IReadOnlyCollection<Guid> Create => _create;
    public IReadOnlyDictionary<Guid, PlanTimeStudyValue> Ranges => _ranges;

    /// <summary>Ta pati uzduotis.</summary>
    public bool SameTask(Z2StudyRef r) =>
        Doc.Header.StandardTaskId is { } t && r.StandardTaskId == t;

    /// <summary>Tos pacios uzduoties studijos pirmiau; likusios pagal pavadinima.</summary>
    public IEnumerable<Z2StudyRef> Ordered =>
        (Refs ?? [])
            .OrderByDescending(SameTask)
            .ThenBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase);

    /// <summary>Stulpeliai: esami plano parametrai be formules, tada naujai kuriami.</summary>
    public IEnumerable<PlanTimeTakeOverColumn> Cols =>
        Doc.Parameters
            .Where(p => !PlanTimePlanner.HasFormula(Doc, p.Id))
            .Select(p => new PlanTimeTakeOverColumn(
                p.Id,
                p.Name,
                _matched.TryGetValue(p.Id, out var m) ? m : Guid.Empty))
            .Concat(_unmatched
                .Where(u => _create.Contains(u.Id))
                .Select(u => new PlanTimeTakeOverColumn(u.Id, u.Name, u.Id)));

    /// <summary>Kiek kandidatu dar nera planavimo dokumente.</summary>
    public int AddCount
    {
        get
        {
            // Without both a study and a section nothing can be added. The count uses the same
            // HasOrigin check as IsDup and Result.
            if (Study is not { } s || SectionId is not { } sec)
                return 0;
            // In averaged mode the single candidate has a null cycle number.
            return _candidates.Count(c => !Doc.HasOrigin(s.Id, sec, c.Point.CycleNumber));
        }
    }

    /// <summary>Sutapdinto parametro reiksme laikosi studijos - nebent ji atrakinta.</summary>
    public bool IsLocked(Guid planParameterId) =>
        _matched.ContainsKey(planParameterId) && !_unlocked.Contains(planParameterId);

    /// <summary>
    /// Only adds the id. IsLocked still requires a match, and the next Prefill clears every unlock.
    /// </summary>
    public void Unlock(Guid planParameterId) => _unlocked.Add(planParameterId);

    /// <summary>Kandidatas jau yra plane - importas jo negraziu.</summary>
    public bool IsDup(PlanTimeTakeOverCandidate c) =>
        Study is { } s && SectionId is { } sec && Doc.HasOrigin(s.Id, sec, c.Point.CycleNumber);

    /// <summary>Studijos intervalas parametrui; null - per-ciklo rezimas, nera intervalo arba min lygus max.</summary>
    public PlanTimeStudyValue? RangeOf(Guid studyParameterId) =>
        PerCycle || !_ranges.TryGetValue(studyParameterId, out var r) || r.Min == r.Max ? null : r;

    /// <summary>
    /// A null name becomes empty, so a study parameter without a name never matches and lands among
    /// the unmatched ones.
    /// </summary>
    private static string Norm(string? name) => (name ?? "").Trim();

    public async Task LoadAsync()
    {
        try
        {
            Refs = await _source.List();
        }
        catch
        {
            // The exception is swallowed and Refs keeps its earlier value.
            ListFailed = true;
        }
    }

    /// <summary>
    /// State is cleared before loading, so while the load runs Study is null: Match drops the
    /// values of previously matched parameters and Rebuild empties the candidates.
    /// </summary>
    public async Task SetStudyAsync(Guid? id)
    {
        StudyId = id;
        SectionId = null;
        Study = null;
        StudyGone = false;
        LoadingStudy = false;
        Match();
        Prefill();
        Rebuild();
        // A null id deselects the study, so the method stops after clearing.
        if (id is not { } sid)
            return;
        LoadingStudy = true;
        Z2Analysis? s;
        try
        {
            // A failed load is treated like a missing study and ends with StudyGone set.
            s = await _source.Load(sid);
        }
        catch
        {
            s = null;
        }

        // StudyId may have changed while awaiting. For example, if study A and then study B are
        // chosen before A finishes loading, A's continuation sees StudyId equal to B and returns,
        // so B's state is not overwritten.
        if (StudyId != sid)
            return;
        Study = s;
        LoadingStudy = false;
        StudyGone = Study is null;
        Match();
        Prefill();
        Rebuild();
    }

    public void SetSection(Guid? id)
    {
        SectionId = id;
        Match();
        Prefill();
        Rebuild();
    }

    /// <summary>
    /// The pairing does not depend on mode, so Match is skipped; Prefill switches between means and
    /// defaults.
    /// </summary>
    public void SetMode(bool perCycle)
    {
        PerCycle = perCycle;
        Prefill();
        Rebuild();
    }

    public void SetCreate(Guid studyParameterId, bool on)
    {
        if (on)
            _create.Add(studyParameterId);
        else
            _create.Remove(studyParameterId);
        // Rebuild replaces all candidates, so row edits are lost. A switched-off column's value
        // stays in _values, but Current leaves it out because Cols no longer lists that column.
        Rebuild();
    }

    /// <summary>Sutapdina plano parametrus su sekcijos studijos parametrais pagal pavadinima.</summary>
    private void Match()
    {
        // Keys are captured before clearing so that values of matches that disappear can be
        // dropped afterwards.
        var keys = _matched.Keys.ToList();
        _matched.Clear();
        _unlocked.Clear();
        _create.Clear();
        _unmatched = [];
        // With no study or section, every previously matched value is removed.
        if (Study is not { } s || SectionId is not { } sec)
        {
            foreach (var k in keys)
                _values.Remove(k);
            return;
        }

        // The first study parameter with a given name claims that name. A later one, such as
        // "Load" after " load ", gets a null match and goes to the unmatched and create lists.
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var sp in Z2Parameters.ForSection(s, sec))
        {
            var key = Norm(sp.Name);
            var match = key.Length > 0 && taken.Add(key)
                ? Doc.Parameters.FirstOrDefault(p =>
                    string.Equals(Norm(p.Name), key, StringComparison.OrdinalIgnoreCase))
                : null;
            // When the named plan parameter has a formula, the study parameter is skipped
            // entirely: it is neither matched nor offered for creation.
            if (match is not null && PlanTimePlanner.HasFormula(Doc, match.Id))
                continue;
            if (match is not null)
                _matched[match.Id] = sp.Id;
            else
            {
                _unmatched.Add(sp);
                _create.Add(sp.Id);
            }
        }

        // TIK tas, kas dingo: perjungus kita studija kitos reiksmes isliks, kad perjungus atgal
        // nusistatytu studijos reiksme, o ne atminta.
        foreach (var k in keys.Where(k => !_matched.ContainsKey(k)))
            _values.Remove(k);
    }

    /// <summary>
    /// Atrakinimai valomi, dingusiu parametru reiksmes salinamos, tada sutapdintu ir naujai
    /// kuriamu parametru reiksmes uzpildomos is studijos.
    /// </summary>
    private void Prefill()
    {
        _unlocked.Clear();
        // Removes every key that is not a plan parameter id, including values of unmatched study
        // parameters; those are written back below when a study is loaded.
        foreach (var k in _values.Keys.Where(k => Doc.Parameters.All(p => p.Id != k)).ToList())
            _values.Remove(k);
        if (Study is not { } s)
            return;
        // Without a section the ranges are empty, so Value falls back to defaults.
        _ranges = SectionId is { } sec
            ? PlanTimeTakeOver.StudyValues(s, sec)
            : new Dictionary<Guid, PlanTimeStudyValue>();
        // Overwrites earlier column edits for matched parameters.
        foreach (var (k, spid) in _matched)
            _values[k] = Value(spid);
        foreach (var u in _unmatched)
            _values[u.Id] = Value(u.Id);
    }

    /// <summary>Studijos vidurkis; per-ciklo rezimu arba be intervalo - numatytoji reiksme.</summary>
    private double Value(Guid spid) =>
        !PerCycle && _ranges.TryGetValue(spid, out var r)
            ? r.Mean
            : Z2Parameters.DefaultOf(Study!, spid);

    /// <summary>
    /// A column edit, where null clears the value. It reaches only candidates that do not own the
    /// key. In per-cycle mode, cycles with a measurement own their study-linked keys, so editing
    /// such a column changes only cycles without a measurement.
    /// </summary>
    public void SetValue(Guid key, double? v)
    {
        if (v is { } d)
            _values[key] = d;
        else
            _values.Remove(key);
        foreach (var c in _candidates.Where(c => !c.Own.Contains(key)))
        {
            if (v is { } vv)
                c.Values[key] = vv;
            else
                c.Values.Remove(key);
        }
    }

    /// <summary>Redagavimas kandidato eiluteje - tas pats reiksmes raktas, kaip kolonoje.</summary>
    public void SetRowValue(PlanTimeTakeOverCandidate c, Guid key, double? v)
    {
        // Marks the key as owned so that later column edits leave this row alone.
        c.Own.Add(key);
        if (v is { } d)
            c.Values[key] = d;
        else
            c.Values.Remove(key);
    }

    /// <summary>Dabartines reiksmes su dabartiniu sutapdinimu.</summary>
    private Dictionary<Guid, double> Current() =>
        Cols.Where(c => _values.ContainsKey(c.Key))
            .ToDictionary(c => c.Key, c => _values[c.Key]);

    private void Rebuild()
    {
        _candidates = [];
        if (Study is not { } s || SectionId is not { } sec)
            return;
        // Columns are materialised once so that every cycle reads the same column set.
        var cols = Cols.ToList();
        if (PerCycle)
            _candidates = PlanTimeTakeOver.PerCycle(s, sec)
                .Select(p =>
                {
                    // Current is called for each cycle, so each candidate starts from its own new
                    // dictionary.
                    var v = Current();
                    // Looks up the measurement for the same section and cycle. A cycle without one
                    // keeps the column values only.
                    var m = s.Measurements.FirstOrDefault(x =>
                        x.SectionId == sec && x.CycleNumber == p.CycleNumber);
                    if (m is not null)
                        foreach (var c in cols.Where(c => c.StudyParameterId != Guid.Empty))
                            v[c.Key] = PlanTimeTakeOver.ReadingValue(s, m, c.StudyParameterId);
                    // The candidate takes the dictionary built above as its values.
                    var cand = new PlanTimeTakeOverCandidate(p, v);
                    // TIK studijos reiksmes laikomos ciklo savomis.
                    if (m is not null)
                        foreach (var c in cols.Where(c => c.StudyParameterId != Guid.Empty))
                            cand.Own.Add(c.Key);
                    return cand;
                })
                .ToList();
        else if (PlanTimeTakeOver.PerStudySeconds(s, sec) is { } jsk)
            _candidates = [new PlanTimeTakeOverCandidate(
                new PlanTimeTakeOverPoint(null, jsk), Current())];
    }

    public PlanTimeTakeOverResult? Result()
    {
        if (Study is not { } s || SectionId is not { } sec)
            return null;
        // Kandidatas jau plane - importas jo negrazina. Perduodamos tik dabartiniu stulpeliu reiksmes.
        var keys = Cols.Select(c => c.Key).ToHashSet();
        // Skips candidates already in the document and passes only keys of current columns, so
        // leftovers from switched-off columns are dropped.
        var pts = _candidates
            .Where(c => !Doc.HasOrigin(s.Id, sec, c.Point.CycleNumber))
            .Select(c => PlanTimeTakeOver.ToPoint(s, sec, c.Point,
                c.Values.Where(kv => keys.Contains(kv.Key))
                    .ToDictionary(kv => kv.Key, kv => kv.Value)))
            .ToList();
        // Returns null when nothing new remains to import. New parameters get trimmed names, and a
        // missing unit or symbol becomes an empty string.
        return pts.Count == 0
            ? null
            : new PlanTimeTakeOverResult(
                _unmatched.Where(u => _create.Contains(u.Id)).Select(u => new PlanTimeTakeOverNewParameter(
                    u.Id, Norm(u.Name), u.Unit ?? "", u.Symbol ?? "")).ToList(),
                pts);
    }
}
