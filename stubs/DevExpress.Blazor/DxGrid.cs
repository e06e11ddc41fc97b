// Stands in for the DevExpress Blazor components that this program uses: the grid, as a plain HTML table.
using System.Collections;
using System.Reflection;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace DevExpress.Blazor;

public interface IGrid
{
    object GetDataItem(int visibleIndex);
    void ShowColumnChooser(string positionTarget);
}

/// <summary>
/// A table of <see cref="Data"/>, one row per item, with the columns declared in <see cref="Columns"/>.
/// A click selects a row; <see cref="StartEditRowAsync"/> (or a click, in cell-edit mode) opens the
/// edit model that <see cref="CustomizeEditModel"/> gives, and its Save raises <see cref="EditModelSaving"/>.
/// </summary>
public class DxGrid : ComponentBase, IGrid
{
    [Parameter] public object? Data { get; set; }
    [Parameter] public RenderFragment? Columns { get; set; }
    [Parameter] public string? KeyFieldName { get; set; }
    [Parameter] public string? CssClass { get; set; }
    /// <summary>
    /// Ignored in this stub, which never pages and always lists every row; the DevExpress grid
    /// splits rows into pages unless this is set.
    /// </summary>
    [Parameter] public bool ShowAllRows { get; set; }
    [Parameter] public Action<GridCustomizeElementEventArgs>? CustomizeElement { get; set; }
    [Parameter] public GridSelectionMode SelectionMode { get; set; }
    [Parameter] public bool AllowSelectRowByClick { get; set; }
    [Parameter] public object? SelectedDataItem { get; set; }
    [Parameter] public EventCallback<object> SelectedDataItemChanged { get; set; }
    [Parameter] public IReadOnlyList<object>? SelectedDataItems { get; set; }
    [Parameter] public EventCallback<IReadOnlyList<object>> SelectedDataItemsChanged { get; set; }
    [Parameter] public EventCallback<GridRowClickEventArgs> RowClick { get; set; }
    [Parameter] public GridEditMode EditMode { get; set; }
    [Parameter] public EventCallback<GridCustomizeEditModelEventArgs> CustomizeEditModel { get; set; }
    [Parameter] public EventCallback<GridEditModelSavingEventArgs> EditModelSaving { get; set; }
    [Parameter] public EventCallback<GridEditCancelingEventArgs> EditCanceling { get; set; }
    [Parameter] public RenderFragment<GridEditFormTemplateContext>? EditFormTemplate { get; set; }
    [Parameter] public RenderFragment? CustomValidators { get; set; }
    [Parameter] public bool ValidationEnabled { get; set; } = true;
    // Taken so that the screens can pass them; a plain table has no focus, key, resize, layout or context-menu handling.
    [Parameter] public bool FocusedRowEnabled { get; set; }
    [Parameter] public bool EditOnKeyPress { get; set; }
    [Parameter] public GridEditorRenderMode EditorRenderMode { get; set; }
    [Parameter] public GridEnterKeyDirection EnterKeyDirection { get; set; }
    [Parameter] public GridColumnResizeMode ColumnResizeMode { get; set; }
    [Parameter] public Func<GridPersistentLayoutEventArgs, Task>? LayoutAutoLoading { get; set; }
    [Parameter] public Func<GridPersistentLayoutEventArgs, Task>? LayoutAutoSaving { get; set; }
    [Parameter] public GridContextMenus ContextMenus { get; set; }
    [Parameter] public Action<GridCustomizeContextMenuEventArgs>? CustomizeContextMenu { get; set; }

