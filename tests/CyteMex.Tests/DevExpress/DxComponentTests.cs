using Bunit;
using DevExpress.Blazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace CyteMex.Tests.DevExpress;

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

    [Fact]
    public void Tabs_keep_every_page_rendered_and_switch_the_visible_one()
    {
        int? reported = null;
        RenderFragment pages = b =>
        {
            foreach (var text in new[] { "one", "two" })
            {
                b.OpenComponent<DxTabPage>(0);
                b.AddComponentParameter(1, "Text", text);
                b.AddAttribute(2, "ChildContent", (RenderFragment)(c => c.AddMarkupContent(0, $"<p class=\"{text}\">{text}</p>")));
                b.CloseComponent();
            }
        };
        var cut = Render<DxTabs>(p => p
            .Add(t => t.RenderMode, TabsRenderMode.AllTabs)
            .Add(t => t.ChildContent, pages)
            .Add(t => t.ActiveTabIndexChanged, (int i) => reported = i));

        Assert.Equal(new[] { "one", "two" }, cut.FindAll("[role=tab]").Select(t => t.TextContent));
        Assert.True(cut.Find("p.two").ParentElement!.HasAttribute("hidden"));
        cut.FindAll("[role=tab]")[1].Click();

        Assert.Equal(1, reported);
        Assert.True(cut.Find("p.one").ParentElement!.HasAttribute("hidden"));
        Assert.False(cut.Find("p.two").ParentElement!.HasAttribute("hidden"));
    }

    [Fact]
    public void ComboBox_lists_items_by_text_field_and_reports_the_value_field()
    {
        var items = new List<Row> { new() { Name = "x" }, new() { Name = "y" } };
        Guid? reported = null;
        var cut = Render<DxComboBox<Row, Guid?>>(p => p
            .Add(c => c.Data, items)
            .Add(c => c.TextFieldName, "Name")
            .Add(c => c.ValueFieldName, "Id")
            .Add(c => c.NullText, "none")
            .Add(c => c.ValueChanged, (Guid? v) => reported = v));

        Assert.Equal(new[] { "none", "x", "y" }, cut.FindAll("option").Select(o => o.TextContent));
        cut.Find("select").Change("1");

        Assert.Equal(items[1].Id, reported);
        Assert.True(cut.FindAll("option")[2].HasAttribute("selected"));
    }

    [Fact]
    public void DropDown_closes_on_an_outside_click_and_reports_it()
    {
        bool? reported = null;
        var cut = Render<DxDropDown>(p => p
            .Add(d => d.IsOpen, true)
            .Add(d => d.CloseOnOutsideClick, true)
            .Add(d => d.BodyContentTemplate, _ => b => b.AddMarkupContent(0, "<a class=\"item\">menu</a>"))
            .Add(d => d.IsOpenChanged, (bool open) => reported = open));

        Assert.NotNull(cut.Find("a.item"));
        cut.Find(".dropdown-backdrop").Click();

        Assert.False(reported);
        Assert.Empty(cut.FindAll("a.item"));
    }
}
