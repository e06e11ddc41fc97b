using DevExpress.Blazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using CyteMex.Data;
using CyteMex.UI.Services;
using Soltelix.Core.Categories;
using Soltelix.Core.Sdd;

namespace CyteMex.UI.Components
{
    [Route("/sdd/{Id:guid}")]
    public partial class SddAnalysisView : ComponentBase, IDisposable
    {
        // Loaded analysis and the system currently shown.
        private SddAnalysis? _analysis;
        private SddSystem? _activeSystem;

        // Wall-clock tick for the recording Duration display.
        private System.Threading.Timer? _clock;
        /// <summary>
        /// Set on dispose so the timer callback stops touching the component after teardown.
        /// </summary>
        private bool _disposed;

        // ---------------------------------------------------------------
        // View state
        // ---------------------------------------------------------------

        // Active tab.
        private int _activeTabIndex;
        // Work Element vs Work Content toggle for the program section.
        private bool _useL;
        private CategoryDimension _selectedDim;           // Station/Equipment grouping
        /// <summary>
        /// Records which analysis or system the grouping dimension was last defaulted for, so a
        /// choice the user made is not overwritten by the default again.
        /// </summary>
        private Guid? _dimDefaultedFor;                   // dim we last defaulted
        private int? _selectedIndex;                      // selected row in the Eventlog
        private SddSystemKind? _newSystemKind;

        // Debounces category refreshes.
        private RefreshGate? _gate;

        // ---------------------------------------------------------------
        // Timeline state: Workplace / Gantt.
        // ---------------------------------------------------------------
        private Guid? _focusedSystemId;        // SDD system scoped to the timelines
        /// <summary>
        /// Holds the system to focus until the next refresh applies it, then it is cleared.
        /// </summary>
        private Guid? _focusStationPending;    // system to focus on next refresh
        private bool _timelineView;            // master visibility of the Timeline list
        private bool _ganttView;               // master visibility of the Gantt band
        private CategoryDimension? _tlDim;     // Station/Equipment/none colouring

        // ---------------------------------------------------------------
        // Eventlog grid.
        // ---------------------------------------------------------------
        private IGrid? _grid;
        private ElementReference _gridWrap;
        private DotNetObjectReference<SddAnalysisView>? _dotNetRef;
        private IJSObjectReference? _jsModule;
        /// <summary>
        /// Each flag guards a one-time attach of the JS handlers, so they are not attached again on
        /// every render.
        /// </summary>
        private bool _rowNavAttached;
        private bool _hotkeysAttached;
        // Outer tab container.
        private ElementReference _tabsWrap;

        // Delete-confirm state for a system.
        private Guid? _pendingDeleteSystemId;
        private bool _focusDeleteConfirmPending;
        private ElementReference _deleteConfirmBtn;

        // ---------------------------------------------------------------
        // Insert Duration / Release modal.
        // ---------------------------------------------------------------
        private bool _durationInsertOpen;
        // Anchor event captured when the Insert-Duration dialog opens;
        // null when the dialog is closed.
        private SddEvent? _durationAnchor;
        /// <summary>
        /// The pending flags mark that a button or row should get focus once the element is
        /// rendered, since an element reference cannot be focused before then.
        /// </summary>
        private bool _focusDurationConfirmPending;
        private ElementReference _durationConfirmBtn;

        // Post-action focus targets.
        private int? _focusRowPending;
        private int? _highlightRowPending;
        private Guid? _lastEventId;

        // Stable key for the Eventlog grid's saved column layout.
        private const string EventLogGridKey = "sdd-eventlog-v7";
        /// <summary>
        /// Tracks whether the saved Eventlog column layout has been applied to the grid yet.
        /// </summary>
        private bool _gridLayoutLoaded;

        /// <summary>
        /// Undo and Redo each have their own dropdown, and each flag tracks only its own menu.
        /// </summary>
        private bool _undoMenuOpen, _redoMenuOpen;          // History dropdown open/closed

        // Recording time cell.
        private bool _recordingTimeEdited;   // the value is the user's, not the start cursor
        private ElementReference _recordInputRef;

        // Entered-time problem on the active system.
        private Guid? _timeInvalidRowId;

        // Recycle-bin modal.
        private bool _recycleOpen;
        // Two-step Clear-all confirm, in-modal.
        private bool _confirmClearBin;

        // ---------------------------------------------------------------
        // Eventlog row selection.
        // ---------------------------------------------------------------
        private int? _selectionAnchor;

        // Column-Set pane.
        private bool _paneColsOpen;
        private bool _paneColDate, _paneColConn, _paneColDur, _paneColExcl;
        /// <summary>
        /// Columns M, B, A and V are shown by default, while the other pane columns start hidden.
        /// </summary>
        private bool _paneColM = true, _paneColB = true, _paneColA = true, _paneColV = true;
        private bool _paneColCustom;

        // Sort applied to the Palette list.
        private PaletteSort _paletteSort;

        // Rename / delete targets.
        private Guid? _renameSystemId;
        private Guid? _deleteSystemId;
        private Guid? _renameActId;
        private Guid? _deleteActId;
    }
}
