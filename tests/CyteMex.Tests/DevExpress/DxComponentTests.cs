using Bunit;
using DevExpress.Blazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace CyteMex.Tests.DevExpress;

/// <summary>
/// Grid row selection and the edit form, tested directly: only the Z2 and SDD analysis views use
/// them, and those are not in the build yet. The other behaviours go through screens in DxScreenTests.
/// </summary>
public class DxComponentTests : BunitContext
{
    public class Row
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; } = "";
    }

    private static RenderFragment NameColumn => b =>
    {
        b.OpenComponent<DxGridDataColumn>(0);
        b.AddComponentParameter(1, "FieldName", "Name");
        b.AddComponentParameter(2, "Caption", "Name");
        b.CloseComponent();
    };

    [Fact]
    public void Grid_row_click_selects_the_row_and_reports_it()
    {
        var rows = new List<Row> { new() { Name = "a" }, new() { Name = "b" } };
        object? reported = null;
        var cut = Render<DxGrid>(p => p
            .Add(g => g.Data, rows)
            .Add(g => g.Columns, NameColumn)
            .Add(g => g.SelectionMode, GridSelectionMode.Single)
            .Add(g => g.AllowSelectRowByClick, true)
            .Add(g => g.SelectedDataItemChanged, (object item) => reported = item));

        Assert.Equal(new[] { "a", "b" }, cut.FindAll("tbody td").Select(td => td.TextContent));
        cut.FindAll("tbody tr")[1].Click();

        Assert.Same(rows[1], reported);
        Assert.Contains("selected", cut.FindAll("tbody tr")[1].ClassName);
        Assert.DoesNotContain("selected", cut.FindAll("tbody tr")[0].ClassName);
    }

    [Fact]
    public void Grid_edit_form_edits_a_copy_and_saves_it_through_EditModelSaving()
    {
        var rows = new List<Row> { new() { Name = "a" }, new() { Name = "b" } };
        DxGrid grid = null!;
        Row? saved = null;
        RenderFragment columns = b =>
        {
            b.OpenComponent<DxGridCommandColumn>(0);
            b.AddAttribute(1, "CellDisplayTemplate", (RenderFragment<GridCommandColumnCellDisplayTemplateContext>)(ctx => c =>
            {
                c.OpenElement(0, "button");
                c.AddAttribute(1, "class", "edit");
                c.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => grid.StartEditRowAsync(ctx.VisibleIndex)));
                c.CloseElement();
            }));
            b.CloseComponent();
            NameColumn(b);
        };
        RenderFragment<GridEditFormTemplateContext> form = ctx => b =>
        {
            var model = (Row)ctx.EditModel;
            b.OpenComponent<DxTextBox>(0);
            b.AddComponentParameter(1, "Text", model.Name);
            b.AddComponentParameter(2, "TextChanged", EventCallback.Factory.Create<string>(this, v => model.Name = v));
            b.CloseComponent();
        };
        var cut = Render<DxGrid>(p => p
            .Add(g => g.Data, rows)
            .Add(g => g.Columns, columns)
            .Add(g => g.EditMode, GridEditMode.EditForm)
            .Add(g => g.EditFormTemplate, form)
            .Add(g => g.EditModelSaving, (GridEditModelSavingEventArgs e) =>
            {
                saved = (Row)e.EditModel;
                rows[1].Name = saved.Name;
            }));
        grid = cut.Instance;

        cut.FindAll("button.edit")[1].Click();
        cut.Find(".grid-edit-form input").Change("renamed");
        Assert.Equal("b", rows[1].Name);
        cut.Find(".grid-save").Click();

        Assert.NotNull(saved);
        Assert.NotSame(rows[1], saved);
        Assert.Equal(rows[1].Id, saved!.Id);
        Assert.Empty(cut.FindAll(".grid-edit-form"));
        Assert.Contains("renamed", cut.FindAll("tbody td").Select(td => td.TextContent));
    }
}