    private static readonly MethodInfo CloneMethod =
        typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic)!;

    internal readonly List<DxGridColumn> DeclaredColumns = new();
    internal readonly HashSet<DxGridColumn> HiddenColumns = new();
    private bool _chooserOpen;
    internal List<object> Rows = new();
    private object? _editItem;
    internal object? EditModel;
    internal bool EditingNewRow;
    internal EditContext? EditContext;

    public object GetDataItem(int visibleIndex) =>
        visibleIndex >= 0 && visibleIndex < Rows.Count ? Rows[visibleIndex] : null!;

    /// <summary>Opens (or closes) a list of the columns under the grid, each with a check box that shows or hides it.</summary>
    public void ShowColumnChooser(string positionTarget)
    {
        // positionTarget is ignored here; DevExpress shows the chooser as a popup placed at that
        // target.
        _chooserOpen = !_chooserOpen;
        StateHasChanged();
    }

    public Task StartEditRowAsync(int visibleIndex) => StartEditAsync(GetDataItem(visibleIndex));

    /// <summary>Opens the edit form for a new row: CustomizeEditModel gets no DataItem and gives the new model.</summary>
    public Task StartEditNewRowAsync() => StartEditAsync(null, newRow: true);

    private async Task StartEditAsync(object? item, bool newRow = false)
    {
        if (item == null && !newRow)
            return;
        // The form edits a copy unless the screen gives its own model, so the row stays as it was until Save.
        var e = new GridCustomizeEditModelEventArgs { DataItem = item!, EditModel = item == null ? null! : CloneMethod.Invoke(item, null)! };
        await CustomizeEditModel.InvokeAsync(e);
        _editItem = item ?? e.EditModel;
        EditingNewRow = newRow;
        EditModel = e.EditModel;
        EditContext = new EditContext(EditModel);
        StateHasChanged();
    }

    internal async Task SaveAsync()
    {
        if (ValidationEnabled && !EditContext!.Validate())
            return;
        await EditModelSaving.InvokeAsync(new GridEditModelSavingEventArgs { EditModel = EditModel! });
        EndEdit();
    }

    internal async Task CancelAsync()
    {
        await EditCanceling.InvokeAsync(new GridEditCancelingEventArgs());
        EndEdit();
    }

    private void EndEdit()
    {
        _editItem = null;
        EditingNewRow = false;
        EditModel = null;
        EditContext = null;
        StateHasChanged();
    }

    internal async Task RowClickedAsync(object item, int visibleIndex)
    {
        await RowClick.InvokeAsync(new GridRowClickEventArgs { Grid = this, VisibleIndex = visibleIndex });
        // Only single selection follows a click in this stub; SelectedDataItems is read for
        // highlighting but never changed, unlike DevExpress, where a click also selects in
        // multiple mode.
        if (AllowSelectRowByClick && SelectionMode == GridSelectionMode.Single)
        {
            SelectedDataItem = item;
            await SelectedDataItemChanged.InvokeAsync(item);
        }
        if (EditMode == GridEditMode.EditCell && !IsEditing(item))
        {
            if (_editItem != null)
                await SaveAsync();
            if (_editItem == null)
                await StartEditAsync(item);
        }
        StateHasChanged();
    }

    internal bool IsEditing(object item) => SameRow(item, _editItem);

    internal bool IsSelected(object item) =>
        SameRow(item, SelectedDataItem) || (SelectedDataItems?.Any(s => SameRow(item, s)) ?? false);

    /// <summary>Rows are the same when their KeyFieldName values are equal (each render may pass new objects).</summary>
    private bool SameRow(object item, object? other) => other != null && KeyOf(item) is { } key && key.Equals(KeyOf(other));

    private object? KeyOf(object item) => KeyFieldName == null ? item : FieldValue(item, KeyFieldName);

    internal static object? FieldValue(object? item, string? name)
    {
        if (item == null || string.IsNullOrEmpty(name))
            return null;
        var type = item.GetType();
        return type.GetProperty(name) is { } p ? p.GetValue(item) : type.GetField(name)?.GetValue(item);
    }

    /// <summary>The rows in display order: columns with a SortIndex sort ascending by their field.</summary>
    internal List<object> ComputeRows()
    {
        var rows = (Data as IEnumerable)?.Cast<object>() ?? Enumerable.Empty<object>();
        IOrderedEnumerable<object>? sorted = null;
        foreach (var c in DeclaredColumns.OfType<DxGridDataColumn>().Where(c => c.SortIndex >= 0 && c.FieldName != null).OrderBy(c => c.SortIndex))
            sorted = sorted == null ? rows.OrderBy(r => FieldValue(r, c.FieldName)) : sorted.ThenBy(r => FieldValue(r, c.FieldName));
        return (sorted ?? rows).ToList();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The columns register themselves while their fragment renders; the table is a child rendered after
        // them, so it always sees the columns' current parameters.
        builder.OpenComponent<CascadingValue<DxGrid>>(0);
        builder.AddComponentParameter(1, "Value", this);
        builder.AddComponentParameter(2, "IsFixed", true);
        builder.AddComponentParameter(3, "ChildContent", Columns);
        builder.CloseComponent();
        builder.OpenComponent<GridTable>(4);
        builder.AddComponentParameter(5, "Grid", this);
        builder.CloseComponent();
        if (!_chooserOpen)
            return;
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "grid-column-chooser");
        foreach (var c in DeclaredColumns.Where(c => c.Visible))
        {
            var column = c;
            builder.OpenElement(8, "label");
            builder.OpenElement(9, "input");
            builder.AddAttribute(10, "type", "checkbox");
            builder.AddAttribute(11, "checked", !HiddenColumns.Contains(column));
            builder.AddAttribute(12, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                () => { if (!HiddenColumns.Remove(column)) HiddenColumns.Add(column); }));
            builder.CloseElement();
            builder.AddContent(13, " " + column.Caption);
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}

