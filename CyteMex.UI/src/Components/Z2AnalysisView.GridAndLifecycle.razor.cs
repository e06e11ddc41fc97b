/*
 * Drives the section grid of a time-study analysis and the component's lifecycle. A single tap on
 * a row goes through the recording session, a double tap opens the section editor, and a lock gate
 * guards analyses that already hold measurements. Drag-to-reorder, display units and the epsilon
 * targets are handled here, with the display settings saved to browser localStorage. OnInitialized
 * loads the analysis and creates the clock and session. OnAfterRenderAsync loads the JS module and
 * the saved settings. Refresh reloads the analysis from Store and rebuilds every derived table
 * that the markup reads.
 */
using System.Timers;
using DevExpress.Blazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using CyteMex.UI.Services;
using Soltelix.Core.Z2;

namespace CyteMex.UI.Components;

public partial class Z2AnalysisView : ComponentBase, IDisposable
{
    [Parameter] public Guid Id { get; set; }


    private static string UnitLabel(Z2TimeUnit u) => u switch
    {
        Z2TimeUnit.Hm => "HM",
        Z2TimeUnit.Seconds => "s",
        Z2TimeUnit.Minutes => "min",
        Z2TimeUnit.Hours => "h",
        _ => ""
    };

    /// <summary>
    /// Joins the CSS classes into one string, so a selected row in a stopped session gets
    /// "z2-tap-row z2-row-sel z2-tap-off".
    /// </summary>
    private string SectionRowCss(Z2Section s) =>
        "z2-tap-row" +
        (_session.SelectedSectionId == s.Id ? " z2-row-sel" : "") +
        (_session.Stopped ? " z2-tap-off" : "");

    /// <summary>
    /// Returns an empty string when there is no cell or no value for this parameter; a value is
    /// shown with up to two decimals, so 3.456 shows as "3.46" and 2.0 as "2".
    /// </summary>
    private static string ParameterText(Z2FormCell? cell, Z2Parameter p)
        => cell != null && cell.ParameterValues.TryGetValue(p.Id, out var v)
            ? v.ToString("0.##")
            : "";

    private string CycleColCss(int cycle) => cycle == _session.CurrentCycle ? "z2-col-cur" : "";

    /// <summary>
    /// The detail argument is the click count of the event, so a value of 2 or more means a double
    /// click. When locked, a single tap only arms a delayed data prompt, and a double tap cancels
    /// that prompt and opens the editor instead.
    /// </summary>
    private void OnRowClick(Guid sectionId, long detail)
    {
        if (IsLocked)
        {
            if (detail >= 2) { CancelLockedTap(); OpenSegmentEditor(sectionId); StateHasChanged(); }
            else ArmLockedTap();
            return;
        }
        if (detail >= 2)
        {
            // The first click of a double click already went through OnSection. If that click
            // recorded a measurement that still exists, it is undone, so a double click opens the
            // editor without leaving a stray measurement.
            if (_lastClickRecordedId is Guid ev
                && _analysis!.Measurements.Any(m => m.Id == ev))
                _session.Undo();
            _lastClickRecordedId = null;
            OpenSegmentEditor(sectionId);
            AfterAction();
            return;
        }

        // Comparing LastMeasurementId before and after OnSection shows whether this tap recorded
        // anything; only then is the id kept for a possible undo.
        var prevLast = _session.LastMeasurementId;
        OnSection(sectionId);
        _lastClickRecordedId = _session.LastMeasurementId != prevLast
            ? _session.LastMeasurementId : null;
        if (_qtyToNext && _lastClickRecordedId is not null)
        { _session.SetQuantity(_nextQty); AfterAction(); }
        // OnAfterRenderAsync reads this flag to scroll the cycle columns to the end.
        _scrollPending = true;
    }

