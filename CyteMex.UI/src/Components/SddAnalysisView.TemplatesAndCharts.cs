/*
 * Supplies the event grid's date column templates: display shows each row's stored DateText, while
 * edit renders a date editor bound to the row's EditDate, and every change updates both values.
 */
using System.Linq.Expressions;
using DevExpress.Blazor;
using Microsoft.AspNetCore.Components;
using Soltelix.Core.Categories;
using CyteMex.Core.Sdd;
using CyteMex.Data.Context;

namespace CyteMex.UI.Components;

public partial class SddAnalysisView
{
    private RenderFragment<GridDataColumnCellDisplayTemplateContext> DateCellDisplay => context => __builder =>
    {
        var row = (SddEventRow)context.DataItem;
        __builder.AddContent(0, row.DateText);
    };

    private RenderFragment<GridDataColumnCellEditTemplateContext> DateCellEdit => context => __builder =>
    {
        // Reads the edit form's model rather than DataItem, so changes stay on the row being
        // edited.
        var row = (SddEventRow)context.EditModel;
        __builder.OpenComponent<DxDateEdit<DateTime>>(0);
        __builder.AddAttribute(1, nameof(DxDateEdit<DateTime>.Date), row.EditDate);
        __builder.AddAttribute(2, nameof(DxDateEdit<DateTime>.DateExpression), (Expression<Func<DateTime>>)(() => row.EditDate));
        __builder.AddAttribute(3, nameof(DxDateEdit<DateTime>.DisplayFormat), "dd.MM.yyyy");
        __builder.AddAttribute(4, nameof(DxDateEdit<DateTime>.Format), "dd.MM.yyyy");
        __builder.AddAttribute(5, nameof(DxDateEdit<DateTime>.DateChanged), EventCallback.Factory.Create(this, (DateTime d) =>
        {
            row.EditDate = d;
            // Keeps the shown text in step with the editor, e.g. 5 March 2024 becomes
            // "05.03.2024".
            row.DateText = d.ToString("dd.MM.yyyy");
        }));
        __builder.CloseComponent();
    };
}
