/*
 * Builds, in code, the editors a DevExpress grid shows while a row is edited, and a horizontal
 * splitter with one collapsible pane per station. Each edit template casts the grid's edit model
 * to SddEventRow and binds one editor to it in both directions: the row's current value goes in as
 * a parameter, a ValueChanged callback writes the new value back onto the same row, and an
 * expression names the bound property. Small handlers store component and element references in
 * fields or pass a delete request on.
 */
using System;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using DevExpress.Blazor;

namespace CyteMex.UI.Components;

public partial class SddAnalysisView : ComponentBase, IDisposable
{
    //—— Plantillas de edición de la grilla de eventos ——
    private RenderFragment TimeEditTemplate(GridDataColumnCellEditTemplateContext context) => builder =>
    {
        // The cast requires the grid's edit model to be an SddEventRow; any other type throws
        // InvalidCastException.
        var row = (SddEventRow)context.EditModel;
        builder.OpenComponent<DxTimeEdit<DateTime>>(140);
        builder.AddComponentParameter(141, "Time", row.EditTime);
        builder.AddComponentParameter(142, "TimeExpression", (Expression<Func<DateTime>>)(() => row.EditTime));
        builder.AddComponentParameter(143, "TimeChanged", EventCallback.Factory.Create<DateTime>(this, (DateTime t) =>
        {
            row.EditTime = t;
            // TimeText is updated together with EditTime so the text always matches the picked
            // value; for example, 2:05:09 PM becomes "14:05:09" in 24-hour form.
            row.TimeText = t.ToString("HH:mm:ss");
        }));
        builder.CloseComponent();
    };

    private RenderFragment IndexEditTemplate(GridDataColumnCellEditTemplateContext context) => builder =>
    {
        var row = (SddEventRow)context.EditModel;
        builder.OpenComponent<DxSpinEdit<int>>(175);
        // The spinner accepts values from 1 through 9999 only.
        builder.AddComponentParameter(176, "MinValue", 1);
        builder.AddComponentParameter(177, "MaxValue", 9999);
        builder.AddComponentParameter(178, "CssClass", "sdd-edit-center");
        builder.AddComponentParameter(179, "Value", row.Index);
        builder.AddComponentParameter(180, "ValueChanged", EventCallback.Factory.Create<int>(this, (int value) => { row.Index = value; }));
        // The expression tells the editor which property it is bound to, which Blazor form
        // validation uses to find that field.
        builder.AddComponentParameter(181, "ValueExpression", (Expression<Func<int>>)(() => row.Index));
        builder.CloseComponent();
    };

    private RenderFragment PerformanceEditTemplate(GridDataColumnCellEditTemplateContext context) => builder =>
    {
        var row = (SddEventRow)context.EditModel;
        builder.OpenComponent<DxComboBox<int, int>>(190);
        // The choices come from LValues, and the editor both reads and writes int values.
        builder.AddComponentParameter(191, "Data", LValues);
        builder.AddComponentParameter(192, "SearchMode", ListSearchMode.AutoSearch);
        builder.AddComponentParameter(193, "CssClass", "sdd-edit-center");
        builder.AddComponentParameter(194, "DropDownCssClass", "sdd-drop-center");
        builder.AddComponentParameter(195, "Value", row.Performance);
        builder.AddComponentParameter(196, "ValueChanged", EventCallback.Factory.Create<int>(this, (int value) => { row.Performance = value; }));
        builder.AddComponentParameter(197, "ValueExpression", (Expression<Func<int>>)(() => row.Performance));
        builder.CloseComponent();
    };

    private void CaptureGridReference(object value)
    {
        // The cast requires the captured reference to be a DxGrid.
        _grid = (DxGrid)value;
    }

    private void OnRowDeleteRequested(Guid id)
    {
        // The task from RequestDelete is discarded, so this handler returns without waiting for
        // the delete to finish.
        _ = RequestDelete(id);
    }