    /// <summary>
    /// Reacts only to a double click. In a locked analysis it shows the data prompt instead. With 3
    /// sections, the new section and its name both use the number 4, its default quantity is 1, and
    /// its target epsilon is the current global target.
    /// </summary>
    private void OnPlusClick(long detail)
    {
        if (detail < 2 || _analysis is null) return;
        if (GateLocked()) return;
        var n = _analysis.Sections.Count;
        var s = Store.AddSection(_analysis.Id, Loc.F("z2.newSectionName", n + 1));
        Store.UpdateSection(_analysis.Id, s.Id, s.Name,
            Loc.F("z2.newMpName", n + 1), 1);
        Store.SetSectionTargetEpsilon(_analysis.Id, s.Id, _targetEps);
        // Refresh has to run before OpenSegmentEditor, because the editor looks the new section up
        // in the reloaded _analysis.
        Refresh();
        OpenSegmentEditor(s.Id);
        StateHasChanged();
    }

    /// <summary>
    /// Keeps two separate copies of the section's own parameters: _segParamsBefore as the snapshot
    /// and _segParams as the working list. Save passes both lists to Z2SectionParameterEdit.Apply.
    /// An unknown section id gives empty lists.
    /// </summary>
    private void OpenSegmentEditor(Guid sectionId)
    {
        _editingSection = _analysis?.Sections.FirstOrDefault(x => x.Id == sectionId);
        _segParamsBefore = _analysis is null || _editingSection is null
            ? []
            : Z2Parameters.ForSection(_analysis, sectionId)
                .Where(p => p.SectionId == sectionId).Select(CopyOf).ToList();
        _segParams = _segParamsBefore.Select(CopyOf).ToList();
        Z2ParameterSymbols.FillBlankSymbols(_segParams, LegacyLabels());
    }

    /// <summary>
    /// In a locked analysis only the name, the mp text and the parameters are saved; the old
    /// default quantity is kept and the target epsilon is left unchanged. In an unlocked analysis
    /// everything is saved. The editor is closed before the await so that the UI updates first.
    /// </summary>
    private async Task OnSaveSegment((string Name, string Mp, double Qty, double Eps) e)
    {
        if (_analysis is null || _editingSection is null) return;
        var id = _editingSection.Id;
        var oldQty = _editingSection.DefaultQuantity; 

        if (IsLocked)
        {
            Store.UpdateSection(_analysis.Id, id, e.Name, e.Mp, oldQty);
            if (ParamsOn)
                Z2SectionParameterEdit.Apply(Store, _analysis.Id, id, _segParamsBefore, _segParams);
            _editingSection = null;
            AfterAction();
            ShowToast(Loc["save.saved"]);
            return;
        }
        Store.UpdateSection(_analysis.Id, id, e.Name, e.Mp, e.Qty);
        Store.SetSectionTargetEpsilon(_analysis.Id, id, e.Eps);
        if (ParamsOn)
            Z2SectionParameterEdit.Apply(Store, _analysis.Id, id,
                _segParamsBefore, _segParams);
        _editingSection = null;
        AfterAction();
        ShowToast(Loc["save.saved"]);
        // The && short-circuits, so the browser confirm dialog appears only when the quantity
        // actually changed by more than 1e-9.
        bool useNewQty = Math.Abs(e.Qty - oldQty) > 1e-9
            && await JS.InvokeAsync<bool>("confirm", Loc["z2.useNewQtyConfirm"]);
        if (useNewQty)
        {
            _session.SetSectionDefaultQuantity(id, e.Qty);
            AfterAction();
        }
    }

    /// <summary>
    /// Clears the editor before handing the id to DeleteSectionClicked.
    /// </summary>
    private void OnDeleteFromEditor()
    {
        if (_editingSection is null) return;
        var id = _editingSection.Id;
        _editingSection = null;
        DeleteSectionClicked(id);
    }

    private void OnCancelEdit() { _editingSection = null; StateHasChanged(); }

    // ---------------- lock / data prompt ----------------

    private bool IsLocked => !_dataUnlocked && _analysis is { Measurements.Count: > 0 };

    /// <summary>
    /// Returns true, and raises the data prompt, when the analysis has measurements and has not
    /// been unlocked. Callers abort their action on true.
    /// </summary>
    private bool GateLocked()
    {
        if (!IsLocked) return false;
        _showDataPrompt = true;
        StateHasChanged();
        return true;
    }

