/*
 * Holds the state and injected services of the Z2 analysis view: display options, computed
 * results, parameter lists and section-editing buffers. The grid's section save handler writes an
 * edited or new section to the store. It keys every later store call on the resolved section id,
 * then hands off to AfterAction. Dispose unhooks the localisation event and releases the gate, the
 * locked tap and the JS module.
 */
using DevExpress.Blazor;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using CyteMex.UI.Services;
using CyteMex.UI.Services.Demo;
using Soltelix.Core.Categories;
using Soltelix.Core.Z2;
using CyteMex.Sync;
using Soltelix.Core;
using System.Linq;

namespace CyteMex.UI.Components;

public partial class Z2AnalysisView : ComponentBase, IDisposable
{
    [Inject] private Z2LiveRecordings Live { get; set; } = null!;
    [Inject] private IZ2CheckpointStore Checkpoints { get; set; } = null!;
    [Inject] private IMonotonicClock Monotonic { get; set; } = null!;
    [Inject] private IServiceProvider Services { get; set; } = null!;
    [Inject] private StoreEvents Events { get; set; } = null!;
    [Inject] private MediaService Media { get; set; } = null!;
    [Inject] private DemoTourState Tour { get; set; } = null!;
    [Inject] private ILogger<Z2AnalysisView> Logger { get; set; } = null!;
    [Inject] private IDemoActivityLogger ActLog { get; set; } = null!;
    [Inject] private DemoLimits Limits { get; set; } = null!;
    [Inject] private BusyService Busy { get; set; } = null!;
    [Inject] private LocService Loc { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private ICategoryStore CategoryStore { get; set; } = null!;
    [Inject] private ToastService Toast { get; set; } = null!;
    [Inject] private AuthState State { get; set; } = null!;
    [Inject] private IZ2Store Store { get; set; } = null!;

    private CategoryCatalog _catalog = new();
    private Z2FormModel _formModel = new([], [], 0, []);
    private IReadOnlyList<Z2SegmentRow> _segments = [];
    private Dictionary<Guid, double> _tiById = [];
    private bool _bySection = true;
    private IReadOnlyList<Z2SectionResult> _sectionResults = [];
    private IReadOnlyList<Z2CategoryResult> _categoryResults = [];
    private string _newSectionName = "";

    private List<Z2Parameter> _segParams = [];
    private List<Z2Parameter> _segParamsBefore = [];

    /// <summary>
    /// Fixed set of category dimensions; the section save loop writes one tag per entry, so adding
    /// a dimension here makes it persisted on every section save.
    /// </summary>
    private static readonly CategoryDimension[] _availableDims =
        [CategoryDimension.M, CategoryDimension.B, CategoryDimension.A, CategoryDimension.V];

    private static readonly Z2TimeUnit[] _units =
        [Z2TimeUnit.Seconds, Z2TimeUnit.Minutes, Z2TimeUnit.Hours];

    /// <summary>
    /// Ten hex colours for flow series.
    /// </summary>
    private static readonly string[] _flowPalette =
        ["#e8622c", "#00897b", "#3949ab", "#6a1b9a", "#c62828", "#558b2f", "#00838f", "#ad1457", "#1565c0", "#ef6c00"];

    private int _decimals = 2;
    private bool _showTi = true;
    private double _targetEps = 5;
    private double _studyTargetEps = 5;
    private Dictionary<Guid, double> _tiTotals = [];
    private string _flowView = "timeline";
    private string _ganttY = "cikel";
    private string _ganttX = "cas";
    private double _autoZoom = 1.0;
    private string _chartType = "bar";
    private string _secMetric = "normal";
    private string _catMetric = "cas";
    private bool _paramCarryForward = true;
    private double _nextQty = 1;
    private List<Z2Parameter> _editParams = [];
    // Sada parametrů před editací sekce — OnSectionEditSaving ji spolu s _editParams předá do Z2SectionParameterEdit.Apply.
    private List<Z2Parameter> _editParamsBefore = [];

    private void OnSectionEditSaving(GridEditModelSavingEventArgs e)
    {
        // Without a loaded analysis there is no analysis id to write under, so the edit is dropped
        // without touching the store.
        if (_analysis is null)
            return;

        var model = (Z2Section)e.EditModel;
        // A model whose id matches no existing section is new. AddSection creates it and its
        // returned id replaces model.Id, so the store calls below act on the created section. An
        // existing section keeps its own id.
        var sectionId = _analysis.Sections.All(s => s.Id != model.Id)
            ? Store.AddSection(_analysis.Id, model.Name).Id
            : model.Id;

        // The name goes through UpdateSection even for a new section, so both the new and existing
        // paths end in the same state.
        Store.UpdateSection(_analysis.Id, sectionId, model.Name, model.MeasurementPoint, model.DefaultQuantity);
        Store.SetSectionDefaults(_analysis.Id, sectionId, model.DefaultRating, model.DefaultQuantity);
        Store.SetSectionTargetEpsilon(_analysis.Id, sectionId, model.TargetEpsilon);
        // Every dimension is written. A dimension missing from CategoryTags gets the default value
        // of the tag type, not a skipped call.
        foreach (var dim in _availableDims)
            Store.SetSectionTag(_analysis.Id, sectionId, dim, model.CategoryTags.GetValueOrDefault(dim));

        // The before and after parameter lists go together so Apply can work from the difference.
        // With ParamsOn false, parameter edits are not saved.
        if (ParamsOn)
            Z2SectionParameterEdit.Apply(Store, _analysis.Id, sectionId, _editParamsBefore, _editParams);

        AfterAction(false);
    }

    /// <summary>
    /// InvokeAsync routes the re-render through the component's dispatcher, so the handler works
    /// whichever thread raises Loc.Changed. The returned task is discarded.
    /// </summary>
    private void OnLocChanged() => _ = InvokeAsync(StateHasChanged);

    public void Dispose()
    {
        // Unsubscribing stops the localisation service from keeping a reference to this component
        // and calling StateHasChanged after disposal.
        Loc.Changed -= OnLocChanged;
        _gate?.Dispose();
        CancelLockedTap();
        // Dispose is synchronous, so the module's async disposal is started and its task discarded
        // rather than awaited.
        if (_jsModule is not null)
            _ = _jsModule.DisposeAsync();
    }
}