internal sealed class GridTable : ComponentBase
{
    [Parameter] public DxGrid Grid { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        var g = Grid;
        var cols = g.DeclaredColumns.Where(c => c.Visible && !g.HiddenColumns.Contains(c)).ToList();
        g.Rows = g.ComputeRows();
        b.OpenElement(0, "table");
        b.AddAttribute(1, "class", ("grid " + g.CssClass).Trim());
        b.OpenElement(2, "thead");
        b.OpenElement(3, "tr");
        foreach (var c in cols)
        {
            b.OpenElement(4, "th");
            b.AddAttribute(5, "style", c.CellStyle(header: true));
            b.AddContent(6, c.Header(g));
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();
        b.OpenElement(7, "tbody");
        // A new row's form stands above the rows.
        var rows = g.EditingNewRow ? g.Rows.Prepend(g.EditModel!).ToList() : g.Rows;
        for (int i = 0; i < rows.Count; i++)
        {
            var item = rows[i];
            var index = g.EditingNewRow ? i - 1 : i;
            if (!g.IsEditing(item))
            {
                RenderRow(b, g, cols, item, index, editing: false);
                continue;
            }
            b.OpenComponent<CascadingValue<EditContext>>(8);
            b.AddComponentParameter(9, "Value", g.EditContext);
            b.AddComponentParameter(10, "ChildContent", (RenderFragment)(e =>
            {
                if (g.EditMode == GridEditMode.EditCell)
                    RenderRow(e, g, cols, item, index, editing: true);
                e.OpenElement(11, "tr");
                e.AddAttribute(12, "class", "grid-edit-form");
                e.OpenElement(13, "td");
                e.AddAttribute(14, "colspan", cols.Count);
                e.AddContent(15, g.CustomValidators);
                // Only EditForm mode draws a form here; in EditRow or PopupEditForm mode this stub
                // shows just the validators and the two buttons, where DevExpress shows inline
                // editors or a popup.
                if (g.EditMode == GridEditMode.EditForm && g.EditFormTemplate != null)
                    e.AddContent(16, g.EditFormTemplate(new GridEditFormTemplateContext { EditModel = g.EditModel! }));
                foreach (var (css, text, click) in new (string, string, Func<Task>)[] { ("grid-save", "✓", g.SaveAsync), ("grid-cancel", "✕", g.CancelAsync) })
                {
                    e.OpenElement(17, "button");
                    e.AddAttribute(18, "type", "button");
                    e.AddAttribute(19, "class", css);
                    e.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, click));
                    e.AddContent(21, text);
                    e.CloseElement();
                }
                e.CloseElement();
                e.CloseElement();
            }));
            b.CloseComponent();
        }
        b.CloseElement();
        b.CloseElement();
    }

    private void RenderRow(RenderTreeBuilder b, DxGrid g, List<DxGridColumn> cols, object item, int index, bool editing)
    {
        // Raised only for data rows, and only Style is applied; DevExpress raises it for headers,
        // cells and other elements as well and also applies CssClass and attributes.
        var e = new GridCustomizeElementEventArgs { ElementType = GridElementType.DataRow, Grid = g, VisibleIndex = index };
        g.CustomizeElement?.Invoke(e);
        b.OpenElement(30, "tr");
        b.AddAttribute(31, "class", g.IsSelected(item) ? "grid-row selected" : "grid-row");
        b.AddAttribute(32, "style", e.Style);
        b.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => g.RowClickedAsync(item, index)));
        foreach (var c in cols)
        {
            b.OpenElement(34, "td");
            b.AddAttribute(35, "style", c.CellStyle(header: false));
            b.AddContent(36, c.Cell(g, item, index, editing));
            b.CloseElement();
        }
        b.CloseElement();
    }
}