    /// <summary>
    /// Starts a one-shot 350 ms timer; if no double tap cancels it in time, the data prompt opens.
    /// Elapsed runs off the render thread, so InvokeAsync marshals the work back.
    /// </summary>
    private void ArmLockedTap()
    {
        CancelLockedTap();
        var t = new System.Timers.Timer(350) { AutoReset = false };
        t.Elapsed += (_, _) => InvokeAsync(() =>
        {
            // A timer that was replaced or cancelled after it fired is ignored.
            if (!ReferenceEquals(_lockedTap, t)) return;
            CancelLockedTap();
            GateLocked();
        });
        _lockedTap = t;
        t.Start();
    }

    /// <summary>
    /// Does nothing when no timer is armed.
    /// </summary>
    private void CancelLockedTap()
    {
        _lockedTap?.Stop();
        _lockedTap?.Dispose();
        _lockedTap = null;
    }

    /// <summary>
    /// Resets the session and the clock, then marks the data as unlocked so that later taps are no
    /// longer gated.
    /// </summary>
    private void ClearAndStart()
    {
        _session.Reset();
        _clock.Reset();
        _dataUnlocked = true;
        _showDataPrompt = false;
        AfterAction();
    }

    private void CancelDataPrompt()
    {
        _showDataPrompt = false;
        StateHasChanged();
    }

    /// <summary>
    /// Duplicates the analysis without its data, under a prefixed name, and navigates to the copy.
    /// </summary>
    private void CreateCopyAndStart()
    {
        if (_analysis is null) return;
        var copy = Store.DuplicateAnalysis(_analysis.Id, includeData: false,
            newName: Loc.F("z2.copyPrefix", _analysis.Name));
        _showDataPrompt = false;
        Nav.NavigateTo($"/z2/{copy.Id}");
    }

    // ---------------- drag-to-reorder rows ----------------

    private void OnDragStart(Guid sectionId) => _dragSectionId = sectionId;
    /// <summary>
    /// Dropping with no drag in progress, or onto the row's own position, only clears the drag
    /// state.
    /// </summary>
    private void OnDrop(Guid targetSectionId)
    {
        if (_dragSectionId is not { } src || _analysis is null
            || src == targetSectionId) { _dragSectionId = null; return; }
        // Example with the order A,B,C,D: dragging D onto B removes D, finds B at index 1 and
        // gives A,D,B,C. Dragging A onto C gives B,A,C,D, so the dragged row lands before its
        // target. An unknown target appends the row at the end.
        var ids = _analysis.Sections.OrderBy(s => s.Order).Select(s => s.Id).ToList();
        ids.Remove(src);
        var idx = ids.IndexOf(targetSectionId);
        if (idx < 0) idx = ids.Count;
        ids.Insert(idx, src);
        Store.SetSectionOrder(_analysis.Id, ids);
        _dragSectionId = null;
        AfterAction();
    }

    // ---------------- Koeficienty tab: value in chosen unit ----------------

    private double InUnit(double seconds) => _gridUnit switch
    {
        Z2TimeUnit.Hm => Z2Time.HmFromSeconds(seconds),
        Z2TimeUnit.Seconds => seconds,
        Z2TimeUnit.Minutes => seconds / 60.0,
        Z2TimeUnit.Hours => seconds / 3600.0,
        _ => seconds,
    };

