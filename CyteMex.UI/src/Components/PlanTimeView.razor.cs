/*
 * Renders an editor for one Plan Time document by building the render tree by hand. With no
 * document it shows a back button and a not-found message. Otherwise it shows an optional header
 * strip, a tab bar, the active tab's content, and the paste or take-over dialog when its flag is
 * set. The document is loaded in OnParametersSet when Id changes, and reloaded through the
 * RefreshGate callback set up in OnInitialized. Every mutation, whether from form bindings, child
 * callbacks or dialog results, goes through Edit, which re-fetches, applies, saves and keeps the
 * result in _d. Callers may replace the points table, planning table and take-over dialog with
 * RenderFragment slots; otherwise built-in components render.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using CyteMex.UI.Components.PlanTime;
using CyteMex.UI.Services;
using Soltelix.Core.Auth;
using Soltelix.Core.MasterData;
using Soltelix.Core.Media;
using Soltelix.Core.PlanTime;
using Soltelix.Core.Z2;

namespace CyteMex.UI.Components;

/// <summary>
/// The shared Plan Time workbench: header, points, relationship, planning
/// and (optionally) media tabs. Mutations go through the local plan time
/// store.
/// </summary>
public class PlanTimeView : ComponentBase, IDisposable
{
    /// <summary>
    /// Used only in OnInitialized to resolve the optional study source and master-data store, so
    /// either may be left unregistered.
    /// </summary>
    [Inject] private IServiceProvider Services { get; set; } = null!;
    [Inject] private StoreEvents Events { get; set; } = null!;
    [Inject] private LocService Loc { get; set; } = null!;
    [Inject] private IPlanTimeStore Store { get; set; } = null!;
    [Inject] private AuthState State { get; set; } = null!;

    /// <summary>
    /// Document id; a new value resets the tab and dialog flags and reloads in OnParametersSet.
    /// </summary>
    [Parameter] public Guid Id { get; set; }

    /// <summary>Header strip with back button, title and media button.</summary>
    [Parameter] public bool ShowHead { get; set; } = true;
    /// <summary>
    /// Controls the media tab in Tabs, the media button in the header strip, and the final media
    /// branch of the tab content.
    /// </summary>
    [Parameter] public bool ShowMedia { get; set; } = true;

    /// <summary>Injected take-over dialog: (document, source, on-add, on-close).</summary>
    [Parameter] public RenderFragment<PlanTimeTakeOverSlot>? TakeOverDialog { get; set; }

    /// <summary>Injected points table: (document, on-add, on-edit, on-remove, take-over, paste, remove-many, formula).</summary>
    [Parameter] public RenderFragment<PlanTimePointsSlot>? PointsTable { get; set; }

    /// <summary>Injected planning table: (document).</summary>
    [Parameter] public RenderFragment<PlanTimePlanningTableSlot>? PlanningTable { get; set; }

    /// <summary>
    /// Passed to BackButton both in the not-found view and in the header strip.
    /// </summary>
    [Parameter] public string BackHref { get; set; } = null!;

    /// <summary>
    /// Only tab clicks and an Id change set this. A value outside the first four keys renders the
    /// gallery only while ShowMedia is true, and nothing otherwise.
    /// </summary>
    private string _tab = "header";
    private IEnumerable<string> Tabs => ShowMedia
        ? ["header", "points", "relationship", "planning", "media"]
        : ["header", "points", "relationship", "planning"];

    /// <summary>
    /// Maps a tab key to its localisation key; every value not named falls through to the gallery
    /// key, which is how "media" is labelled.
    /// </summary>
    private static string TabKey(string tab) => tab switch
    {
        "header" => "plantime.tabHeader",
        "points" => "plantime.tabPoints",
        "relationship" => "plantime.tabRelationship",
        "planning" => "plantime.tabPlanning",
        _ => "media.gallery",
    };

    /// <summary>
    /// The loaded document; null means it was not found or the Plan Time module is off for the
    /// current user, and renders the not-found view.
    /// </summary>
    private PlanTimeDocument? _d;
    /// <summary>
    /// Remembers which Id was last loaded so OnParametersSet skips reloading when parameters are
    /// set again for the same document.
    /// </summary>
    private Guid _loadedId;
    private RefreshGate? _gate;
    /// <summary>
    /// When null, the points table gets CanTakeOver false and the take-over dialog is never
    /// rendered.
    /// </summary>
    private IZ2StudySource? _source;
    private IMasterDataStore? _master;
    /// <summary>
    /// Dialog flags; both also feed the gate's condition, which is false while either dialog is
    /// open.
    /// </summary>
    private bool _takeOver;
    private bool _paste;

    /// <summary>
    /// Options for the standard-task select: active entries, plus the currently selected entry even
    /// if inactive, so an existing choice still appears. Empty when the store is missing, throws,
    /// or returns null.
    /// </summary>
    private IEnumerable<MasterEntry> StandardTasks
    {
        get
        {
            MasterData? all = null;
            // A failing catalogue is swallowed and yields an empty option list rather than
            // breaking the render.
            try { all = _master?.GetMasterData(); } catch { /* catalogue unavailable */ }
            return all?.Values(MasterRegistry.StandardTask)
                .Where(e => e.Active || e.Id == _d?.Header.StandardTaskId)
                ?? [];
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers here (0–7) are separate from the main layout's, since the two branches
        // never render together.
        if (_d == null)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "mma-container");
            builder.OpenComponent<BackButton>(2);
            builder.AddComponentParameter(3, "Label", Loc["plantime.back"]);
            builder.AddComponentParameter(4, "Href", BackHref);
            builder.CloseComponent();
            builder.OpenElement(5, "p");
            builder.AddAttribute(6, "class", "plantime-notfound");
            builder.AddContent(7, Loc["plantime.notFound"]);
            builder.CloseElement();
            builder.CloseElement();
            return;
        }

        // Sequence numbers are fixed per code position; inside loops every iteration reuses the
        // same numbers, which the diff tolerates.
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "sdd-shell plantime-shell");

        if (ShowHead)
        {
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "plantime-head");
            builder.OpenComponent<BackButton>(14);
            builder.AddComponentParameter(15, "Label", Loc["plantime.back"]);
            builder.AddComponentParameter(16, "Href", BackHref);
            builder.CloseComponent();
            builder.OpenElement(17, "h2");
            builder.AddAttribute(18, "class", "plantime-title");
            builder.AddContent(19, _d.Name);
            builder.CloseElement();
            if (ShowMedia)
            {
                builder.OpenComponent<MediaButton>(20);
                builder.AddComponentParameter(21, "Method", MediaMethod.PlanTime);
                builder.AddComponentParameter(22, "AnalysisId", Id);
                builder.CloseComponent();
            }
            builder.CloseElement();
        }

        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "mma-chip-row plantime-tabs");
        builder.AddAttribute(32, "role", "tablist");
        foreach (string tab in Tabs)
        {
            // The click lambda captures t and sets _tab; because the callback's receiver is this
            // component, it re-renders afterwards.
            string t = tab;
            builder.OpenElement(33, "button");
            builder.AddAttribute(34, "type", "button");
            builder.AddAttribute(35, "role", "tab");
            builder.AddAttribute(36, "data-tab", t);
            builder.AddAttribute(37, "aria-selected", _tab == t ? "true" : "false");
            // Inactive tabs get a trailing space in the class string; only the active one gets
            // "active".
            builder.AddAttribute(38, "class", "mma-chip plantime-tab " + (_tab == t ? "active" : ""));
            builder.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _tab = t; }));
            builder.AddContent(40, Loc[TabKey(t)]);
            builder.CloseElement();
        }
        builder.CloseElement();

        if (_tab == "header")
        {
            builder.OpenElement(50, "div");
            builder.AddAttribute(51, "class", "mma-card plantime-form");

            builder.OpenElement(52, "label");
            builder.AddAttribute(53, "class", "plantime-field plantime-field-wide");
            builder.OpenElement(54, "span");
            builder.AddContent(55, Loc["plantime.name"]);
            builder.CloseElement();
            builder.OpenElement(56, "input");
            builder.AddAttribute(57, "id", "plantime-name");
            builder.AddAttribute(58, "class", "mma-input");
            // Value, change binder and SetUpdatesAttributeName together reproduce @bind, so the
            // typed string reaches OnName on change.
            builder.AddAttribute(59, "value", BindConverter.FormatValue(_d.Name));
            builder.AddAttribute(60, "onchange", EventCallback.Factory.CreateBinder(this, OnName, _d.Name));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(61, "label");
            builder.AddAttribute(62, "class", "plantime-field plantime-field-wide");
            builder.OpenElement(63, "span");
            builder.AddContent(64, Loc["plantime.header.description"]);
            builder.CloseElement();
            builder.OpenElement(65, "textarea");
            builder.AddAttribute(66, "id", "plantime-h-description");
            builder.AddAttribute(67, "class", "mma-input plantime-area");
            builder.AddAttribute(68, "rows", "3");
            builder.AddAttribute(69, "value", BindConverter.FormatValue(_d.Header.Description));
            // Null becomes empty and the text is trimmed; unlike the name, an empty description is
            // stored.
            builder.AddAttribute(70, "onchange", EventCallback.Factory.CreateBinder(this,
                (string v) => Edit(d => d.Header.Description = (v ?? "").Trim()),
                _d.Header.Description));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(71, "label");
            builder.AddAttribute(72, "class", "plantime-field");
            builder.OpenElement(73, "span");
            builder.AddContent(74, Loc["plantime.header.standardTask"]);
            builder.CloseElement();
            builder.OpenElement(75, "select");
            builder.AddAttribute(76, "id", "plantime-h-task");
            builder.AddAttribute(77, "class", "mma-input");
            // A null task id becomes "", which selects the empty-valued "none" option below.
            string task = _d.Header.StandardTaskId?.ToString() ?? "";
            builder.AddAttribute(78, "value", BindConverter.FormatValue(task));
            builder.AddAttribute(79, "onchange", EventCallback.Factory.CreateBinder(this,
                (string v) => Edit(d => d.Header.StandardTaskId = Guid.TryParse(v, out Guid id) ? id : null),
                task));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(80, "option");
            builder.AddAttribute(81, "value");
            builder.AddContent(82, Loc["plantime.header.standardTaskNone"]);
            builder.CloseElement();
            foreach (MasterEntry entry in StandardTasks)
            {
                builder.OpenElement(83, "option");
                builder.AddAttribute(84, "value", entry.Id);
                builder.AddContent(85, entry.Name);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(86, "label");
            builder.AddAttribute(87, "class", "plantime-field");
            builder.OpenElement(88, "span");
            builder.AddContent(89, Loc["plantime.header.unit"]);
            builder.CloseElement();
            builder.OpenElement(90, "select");
            builder.AddAttribute(91, "id", "plantime-h-unit");
            builder.AddAttribute(92, "class", "mma-input");
            // The unit travels as the enum member name; a value that does not parse falls back to
            // default(Z2TimeUnit).
            string unit = _d.Header.DisplayUnit.ToString();
            builder.AddAttribute(93, "value", BindConverter.FormatValue(unit));
            builder.AddAttribute(94, "onchange", EventCallback.Factory.CreateBinder(this,
                (string v) => Edit(d => d.Header.DisplayUnit = Enum.TryParse(v, out Z2TimeUnit u) ? u : default),
                unit));
            builder.SetUpdatesAttributeName("value");
            // One option per enum member, labelled through the key "plantime.unit." plus the
            // member name.
            foreach (Z2TimeUnit m in Enum.GetValues<Z2TimeUnit>())
            {
                builder.OpenElement(95, "option");
                builder.AddAttribute(96, "value", m);
                builder.AddContent(97, Loc[$"plantime.unit.{m}"]);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();

            builder.OpenElement(100, "div");
            builder.AddAttribute(101, "class", "mma-card");
            // Parameters list under the header form; OnAdd adds a parameter with an empty name,
            // and OnEdit and OnRemove go through Edit.
            builder.OpenComponent<PlanTimeParameters>(102);
            builder.AddComponentParameter(103, "Doc", _d);
            builder.AddComponentParameter(104, "OnAdd", EventCallback.Factory.Create(this, () => Edit(d => d.AddParameter(""))));
            builder.AddComponentParameter(105, "OnEdit", EventCallback.Factory.Create<(Guid, Action<PlanTimeParameter>)>(this, EditParameter));
            builder.AddComponentParameter(106, "OnRemove", EventCallback.Factory.Create<Guid>(this, id => Edit(d => d.RemoveParameter(id))));
            builder.CloseComponent();
            builder.CloseElement();
        }
        else if (_tab == "points")
        {
            // Built once and shared by the custom PointsTable slot and the default PlanTimePoints
            // component, so both get identical behaviour.
            EventCallback onAdd = EventCallback.Factory.Create(this, () => Edit(d => d.AddPoint()));
            EventCallback<(Guid, Action<PlanTimePoint>)> onEdit = EventCallback.Factory.Create<(Guid, Action<PlanTimePoint>)>(this, EditPoint);
            EventCallback<Guid> onRemove = EventCallback.Factory.Create<Guid>(this, id => Edit(d => d.RemovePoint(id)));
            // Take-over and paste only raise flags; their dialogs appear further down on the
            // render that follows.
            EventCallback onTakeOver = EventCallback.Factory.Create(this, () => { _takeOver = true; });
            EventCallback onPaste = EventCallback.Factory.Create(this, () => { _paste = true; });
            EventCallback<IReadOnlyList<Guid>> onRemoveMany = EventCallback.Factory.Create<IReadOnlyList<Guid>>(this, RemoveMany);
            EventCallback<(Guid, string)> onFormula = EventCallback.Factory.Create<(Guid, string)>(this, SetFormula);

            builder.OpenElement(110, "div");
            builder.AddAttribute(111, "class", "mma-card");
            if (PointsTable != null)
            {
                // The slot receives CanTakeOver as _source != null, the same flag the default
                // component gets.
                builder.AddContent(112, PointsTable(new PlanTimePointsSlot(
                    _d, onAdd, onEdit, onRemove, _source != null, onTakeOver, onPaste, onRemoveMany, onFormula)));
            }
            else
            {
                builder.OpenComponent<PlanTimePoints>(113);
                builder.AddComponentParameter(114, "Doc", _d);
                builder.AddComponentParameter(115, "OnAdd", onAdd);
                builder.AddComponentParameter(116, "OnEdit", onEdit);
                builder.AddComponentParameter(117, "OnRemove", onRemove);
                builder.AddComponentParameter(118, "CanTakeOver", _source != null);
                builder.AddComponentParameter(119, "OnTakeOver", onTakeOver);
                builder.AddComponentParameter(120, "OnPaste", onPaste);
                builder.AddComponentParameter(121, "OnRemoveMany", onRemoveMany);
                builder.AddComponentParameter(122, "OnFormula", onFormula);
                builder.CloseComponent();
            }
            builder.CloseElement();
        }
        else if (_tab == "relationship")
        {
            builder.OpenElement(130, "div");
            builder.AddAttribute(131, "class", "mma-card");
            builder.OpenComponent<PlanTimeRelationshipTab>(132);
            builder.AddComponentParameter(133, "Doc", _d);
            // A relationship choice replaces the document's Choice through Edit on a freshly
            // fetched copy.
            builder.AddComponentParameter(134, "OnChoose", EventCallback.Factory.Create<PlanTimeChoice>(this, c => Edit(d => d.Choice = c)));
            builder.CloseComponent();
            builder.CloseElement();
        }
        else if (_tab == "planning")
        {
            builder.OpenElement(140, "div");
            builder.AddAttribute(141, "class", "mma-card");
            builder.OpenComponent<PlanTimePlanningTab>(142);
            builder.AddComponentParameter(143, "Doc", _d);
            // The planning tab hands back an action, applied to the Planning of the re-fetched
            // document rather than the displayed one.
            builder.AddComponentParameter(144, "OnEdit", EventCallback.Factory.Create<Action<PlanTimePlanning>>(this, change => Edit(d => change(d.Planning))));
            builder.AddComponentParameter(145, "Table", PlanningTable);
            builder.CloseComponent();
            builder.CloseElement();
        }
        else if (ShowMedia)
        {
            builder.OpenElement(150, "div");
            builder.AddAttribute(151, "class", "mma-card");
            builder.OpenComponent<MediaGallery>(152);
            builder.AddComponentParameter(153, "Method", MediaMethod.PlanTime);
            builder.AddComponentParameter(154, "AnalysisId", Id);
            builder.CloseComponent();
            builder.CloseElement();
        }

        // The paste dialog sits outside the tab content, so it stays open if the user switches
        // tabs; AddPasted or OnClose clears the flag.
        if (_paste)
        {
            builder.OpenComponent<PlanTimePasteDialog>(160);
            builder.AddComponentParameter(161, "Doc", _d);
            builder.AddComponentParameter(162, "OnAdd", EventCallback.Factory.Create<List<PlanTimePoint>>(this, AddPasted));
            builder.AddComponentParameter(163, "OnClose", EventCallback.Factory.Create(this, () => { _paste = false; }));
            builder.CloseComponent();
        }

        // Needs both the flag and a resolved source; the pattern copies _source into a local
        // passed to the dialog.
        if (_takeOver && _source is { } source)
        {
            EventCallback<PlanTimeTakeOverResult> onTakenOver = EventCallback.Factory.Create<PlanTimeTakeOverResult>(this, AddTakenOver);
            EventCallback onClose = EventCallback.Factory.Create(this, () => { _takeOver = false; });
            if (TakeOverDialog != null)
            {
                builder.AddContent(170, TakeOverDialog(new PlanTimeTakeOverSlot(_d, source, onTakenOver, onClose)));
            }
            else
            {
                builder.OpenComponent<PlanTimeTakeOverDialog>(171);
                builder.AddComponentParameter(172, "Doc", _d);
                builder.AddComponentParameter(173, "Source", source);
                builder.AddComponentParameter(174, "OnAdd", onTakenOver);
                builder.AddComponentParameter(175, "OnClose", onClose);
                builder.CloseComponent();
            }
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Subscribes to language changes, resolves the optional services, and creates the refresh
    /// gate.
    /// </summary>
    protected override void OnInitialized()
    {
        Loc.Changed += OnLocChanged;
        _source = Services.GetService(typeof(IZ2StudySource)) as IZ2StudySource;
        _master = Services.GetService(typeof(IMasterDataStore)) as IMasterDataStore;
        // The gate gets the event hub, a getter for the current Id, a condition false while a
        // dialog is open, and a reload callback. InvokeAsync runs Load and StateHasChanged on the
        // renderer's dispatcher.
        _gate = new RefreshGate(Events, () => Id, () => !_takeOver && !_paste, () =>
            InvokeAsync(() =>
            {
                Load();
                StateHasChanged();
            }));
    }

    /// <summary>
    /// Returns early only when the same Id is already loaded; with _d null, every parameter set
    /// tries loading again.
    /// </summary>
    protected override void OnParametersSet()
    {
        if (_loadedId == Id && _d != null)
        {
            return;
        }

        _loadedId = Id;
        _tab = "header";
        _paste = false;
        _takeOver = false;
        Load();
    }

    /// <summary>
    /// Tells the gate after every render, first or not.
    /// </summary>
    protected override void OnAfterRender(bool firstRender) => _gate?.NotifyQuiescent();

    private void Load() => _d = Fetch();

    /// <summary>
    /// Null when the Plan Time module is disabled for the current user; otherwise whatever the
    /// store returns for Id, possibly null.
    /// </summary>
    private PlanTimeDocument? Fetch() =>
        !ModuleAccess.IsEnabled(State.CurrentUser, TenantModules.PlanTime)
            ? null
            : Store.GetDocument(Id);

    /// <summary>
    /// Applies a document mutation: re-reads the current stored document
    /// (never the instance captured at load), applies the change, saves,
    /// and renders it.
    /// </summary>
    private void Edit(Action<PlanTimeDocument> change)
    {
        // With no document shown, edits are ignored, so a callback cannot act on a missing
        // document.
        if (_d == null)
        {
            return;
        }

        // If the document has vanished from the store or access was withdrawn, the view switches
        // to not-found and the change is dropped.
        PlanTimeDocument? doc = Fetch();
        if (doc == null)
        {
            _d = null;
            return;
        }

        // Changes made elsewhere since the last load are kept, because the change applies to the
        // freshly fetched copy before saving.
        change(doc);
        Store.Save(doc);
        _d = doc;
    }

    /// <summary>Applies a Z2 take-over result to the current document.</summary>
    private void AddTakenOver(PlanTimeTakeOverResult r)
    {
        // New parameters are created first, and remap records study parameter id → new document
        // parameter id. Symbols go through FreeSymbolOrEmpty. They are added even when every point
        // is later skipped.
        Edit(d =>
        {
            var remap = new Dictionary<Guid, Guid>();
            foreach (PlanTimeTakeOverNewParameter p in r.NewParameters)
            {
                PlanTimeParameter created = d.AddParameter(p.Name);
                created.Unit = p.Unit;
                created.Symbol = d.FreeSymbolOrEmpty(p.Symbol);
                remap[p.StudyParameterId] = created.Id;
            }

            foreach (PlanTimePoint pt in r.Points)
            {
                // A point whose origin (analysis, section, cycle) the document already has is
                // skipped, so taking over the same cycle twice adds it once.
                if (pt.Origin is { } o && d.HasOrigin(o.AnalysisId, o.SectionId, o.CycleNumber))
                {
                    continue;
                }

                // Value keys are rewritten through remap; for example Values {S1: 2.5} with S1 →
                // P7 becomes {P7: 2.5}, while keys not in remap stay unchanged.
                foreach ((Guid study, Guid pp) in remap)
                {
                    if (pt.Values.Remove(study, out double v))
                    {
                        pt.Values[pp] = v;
                    }
                }

                d.Points.Add(pt);
            }
        });
        // Closed after Edit returns, even when Edit dropped the change because the document was
        // missing.
        _takeOver = false;
    }

    /// <summary>
    /// Passes the id and expression to the document's SetFormula inside Edit, so the change is
    /// saved with the rest.
    /// </summary>
    private void SetFormula((Guid Id, string Expression) e) => Edit(d => d.SetFormula(e.Id, e.Expression));

    // Bulk row removal from the points grid.
    private void RemoveMany(IReadOnlyList<Guid> ids) => Edit(d => d.RemovePoints(ids));

    /// <summary>
    /// Pasted points are appended as given, with no origin check, unlike take-over; the dialog
    /// closes afterwards.
    /// </summary>
    private void AddPasted(List<PlanTimePoint> points)
    {
        Edit(d => d.Points.AddRange(points));
        _paste = false;
    }

    /// <summary>
    /// Looks up the parameter in the re-fetched document; for an unknown id nothing changes, but
    /// the document is still saved.
    /// </summary>
    private void EditParameter((Guid Id, Action<PlanTimeParameter> Change) e) => Edit(d =>
    {
        PlanTimeParameter? p = d.Parameters.FirstOrDefault(p => p.Id == e.Id);
        if (p != null)
        {
            e.Change(p);
        }
    });

    /// <summary>
    /// Same lookup for points: the change runs only on a matching point, and the save happens
    /// either way.
    /// </summary>
    private void EditPoint((Guid Id, Action<PlanTimePoint> Change) e) => Edit(d =>
    {
        PlanTimePoint? pt = d.Points.FirstOrDefault(pt => pt.Id == e.Id);
        if (pt != null)
        {
            e.Change(pt);
        }
    });

    private void OnName(string value)
    {
        // Trimmed; an empty name keeps the old one.
        string name = (value ?? "").Trim();
        if (name.Length == 0)
        {
            return;
        }

        Edit(d => d.Name = name);
    }

    /// <summary>
    /// Re-renders with the new language's strings; InvokeAsync keeps the render on the dispatcher
    /// whichever thread raised the event.
    /// </summary>
    private void OnLocChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Removes the handler so the localisation service no longer holds this component, then
    /// disposes the gate.
    /// </summary>
    public void Dispose()
    {
        Loc.Changed -= OnLocChanged;
        _gate?.Dispose();
    }
}
