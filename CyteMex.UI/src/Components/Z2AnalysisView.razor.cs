/*
 * Holds the state of a Blazor component that works with a Z2 analysis: the analysis, its recording
 * session and clock, the active tab and category dimension, grid time unit, selection and
 * pending-delete state, fixed print layout widths and preference key names, with disposal
 * supported through IDisposable.
 */
using DevExpress.Blazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Soltelix.Core.Categories;
using Soltelix.Core.Z2;
using CyteMex.Sync;
using CyteMex.UI.Services;

namespace CyteMex.UI.Components;

public partial class Z2AnalysisView : ComponentBase, IDisposable
{
    Z2Analysis? _analysis;
    IZ2ExcelExporter? _excelExporter;
    Z2RecordingSession? _session;
    private int _activeTabIndex;
    CategoryDimension _selectedDim;
    double _cycleTimeSeconds;
    double _overallEpsilon;
    Z2RecordingClock? _clock;
    double _interruptionStartHm;
    Z2Section? _editingSection = null;

    Guid? _lastClickRecordedId;
    bool _showDataPrompt;
    bool _dataUnlocked;

    /// <summary>
    /// A window of 350 milliseconds, used together with the nullable timer below.
    /// </summary>
    const int DoubleTapWindowMs = 350;
    System.Timers.Timer? _lockedTap;
    Guid? _dragSectionId;

    Z2TimeUnit _gridUnit = Z2TimeUnit.Seconds;

    /// <summary>
    /// Each of these constants is a distinct string key, all sharing the "z2." prefix.
    /// </summary>
    const string DecimalsKey = "z2.avgDecimals";
    const string ShowTiKey = "z2.showTi";
    const string TargetEpsKey = "z2.targetEps";
    const string StudyTargetEpsKey = "z2.studyTargetEps";
    const string GridUnitKey = "z2.gridUnit";

    ElementReference _wrapRef;
    IJSObjectReference? _jsModule;
    bool _scrollPending;
    bool _exportOpen;

    /// <summary>
    /// Fifteen cycle columns per printed page; the Pw constants that follow are fixed integer
    /// widths.
    /// </summary>
    const int PrintCyclesPerPage = 15;
    const int PwSt = 34;
    const int PwName = 150;
    const int PwKol = 38;
    const int PwZy = 28;
    const int PwCyc = 40;
    const int PwSum = 48;
    const int PwAvg = 50;
    const int PwT = 46;

    RefreshGate? _gate;

    Z2SectionResult? _selectedResultItem = null;
    bool _takenOverToastShown = false;
    bool _qtyToNext = false;
    bool _showBackPrompt = false;
    /// <summary>
    /// These three fields describe one pending deletion together: an id, whether it has data, and a
    /// count of parameter values.
    /// </summary>
    private Guid? _pendingDeleteId;
    private bool _pendingDeleteHasData;
    private int _pendingDeleteParamValues;
    DxGrid _odsekiGrid;
}