/// <summary>A column of the grid; it renders nothing itself but tells the grid how to draw its cells.</summary>
public abstract class DxGridColumn : ComponentBase, IDisposable
{
    [CascadingParameter] private DxGrid? Grid { get; set; }
    [Parameter] public string? Caption { get; set; }
    [Parameter] public string? Width { get; set; }
    [Parameter] public bool Visible { get; set; } = true;

    protected override void OnInitialized() => Grid?.DeclaredColumns.Add(this);

    public void Dispose() => Grid?.DeclaredColumns.Remove(this);

    internal virtual string? CellStyle(bool header) =>
        header && Width != null ? "width:" + (int.TryParse(Width, out _) ? Width + "px" : Width) : null;

    internal virtual RenderFragment Header(DxGrid grid) => b => b.AddContent(0, Caption);

    internal abstract RenderFragment Cell(DxGrid grid, object item, int visibleIndex, bool editing);
}

public class DxGridDataColumn : DxGridColumn
{
    [Parameter] public string? FieldName { get; set; }
    [Parameter] public int MinWidth { get; set; }
    [Parameter] public int SortIndex { get; set; } = -1;
    /// <summary>
    /// Taken but ignored: headers are not clickable, so the order comes only from SortIndex,
    /// whereas the DevExpress grid sorts when a header is clicked.
    /// </summary>
    [Parameter] public bool? AllowSort { get; set; }
    [Parameter] public bool ReadOnly { get; set; }
    [Parameter] public GridTextAlignment? TextAlignment { get; set; }
    [Parameter] public RenderFragment<GridDataColumnCellDisplayTemplateContext>? CellDisplayTemplate { get; set; }
    [Parameter] public RenderFragment<GridDataColumnCellEditTemplateContext>? CellEditTemplate { get; set; }

    internal override string? CellStyle(bool header)
    {
        var style = string.Join(";", new[] { base.CellStyle(header), header && MinWidth > 0 ? $"min-width:{MinWidth}px" : null,
            TextAlignment == GridTextAlignment.Center ? "text-align:center" : null }.Where(s => s != null));
        return style.Length == 0 ? null : style;
    }

    internal override RenderFragment Cell(DxGrid grid, object item, int visibleIndex, bool editing)
    {
        if (editing && CellEditTemplate != null && !ReadOnly)
            return CellEditTemplate(new GridDataColumnCellEditTemplateContext { EditModel = grid.EditModel! });
        // Without a template, a text or flag field gets the plain editor of its type, as the grid's integrated editors do.
        if (editing && !ReadOnly && FieldName != null && grid.EditModel!.GetType().GetProperty(FieldName) is { CanWrite: true } p
            && (p.PropertyType == typeof(string) || p.PropertyType == typeof(bool)))
            return FieldEditor(grid, p);
        // Fields of other types, such as numbers and dates, get no editor in this stub and show as
        // plain values, unlike the DevExpress grid's integrated editors.
        var source = editing ? grid.EditModel! : item;
        var value = DxGrid.FieldValue(source, FieldName);
        if (CellDisplayTemplate != null)
            return CellDisplayTemplate(new GridDataColumnCellDisplayTemplateContext { DataItem = source, Value = value });
        // A flag field shows as a check box that cannot be changed outside the editor.
        if (value is bool flag)
            return b =>
            {
                b.OpenElement(1, "input");
                b.AddAttribute(2, "type", "checkbox");
                b.AddAttribute(3, "checked", flag);
                b.AddAttribute(4, "disabled", true);
                b.CloseElement();
            };
        return b => b.AddContent(0, value);
    }

