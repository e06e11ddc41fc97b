/*
 * Handles the capture side of the Z2 analysis page: section taps, rating and quantity changes,
 * interruptions, resume, stop and leaving go through the recording session, while section tile
 * edits go straight to the store. The handlers keep the session, the clock and the _dataUnlocked
 * flag in step: the first tap or a resume starts the clock, and stop, finish or take-over stops it
 * or locks the data columns. Most handlers end in AfterAction, which checks for take-over and then
 * refreshes and re-renders. The section edit dialog works on copied models and parameter lists, so
 * the store changes only when the dialog saves.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using DevExpress.Blazor;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using Soltelix.Core.Auth;
using Soltelix.Core.Categories;
using Soltelix.Core.Z2;
using CyteMex.UI.Services;

namespace CyteMex.UI.Components;

/// <summary>
/// Z2 capture page: section taps on the recording clock, interruptions,
/// the resume after a pause, and the inline section tiles (rename,
/// defaults, tags, copy, reorder, delete).
/// </summary>
public partial class Z2AnalysisView : ComponentBase, IDisposable
{
    private bool ParamsOn => ModuleAccess.IsEnabled(State.CurrentUser, TenantModules.PlanTime);

    /// <summary>
    /// Common tail of every capture action. If another device has taken
    /// the session over, the clock stops, the data columns lock, and the
    /// take-over toast is shown once.
    /// </summary>
    private void AfterAction(bool sessionIsCurrent = false)
    {
        // The flag is only ever set here, so later actions after a take-over neither stop the
        // clock again nor repeat the toast.
        if (_session.TakenOver && !_takenOverToastShown)
        {
            _takenOverToastShown = true;
            _clock.Stop();
            _dataUnlocked = false;
            ShowToast(Loc["z2.resume.takenOver"]);
        }
        // OnSection is the only caller here that passes true, right after a tap.
        Refresh(sessionIsCurrent);
        StateHasChanged();
    }

    /// <summary>
    /// Session timestamps use the unit Z2Time.HmFromSeconds yields, not raw clock seconds; taps and
    /// interruption bounds all pass through this conversion.
    /// </summary>
    private double CurrentElapsedHm() => Z2Time.HmFromSeconds(_clock.ElapsedSeconds);

    private string FormatClock(double seconds) => Z2Time.Format(seconds, _gridUnit);

    private void OnSection(Guid sectionId)
    {
        // The record limit is checked before anything else, so a tap on a full analysis is logged
        // and refused without starting the clock.
        if (_analysis != null && Limits.RecordsFull(_analysis.Measurements.Count))
        {
            ActLog.Log("cap", "records:z2");
            ShowToast(Loc["demo.capEvents"]);
            return;
        }
        // Only the first tap starts the clock from zero; later taps take their time from the clock
        // that is already running.
        if (!_session.Started)
            _clock.Start(0);
        _session.Tap(sectionId, CurrentElapsedHm());
        ActLog.LogRecording("z2");
        AfterAction(true);
    }

    private void OnRating(int v)
    {
        _session.SetRating(v);
        AfterAction();
    }

    private void OnQuantityDelta(int d)
    {
        // In next-quantity mode the value is held for the next tap and the session is untouched;
        // the floor is 1, so 1 plus -1 stays 1.
        if (_qtyToNext)
        {
            _nextQty = Math.Max(1, _nextQty + d);
            StateHasChanged();
            return;
        }
        // The base is the last measurement's quantity or the section default, so with 3 and a
        // delta of -5 the result is clamped to 1.
        _session.SetQuantity(Math.Max(1, SelectedQuantity + d));
        AfterAction();
    }

    private void OnQuantityInput(string raw)
    {
        // Parsing uses the invariant culture with NumberStyles.Any, so "2.5" reads as 2.5 but
        // "2,5" reads as 25 because the comma is a group separator; zero, negative or unparsable
        // input changes nothing.
        if (double.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out var qty) && qty > 0)
        {
            if (_qtyToNext)
                _nextQty = qty;
            else
                _session.SetQuantity(qty);
        }
        // Next-quantity mode only re-renders; nothing in the session changed, so AfterAction is
        // skipped.
        if (_qtyToNext)
        {
            StateHasChanged();
            return;
        }
        AfterAction();
    }

    private void OnUndo()
    {
        _session.Undo();
        AfterAction();
    }

    private void OnStop()
    {
        // The session is stopped before the clock, and the data columns are locked again as on
        // take-over.
        _session.Stop();
        _clock.Stop();
        _dataUnlocked = false;
        AfterAction();
    }

    /// <summary>
    /// Leaving an active, unstopped recording asks first instead of
    /// navigating away straight off.
    /// </summary>
    private void OnBack()
    {
        // Only a started and not yet stopped session triggers the prompt; a missing, unstarted or
        // stopped one leaves at once.
        if (_session != null && _session.Started && !_session.Stopped)
        {
            _showBackPrompt = true;
            StateHasChanged();
            return;
        }
        LeaveStudy();
    }

    private void ConfirmBack()
    {
        _showBackPrompt = false;
        LeaveStudy();
    }

    private void LeaveStudy()
    {
        try
        {
            // A failure in Abandon is logged and the navigation below still runs, so leaving
            // cannot be blocked by it.
            _session?.Abandon();
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Could not stamp konec ob on leaving Z2 {Id}", Id);
        }
        Nav.NavigateTo("/z2");
    }

    private async Task OnReset()
    {
        // The browser confirm returns false on cancel, which leaves session and clock as they
        // were.
        if (!await JS.InvokeAsync<bool>("confirm", Loc["z2.resetConfirm"]))
            return;
        _session.Reset();
        _clock.Reset();
        AfterAction();
    }

    private void OnStartInterruption()
    {
        // The start time is also kept in a field so the page has it while the interruption is
        // open.
        _interruptionStartHm = CurrentElapsedHm();
        _session.StartInterruption(_interruptionStartHm);
        StateHasChanged();
    }

    private void OnCommitInterruption(string description)
    {
        // The interruption's end is the clock's current elapsed time.
        _session.CommitInterruption(CurrentElapsedHm(), description);
        AfterAction();
    }

    private void OnCancelInterruption()
    {
        // Cancelling only re-renders; no AfterAction runs.
        _session.CancelInterruption();
        StateHasChanged();
    }

    /// <summary>
    /// Ukončit přerušení: restarts the clock where the session resumes
    /// and opens the data columns for editing.
    /// </summary>
    private void OnResumeRecording()
    {
        double resumeAt;
        try
        {
            // Resume returns the point in seconds the clock restarts from; if the session throws
            // InvalidOperationException the page only re-renders, with the clock still stopped and
            // data still locked.
            resumeAt = _session.Resume();
        }
        catch (InvalidOperationException)
        {
            StateHasChanged();
            return;
        }
        _clock.Start(resumeAt);
        // The stored start is refreshed from the session's seconds value, converted to the same
        // unit as OnStartInterruption uses.
        if (_session.InterruptionStartSeconds is double startSeconds)
            _interruptionStartHm = Z2Time.HmFromSeconds(startSeconds);
        _dataUnlocked = true;
        AfterAction();
    }

    private void OnFinishInterrupted()
    {
        // The return value tells whether an interruption was dropped; its toast follows the
        // refresh.
        bool dropped = _session.FinishInterrupted();
        _dataUnlocked = false;
        AfterAction();
        if (dropped)
            ShowToast(Loc["z2.resume.interruptionDropped"]);
    }

    private IEnumerable<Z2Section> Ordered() => _analysis.Sections.OrderBy(s => s.Order);

    private Z2Section Selected()
    {
        // Returns null when there is no session, nothing is selected, or the selected id is not
        // among the sections.
        if (_session?.SelectedSectionId is not Guid id)
            return null;
        return _analysis.Sections.FirstOrDefault(s => s.Id == id);
    }

    private string SelectedName => Selected()?.Name ?? "—";

    private int SelectedRating
    {
        get
        {
            // The last measurement's Performance wins over the section default; if that
            // measurement id is not found, the result is 100, not the section default.
            if (_session?.LastMeasurementId is Guid mid)
                return _analysis.Measurements.FirstOrDefault(m => m.Id == mid)?.Performance ?? 100;
            return Selected()?.DefaultRating ?? 100;
        }
    }

    private double SelectedQuantity
    {
        get
        {
            // Same order as SelectedRating: last measurement's quantity, then the section default,
            // then 1.
            if (_session?.LastMeasurementId is Guid mid)
                return _analysis.Measurements.FirstOrDefault(m => m.Id == mid)?.Quantity ?? 1;
            return Selected()?.DefaultQuantity ?? 1;
        }
    }

    private string SelectedEpsilon
    {
        get
        {
            if (_session?.SelectedSectionId is not Guid id)
                return "—";
            var result = _sectionResults.FirstOrDefault(x => x.SectionId == id);
            // Epsilon is a fraction shown as a percent with one decimal, so 0.0234 becomes
            // "±2.3%".
            if (result != null)
                return $"±{result.Epsilon * 100:F1}%";
            return "—";
        }
    }

    private void ToggleInterruptionCounted(Guid interruptionId, bool counted)
    {
        if (_analysis == null)
            return;
        var interruption = _analysis.Interruptions.FirstOrDefault(i => i.Id == interruptionId);
        if (interruption == null)
            return;
        // Start, stop and description are passed back unchanged so only the counted flag changes.
        Store.UpdateInterruption(_analysis.Id, interruptionId, interruption.StartSeconds, interruption.StopSeconds, interruption.Description, counted);
        AfterAction();
    }

    private void DeleteInterruption(Guid interruptionId)
    {
        if (_analysis == null)
            return;
        Store.DeleteInterruption(_analysis.Id, interruptionId);
        AfterAction();
    }

    private void MoveSection(Guid sectionId, int delta)
    {
        if (_analysis == null)
            return;
        // Positions come from Order, not list order; with [A, B, C], moving C by -1 gives from 2
        // and to 1, and the swap yields [A, C, B].
        var order = _analysis.Sections.OrderBy(s => s.Order).Select(s => s.Id).ToList();
        int from = order.IndexOf(sectionId);
        int to = from + delta;
        // An unknown id or a move past either end does nothing.
        if (from < 0 || to < 0 || to >= order.Count)
            return;
        (order[from], order[to]) = (order[to], order[from]);
        Store.SetSectionOrder(_analysis.Id, order);
        AfterAction();
    }

    private void OnSectionNameChanged(Guid sectionId, string name)
    {
        if (_analysis == null)
            return;
        // First throws if the id is not a section of the analysis; the other fields are passed
        // back unchanged so only the name changes.
        var section = _analysis.Sections.First(s => s.Id == sectionId);
        Store.UpdateSection(_analysis.Id, sectionId, name, section.MeasurementPoint, section.DefaultQuantity);
        AfterAction();
    }

    private void OnSectionMpChanged(Guid sectionId, string mp)
    {
        if (_analysis == null)
            return;
        var section = _analysis.Sections.First(s => s.Id == sectionId);
        Store.UpdateSection(_analysis.Id, sectionId, section.Name, mp, section.DefaultQuantity);
        AfterAction();
    }

    private void OnSectionQuantityChanged(Guid sectionId, double quantity)
    {
        if (_analysis == null)
            return;
        var section = _analysis.Sections.First(s => s.Id == sectionId);
        // Rating and quantity are set together, so the rating is re-sent as it stands.
        Store.SetSectionDefaults(_analysis.Id, sectionId, section.DefaultRating, quantity);
        AfterAction();
    }

    private void OnSectionRatingChanged(Guid sectionId, int rating)
    {
        if (_analysis == null)
            return;
        var section = _analysis.Sections.First(s => s.Id == sectionId);
        Store.SetSectionDefaults(_analysis.Id, sectionId, rating, section.DefaultQuantity);
        AfterAction();
    }

    private void OnSectionEpsChanged(Guid sectionId, double pct)
    {
        if (_analysis == null)
            return;
        // A zero or negative value falls back to the page-wide target epsilon.
        Store.SetSectionTargetEpsilon(_analysis.Id, sectionId, pct > 0 ? pct : _targetEps);
        AfterAction();
    }

    private void OnSectionTagChanged(Guid sectionId, CategoryDimension dim, Guid? categoryId)
    {
        if (_analysis == null)
            return;
        Store.SetSectionTag(_analysis.Id, sectionId, dim, categoryId);
        AfterAction();
    }

    private Category GetSectionTagObject(Z2Section section, CategoryDimension dim)
    {
        // A missing dimension and a dimension tagged with null both mean no tag.
        if (!section.CategoryTags.TryGetValue(dim, out var categoryId) || !categoryId.HasValue)
            return null;
        return _catalog.Find(dim, categoryId.Value);
    }

    private void AddSection()
    {
        // Blank or whitespace names are ignored; the stored name is trimmed and the input is
        // cleared after adding.
        if (_analysis == null || string.IsNullOrWhiteSpace(_newSectionName))
            return;
        var section = Store.AddSection(_analysis.Id, _newSectionName.Trim());
        // A new section starts with the page-wide target epsilon.
        Store.SetSectionTargetEpsilon(_analysis.Id, section.Id, _targetEps);
        _newSectionName = "";
        AfterAction();
    }

    /// <summary>
    /// Opens the delete confirmation, noting whether the section has
    /// measurements and how many of its own parameter values would go.
    /// </summary>
    private void DeleteSectionClicked(Guid sectionId)
    {
        if (_analysis == null)
            return;
        _pendingDeleteId = sectionId;
        _pendingDeleteHasData = _analysis.Measurements.Any(m => m.SectionId == sectionId);
        // ForSection can yield parameters not owned by this section, so only ids whose SectionId
        // matches are counted as its own.
        var own = Z2Parameters.ForSection(_analysis, sectionId)
            .Where(p => p.SectionId == sectionId)
            .Select(p => p.Id)
            .ToList();
        // Counts measurement-parameter pairs: with two own parameters and three measurements
        // holding two, one and none of them, the total is 3.
        _pendingDeleteParamValues = _analysis.Measurements
            .Where(m => m.SectionId == sectionId)
            .Sum(m => own.Count(pid => m.ParameterValues.ContainsKey(pid)));
        StateHasChanged();
    }

    private void CancelDeleteSection()
    {
        _pendingDeleteId = null;
        StateHasChanged();
    }

    private void ConfirmDeleteSection()
    {
        // The pending id is cleared first, so the dialog closes whether or not a delete happens.
        var pending = _pendingDeleteId;
        _pendingDeleteId = null;
        if (_analysis != null && pending is Guid sectionId)
        {
            Store.DeleteSection(_analysis.Id, sectionId);
            AfterAction();
            return;
        }
        StateHasChanged();
    }

    /// <summary>
    /// Duplicates a section with its defaults, tags and own parameters,
    /// and places the copy right after the original.
    /// </summary>
    private void CopySection(Guid sectionId)
    {
        if (_analysis == null)
            return;
        var src = _analysis.Sections.FirstOrDefault(s => s.Id == sectionId);
        if (src == null)
            return;
        // AddSection takes only a name, so the measurement point, defaults, epsilon and tags are
        // copied in separate calls.
        var copy = Store.AddSection(_analysis.Id, src.Name);
        Store.UpdateSection(_analysis.Id, copy.Id, src.Name, src.MeasurementPoint, src.DefaultQuantity);
        Store.SetSectionDefaults(_analysis.Id, copy.Id, src.DefaultRating, src.DefaultQuantity);
        Store.SetSectionTargetEpsilon(_analysis.Id, copy.Id, src.TargetEpsilon);
        foreach (var tag in src.CategoryTags)
            Store.SetSectionTag(_analysis.Id, copy.Id, tag.Key, tag.Value);
        // Only the section's own parameters are duplicated onto the copy; parameters it does not
        // own are not copied.
        foreach (var p in Z2Parameters.ForSection(_analysis, src.Id).Where(p => p.SectionId == src.Id))
            Store.AddParameter(_analysis.Id, copy.Id, p.Name, p.Symbol, p.Unit, p.Default);
        // The order is read back from the store so it includes the new copy.
        var order = Store.GetAnalysis(_analysis.Id).Sections
            .OrderBy(s => s.Order)
            .Select(s => s.Id)
            .ToList();
        // Wherever the store placed the copy, it is moved next to the original: [A, B, C, A']
        // becomes [A, A', B, C].
        order.Remove(copy.Id);
        int index = order.IndexOf(sectionId);
        order.Insert(index + 1, copy.Id);
        Store.SetSectionOrder(_analysis.Id, order);
        AfterAction();
    }

    /// <summary>
    /// The copy keeps Id and SectionId, so edited and original parameters can be matched by id when
    /// diffed.
    /// </summary>
    private static Z2Parameter CopyOf(Z2Parameter p) => new()
    {
        Id = p.Id,
        SectionId = p.SectionId,
        Name = p.Name,
        Symbol = p.Symbol,
        Unit = p.Unit,
        Default = p.Default,
    };

    /// <summary>
    /// Labels already taken by the global (section-less) parameters,
    /// handed to symbol autofill so a filled-in symbol avoids them.
    /// </summary>
    private IReadOnlyCollection<string> LegacyLabels() => _analysis != null
        ? Z2ParameterSymbols.TakenFor(_analysis.Parameters.Where(p => p.SectionId == null))
        : Array.Empty<string>();

    /// <summary>
    /// Builds the section edit dialog model as a copy of the store's
    /// section, and seeds <see cref="_editParams"/> and
    /// <c>_editParamsBefore</c> with <b>copies</b> of the section's own
    /// parameters, so an <i>untouched</i> Save diffs empty and Cancel
    /// leaves the store as it was.
    /// </summary>
    private void OnCustomizeSectionEditModel(GridCustomizeEditModelEventArgs e)
    {
        // The grid passes a Z2Section for an existing row and anything else for a new one.
        object itemToCreate = e.DataItem;
        if (itemToCreate is not Z2Section src)
        {
            // A row being ADDED (the grid's + button): a fresh empty
            // model, not a copy of an existing row.
            _editParamsBefore = new List<Z2Parameter>();
            _editParams = new List<Z2Parameter>();
            e.EditModel = new Z2Section
            {
                Id = Guid.NewGuid(),
                Name = "",
                MeasurementPoint = "",
                DefaultQuantity = 1,
                DefaultRating = 100,
                TargetEpsilon = _targetEps,
                CategoryTags = new Dictionary<CategoryDimension, Guid?>(),
            };
            return;
        }
        // The before-list holds copies of the own parameters, and the edit list copies those
        // again, so dialog edits touch neither the baseline nor the store's objects.
        _editParamsBefore = _analysis == null
            ? new List<Z2Parameter>()
            : Z2Parameters.ForSection(_analysis, src.Id).Where(p => p.SectionId == src.Id).Select(CopyOf).ToList();
        _editParams = _editParamsBefore.Select(CopyOf).ToList();
        // Every blank Symbol is autofilled up front, avoiding the labels
        // the global parameters already use.
        Z2ParameterSymbols.FillBlankSymbols(_editParams, LegacyLabels());
        // A zero or negative target epsilon shows the page value instead, and the tag dictionary
        // is copied so dialog edits do not write into the store's section.
        e.EditModel = new Z2Section
        {
            Id = src.Id,
            Name = src.Name,
            MeasurementPoint = src.MeasurementPoint,
            DefaultQuantity = src.DefaultQuantity,
            DefaultRating = src.DefaultRating,
            TargetEpsilon = src.TargetEpsilon > 0 ? src.TargetEpsilon : _targetEps,
            Order = src.Order,
            CategoryTags = new Dictionary<CategoryDimension, Guid?>(src.CategoryTags),
        };
    }
}
