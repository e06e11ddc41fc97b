/*
 * Event adapters that the Z2AnalysisView markup binds to. Most of them forward a UI event to a
 * handler elsewhere in the class, or set a view flag. Mouse events are reduced to their Detail
 * value.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Soltelix.Core.Z2;
using CyteMex.UI.Services;

namespace CyteMex.UI.Components;

public partial class Z2AnalysisView
{
    private sealed record Z2SegmentRow(Guid Id, int Ord, string Section, int Cycle, string FHm, string TiHm, int L, string M, bool Selected);

    private void ToggleExport() => _exportOpen = !_exportOpen;
    private void CloseExport() => _exportOpen = false;

    private void ToggleQtyToNext() => _qtyToNext = !_qtyToNext;
    private void ToggleParamCarry() => _paramCarryForward = !_paramCarryForward;

    private void QtyDown() => OnQuantityDelta(-1);
    private void QtyInput(ChangeEventArgs e) => OnQuantityInput(e.Value?.ToString());
    private void QtyUp() => OnQuantityDelta(1);
    private void Rate(int v) => OnRating(v);
    /// <summary>
    /// In Blazor MouseEventArgs, Detail is the DOM click count, so the handler can tell a double
    /// click (2) from a single click (1).
    /// </summary>
    private void Plus(MouseEventArgs e) => OnPlusClick(e.Detail);

    private void RowDrop(Guid sid) => OnDrop(sid);
    private void RowDragStart(Guid sid) => OnDragStart(sid);
    private void RowClick(Guid sid, MouseEventArgs e) => OnRowClick(sid, e.Detail);

    private int VCount(Guid id) => Z2Parameters.ValueCount(_analysis, id);
    /// <summary>
    /// _paramCarryForward, flipped by ToggleParamCarry, decides whether the session carries the
    /// value forward. AfterAction runs only after the session holds the new value.
    /// </summary>
    private void OnParamSaved(Guid pid, double v)
    {
        _session.SetParameterValue(pid, v, _paramCarryForward);
        AfterAction(false);
    }
}