    private RenderFragment FieldEditor(DxGrid grid, PropertyInfo p) => b =>
    {
        var model = grid.EditModel!;
        var flag = p.PropertyType == typeof(bool);
        b.OpenElement(0, "input");
        b.AddAttribute(1, "type", flag ? "checkbox" : "text");
        b.AddAttribute(2, flag ? "checked" : "value", p.GetValue(model));
        b.AddAttribute(3, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
        {
            p.SetValue(model, flag ? e.Value is true : e.Value?.ToString() ?? "");
            grid.EditContext?.NotifyFieldChanged(new FieldIdentifier(model, p.Name));
        }));
        b.CloseElement();
    };
}

public class DxGridCommandColumn : DxGridColumn
{
    [Parameter] public RenderFragment<GridCommandColumnCellDisplayTemplateContext>? CellDisplayTemplate { get; set; }
    [Parameter] public bool NewButtonVisible { get; set; } = true;

    /// <summary>The caption and, unless NewButtonVisible is false, a New button that opens the form for a new row.</summary>
    internal override RenderFragment Header(DxGrid grid) => b =>
    {
        b.AddContent(0, Caption);
        if (!NewButtonVisible)
            return;
        b.OpenElement(1, "button");
        b.AddAttribute(2, "type", "button");
        b.AddAttribute(3, "class", "grid-new");
        b.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, grid.StartEditNewRowAsync));
        b.AddContent(5, "+");
        b.CloseElement();
    };

    /// <summary>
    /// Without a template the cell is empty; the DevExpress command column shows Edit and Delete
    /// buttons by default.
    /// </summary>
    internal override RenderFragment Cell(DxGrid grid, object item, int visibleIndex, bool editing) =>
        CellDisplayTemplate?.Invoke(new GridCommandColumnCellDisplayTemplateContext { DataItem = item, VisibleIndex = visibleIndex })
        ?? (_ => { });
}

public class GridDataColumnCellDisplayTemplateContext
{
    public object DataItem { get; init; } = default!;
    public object? Value { get; init; }
}

public class GridDataColumnCellEditTemplateContext
{
    public object EditModel { get; init; } = default!;
}

public class GridCommandColumnCellDisplayTemplateContext
{
    public object DataItem { get; init; } = default!;
    public int VisibleIndex { get; init; }
}

public class GridEditFormTemplateContext
{
    public object EditModel { get; init; } = default!;
}

public class GridCustomizeElementEventArgs
{
    public GridElementType ElementType { get; init; }
    public IGrid Grid { get; init; } = default!;
    public int VisibleIndex { get; init; }
    public string? Style { get; set; }
}

public class GridCustomizeEditModelEventArgs
{
    public object DataItem { get; init; } = default!;
    public object EditModel { get; set; } = default!;
}

public class GridEditModelSavingEventArgs
{
    /// <summary>
    /// Carries only the edit model here; the DevExpress arguments also give DataItem, IsNew and
    /// Cancel, so a handler cannot tell a new row or keep the form open.
    /// </summary>
    public object EditModel { get; init; } = default!;
}

public class GridRowClickEventArgs
{
    public IGrid Grid { get; init; } = default!;
    public int VisibleIndex { get; init; }
}

/// <summary>
/// Empty in this stub; the DevExpress arguments give the data item, the edit model and a Cancel
/// flag.
/// </summary>
public class GridEditCancelingEventArgs { }

public class GridCustomizeContextMenuEventArgs { }

public class GridPersistentLayoutEventArgs { }