    private void OnDurationValueChanged(DateTime value)
    {
        _durationValue = value;
    }

    private void CaptureDurationConfirmButton(ElementReference value)
    {
        _durationConfirmBtn = value;
    }

    //—— Paneles de estaciones (un panel colapsable por estación) ——
    private void BuildStationsSplitter(RenderTreeBuilder builder)
    {
        builder.OpenElement(422, "div");
        builder.AddAttribute(423, "class", "sdd-stations-scroll");
        // Sets a CSS custom property to the number of panes; with three stations this writes
        // "--stations:3" for the stylesheet to use.
        builder.AddAttribute(424, "style", "--stations:" + _stationPanes.Count.ToString());
        builder.OpenComponent<DxSplitter>(425);
        builder.AddComponentParameter(426, "Orientation", Orientation.Horizontal);
        builder.AddComponentParameter(427, "CssClass", "sdd-stations");
        builder.AddComponentParameter(428, "Width", "100%");
        // The panes are passed as a RenderFragment, so BuildStationPanes runs whenever the
        // splitter renders its panes.
        builder.AddAttribute(429, "Panes", (RenderFragment)BuildStationPanes);
        builder.CloseComponent();
        builder.CloseElement();
    }

    private void BuildStationPanes(RenderTreeBuilder builder)
    {
        foreach (StationPane pane in _stationPanes)
        {
            // Every loop pass uses the same sequence numbers, and no key is set, so Blazor matches
            // panes to stations by their position in _stationPanes.
            builder.OpenComponent<DxSplitterPane>(430);
            // Each pane keeps a width of at least 240px and can be collapsed by the user.
            builder.AddComponentParameter(431, "MinSize", "240px");
            builder.AddComponentParameter(432, "AllowCollapse", true);
            builder.AddAttribute(433, "ChildContent", StationPaneContent(pane));
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Builds the same index spinner as IndexEditTemplate, with the same 1 to 9999 range, under its
    /// own sequence numbers.
    /// </summary>
    private RenderFragment StationIndexEditTemplate(GridDataColumnCellEditTemplateContext context) => builder =>
    {
        var row = (SddEventRow)context.EditModel;
        builder.OpenComponent<DxSpinEdit<int>>(534);
        builder.AddComponentParameter(535, "MinValue", 1);
        builder.AddComponentParameter(536, "MaxValue", 9999);
        builder.AddComponentParameter(537, "CssClass", "sdd-edit-center");
        builder.AddComponentParameter(538, "Value", row.Index);
        builder.AddComponentParameter(539, "ValueChanged", EventCallback.Factory.Create<int>(this, (int value) => { row.Index = value; }));
        builder.AddComponentParameter(540, "ValueExpression", (Expression<Func<int>>)(() => row.Index));
        builder.CloseComponent();
    };

    private RenderFragment StationPerformanceEditTemplate(GridDataColumnCellEditTemplateContext context) => builder =>
    {
        var row = (SddEventRow)context.EditModel;
        // Builds the same performance combo box as PerformanceEditTemplate, again filled from
        // LValues and written back to row.Performance.
        builder.OpenComponent<DxComboBox<int, int>>(550);
        builder.AddComponentParameter(551, "Data", LValues);
        builder.AddComponentParameter(552, "SearchMode", ListSearchMode.AutoSearch);
        builder.AddComponentParameter(553, "CssClass", "sdd-edit-center");
        builder.AddComponentParameter(554, "DropDownCssClass", "sdd-drop-center");
        builder.AddComponentParameter(555, "Value", row.Performance);
        builder.AddComponentParameter(556, "ValueChanged", EventCallback.Factory.Create<int>(this, (int value) => { row.Performance = value; }));
        builder.AddComponentParameter(557, "ValueExpression", (Expression<Func<int>>)(() => row.Performance));
        builder.CloseComponent();
    };
}