    /// <summary>
    /// With Minutes and 2 decimals, 90 seconds becomes 1.50, printed with the current culture's
    /// decimal separator.
    /// </summary>
    private string Fdec(double seconds) => InUnit(seconds)
        .ToString("F" + _decimals, System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>
    /// Saves the enum as its integer text, which OnAfterRenderAsync checks with Enum.IsDefined when
    /// reading it back.
    /// </summary>
    private async Task SetGridUnit(Z2TimeUnit u)
    {
        _gridUnit = u;
        Refresh();
        await JS.InvokeVoidAsync("localStorage.setItem", GridUnitKey, ((int)u).ToString());
    }

    /// <summary>
    /// Clamps the value to 0..3, so 5 becomes 3.
    /// </summary>
    private async Task SetDecimals(int n)
    {
        _decimals = Math.Clamp(n, 0, 3);
        await JS.InvokeVoidAsync("localStorage.setItem", DecimalsKey,
            _decimals.ToString());
    }

    private async Task SetShowTi(bool show)
    {
        _showTi = show;
        await JS.InvokeVoidAsync("localStorage.setItem", ShowTiKey, show ? "1" : "0");
    }

    /// <summary>
    /// Parses with the invariant culture. Input that cannot be parsed, or is zero or less, keeps
    /// the previous target, and the current value is saved either way.
    /// </summary>
    private async Task SetTargetEps(string raw)
    {
        if (double.TryParse(raw, System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out var v) && v > 0)
            _targetEps = v;
        await JS.InvokeVoidAsync("localStorage.setItem", TargetEpsKey,
            _targetEps.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Follows the same parse-and-persist rules as SetTargetEps, but for the study-wide target.
    /// </summary>
    private async Task SetStudyTargetEps(string raw)
    {
        if (double.TryParse(raw, System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out var v) && v > 0)
            _studyTargetEps = v;
        await JS.InvokeVoidAsync("localStorage.setItem", StudyTargetEpsKey,
            _studyTargetEps.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    // Study: ✓ within the study's target (Ecc/W% in percent vs the study ε).
    private string StudyEpsDotCss()
        => _overallEpsilon <= 0 ? "z2-eps-none"
            : _overallEpsilon <= _studyTargetEps / 100.0 ? "z2-eps-ok" : "z2-eps-bad";

    /// <summary>
    /// Uses the section's own target when it is positive, otherwise the global one. The division by
    /// 100 turns a percent into a fraction, so 5 becomes 0.05.
    /// </summary>
    private double EffectiveTarget(Z2Section s)
        => (s.TargetEpsilon > 0 ? s.TargetEpsilon : _targetEps) / 100.0;

    /// <summary>
    /// A section with fewer than two measurements gets the neutral dot.
    /// </summary>
    private string EpsDotCss(Z2Section s)
    {
        var r = _sectionResults.FirstOrDefault(x => x.SectionId == s.Id);
        if (r is null || r.MeasurementCount < 2) return "z2-eps-none";
        return r.Epsilon <= EffectiveTarget(s) ? "z2-eps-ok" : "z2-eps-bad";
    }

    protected override void OnInitialized()
    {
        Loc.Changed += OnLocChanged;
        // The gate callback marshals Refresh and the re-render onto the renderer.
        _gate = new RefreshGate(Events, () => Id, () => CanRefreshNow, () =>
        {
            InvokeAsync(() => { Refresh(); StateHasChanged(); });
        });
        _analysis = Store.GetAnalysis(Id);
        _excelExporter = Services.GetService<IZ2ExcelExporter>();
        // If the analysis is missing, the method returns before _clock and _session are created.
        if (_analysis is null) return;
        // When several sections all share one Order value, the order is rewritten from list
        // position, so that reordering and SectionColor see distinct values.
        if (_analysis.Sections.Count > 1
            && _analysis.Sections.Select(s => s.Order).Distinct().Count() == 1)
            Store.SetSectionOrder(Id, _analysis.Sections.Select(s => s.Id).ToList());
        _clock = new Z2RecordingClock(Monotonic);
        _session = new Z2RecordingSession(Store, Id, Checkpoints, live: Live);
        Refresh();
        // Data starts unlocked only for an analysis that has no measurements yet.
        _dataUnlocked = _analysis.Measurements.Count == 0;
    }

    private async Task PrintGrid() => await JS.InvokeVoidAsync("print");

    /// <summary>
    /// StateHasChanged runs before the await so the busy indicator renders; the Busy scope ends
    /// once printing returns.
    /// </summary>
    private async Task ExportPrint()
    {
        _exportOpen = false;
        ActLog.Log("export", "print:z2");
        using var _ = Busy.Begin();
        StateHasChanged();
        await PrintGrid();
    }

    /// <summary>
    /// The exporter comes from optional DI, so without one registered this does nothing.
    /// </summary>
    private async Task ExportExcel()
    {
        _exportOpen = false;
        if (_excelExporter is null || _analysis is null) return;
        using var _ = Busy.Begin();
        StateHasChanged();
        await _excelExporter.Export(_analysis.Id);
    }

    /// <summary>
    /// Adds a fixed 250 to the per-cycle width times the cycle count and three fixed column widths.
    /// </summary>
    private int PrintTableWidth(int cycles)
        => 250 + cycles * PwCyc + PwSum + PwAvg + PwT;

    /// <summary>
    /// Splits the cycle indices into page-sized groups, so 10 cycles at 4 per page give [0-3],
    /// [4-7] and [8,9]. Zero cycles still give one empty group, so at least one page renders.
    /// </summary>
    private List<List<int>> PrintCycleGroups()
    {
        var groups = new List<List<int>>();
        var total = _formModel.Cycles.Count;
        for (var s = 0; s < total; s += PrintCyclesPerPage)
        {
            var g = new List<int>();
            for (var c = s; c < Math.Min(s + PrintCyclesPerPage, total); c++) g.Add(c);
            groups.Add(g);
        }
        if (groups.Count == 0) groups.Add([]);
        return groups;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            Tour.StartIfFirst("z2");
            // If the import fails, _jsModule stays null and auto-scrolling is skipped.
            try
            {
                _jsModule = await JS.InvokeAsync<IJSObjectReference>(
                    "import", "./_content/CyteMex.UI/Components/Z2AnalysisView.razor.js");
            }
            catch { }
            try
            {
                // settings persisted in localStorage take precedence over defaults
                var dRaw = await JS.InvokeAsync<string?>("localStorage.getItem", DecimalsKey);
                var tRaw = await JS.InvokeAsync<string?>("localStorage.getItem", ShowTiKey);
                var epsRaw = await JS.InvokeAsync<string?>("localStorage.getItem", TargetEpsKey);
                // Stored values that are invalid or out of range are ignored, and a re-render
                // happens only if at least one setting was applied.
                var changed = false;
                if (int.TryParse(dRaw, out var dn)) { _decimals = Math.Clamp(dn, 0, 3); changed = true; }
                if (tRaw is "0" or "1") { _showTi = tRaw == "1"; changed = true; }
                if (double.TryParse(epsRaw, System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.InvariantCulture, out var ev) && ev > 0)
                { _targetEps = ev; changed = true; }
                var stRaw = await JS.InvokeAsync<string?>("localStorage.getItem", StudyTargetEpsKey);
                if (double.TryParse(stRaw, System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.InvariantCulture, out var stEv) && stEv > 0)
                { _studyTargetEps = stEv; changed = true; }
                var guRaw = await JS.InvokeAsync<string?>("localStorage.getItem", GridUnitKey);
                if (int.TryParse(guRaw, out var guN) && Enum.IsDefined(typeof(Z2TimeUnit), guN))
                { _gridUnit = (Z2TimeUnit)guN; changed = true; }
                if (changed) StateHasChanged();
            }
            catch { }
        }
        if (_scrollPending && _jsModule is not null)
        {
            _scrollPending = false;
            try { await _jsModule.InvokeVoidAsync("scrollCycleToEnd", _wrapRef); }
            catch { }
        }
        // Runs after every render to tell the gate that rendering has settled.
        _gate?.NotifyQuiescent();
    }

    /// <summary>
    /// External refreshes wait while recording is running, while the editor or a prompt is open, or
    /// while a resume or delete is pending. A null session does not block a refresh.
    /// </summary>
    private bool CanRefreshNow =>
        _session is not { Started: true, Stopped: false }
        && _editingSection is null && !_showDataPrompt
        && !_showBackPrompt && _session?.PendingResume is null
        && _pendingDeleteId is null;
    
    /// <summary>
    /// The session is synced unless the caller marks it current and it reports being in step with
    /// the reloaded analysis. BuildSegments reads _tiById, so the order of these steps matters.
    /// </summary>
    private void Refresh(bool sessionIsCurrent = false)
    {
        _analysis = Store.GetAnalysis(Id);
        if (_analysis is null) return;
        if (!sessionIsCurrent || _session?.InStepWith(_analysis) == false)
            _session?.Sync();
        _catalog = CategoryStore.GetCatalog();
        _formModel = Z2FormBuilder.Build(_analysis);
        // When parameters are turned off, the form model is given an empty parameter list.
        if (!ParamsOn)
            _formModel = _formModel with { Parameters = Array.Empty<Z2Parameter>() };
        _sectionResults = Z2Statistics.ComputeSections(_analysis);
        _categoryResults = Z2Statistics.ComputeByCategory(_analysis, _catalog, _selectedDim);
        _cycleTimeSeconds = Z2Statistics.CycleTimeSeconds(_analysis);
        _overallEpsilon = Z2Statistics.OverallEpsilon(_analysis);
        _tiById = ComputeTiById(_analysis);
        _tiTotals = SectionTiTotals();
        _segments = BuildSegments(_analysis);
    }


    /// <summary>
    /// Returns a 1-based position; an unknown id gives 1.
    /// </summary>
    private int SectionOrd(Guid id) =>
        (_analysis?.Sections.FirstOrDefault(s => s.Id == id)?.Order ?? 0) + 1;

    /// <summary>
    /// Each measurement's working time is computed against the one before it in list order; the
    /// first one gets a null predecessor.
    /// </summary>
    private static Dictionary<Guid, double> ComputeTiById(Z2Analysis analysis)
    {
        var map = new Dictionary<Guid, double>(analysis.Measurements.Count);
        for (var i = 0; i < analysis.Measurements.Count; i++)
        {
            var m = analysis.Measurements[i];
            var prev = i > 0 ? analysis.Measurements[i - 1] : null;
            map[m.Id] = Z2Statistics.WorkingSeconds(m, prev, analysis.Interruptions);
        }
        return map;
    }

    /// <summary>
    /// Row numbers start at 1, a missing section shows "—", and the row of the session's last
    /// measurement is marked as selected.
    /// </summary>
    private List<Z2SegmentRow> BuildSegments(Z2Analysis analysis)
    {
        var rows = new List<Z2SegmentRow>(analysis.Measurements.Count);
        for (var i = 0; i < analysis.Measurements.Count; i++)
        {
            var cur = analysis.Measurements[i];
            var sName = analysis.Sections.FirstOrDefault(s => s.Id == cur.SectionId)?.Name ?? "—";
            rows.Add(new Z2SegmentRow(
                cur.Id, i + 1, sName, cur.CycleNumber,
                Z2Time.Format(cur.FrameSeconds, Z2TimeUnit.Hm),
                Z2Time.Format(_tiById.GetValueOrDefault(cur.Id), Z2TimeUnit.Hm),
                cur.Performance, cur.Quantity.ToString("0.##"),
                _session.LastMeasurementId == cur.Id));
        }
        return rows;
    }

    private Z2Measurement? LastForSection(Guid sectionId) =>
        _analysis?.Measurements.LastOrDefault(m => m.SectionId == sectionId);

    private double TiFor(Z2Measurement m) => _tiById.GetValueOrDefault(m.Id);


    private void OnSegmentRow(GridCustomizeElementEventArgs e)
    {
        if (e.ElementType == GridElementType.DataRow
            && e.Grid.GetDataItem(e.VisibleIndex) is Z2SegmentRow r && r.Selected)
            e.Style = "background-color: var(--accent-weak, #e3f0ff);";
    }

    /// <summary>
    /// Highlights the row of the section the session has selected.
    /// </summary>
    private void OnOdsekRow(GridCustomizeElementEventArgs e)
    {
        if (e.ElementType == GridElementType.DataRow
            && e.Grid.GetDataItem(e.VisibleIndex) is Z2Section s
            && _session.SelectedSectionId == s.Id)
            e.Style = "background-color: var(--accent-weak, #e3f0ff);";
    }

    /// <summary>
    /// The double modulo keeps the index in range for a negative Order: with Order -1 and 6
    /// colours, ((-1 % 6) + 6) % 6 gives 5.
    /// </summary>
    private string SectionColor(Guid sectionId)
    {
        var order = _analysis?.Sections.FirstOrDefault(s => s.Id == sectionId)?.Order ?? 0;
        int n = _flowPalette.Length;
        return _flowPalette[((order % n) + n) % n];
    }

    private string SectionName(Guid id) =>
        _analysis?.Sections.FirstOrDefault(s => s.Id == id)?.Name ?? "—";
}
