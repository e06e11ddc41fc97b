/*
 * Renders a settings page at "/kategorije" for browsing, adding, renaming and deleting category
 * values, one dimension at a time. The render tree is built by hand. A row of chip buttons picks
 * the dimension. The store's catalog values for that dimension fill a DevExpress grid, or an empty
 * hint if there are none. An input row below adds new values. Component fields hold the selected
 * dimension, the new-value drafts and one inline rename state keyed by row Id. Handlers change the
 * store and these fields, then the page re-renders. The component subscribes to localization
 * changes on init and unsubscribes on dispose, so its text follows language switches.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using DevExpress.Blazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Soltelix.Core.Categories;
using CyteMex.UI.Services;

namespace CyteMex.UI.Components
{
    [Route("/kategorije")]
    public class CategorizationSettings : ComponentBase, IDisposable
    {
        /// <summary>
        /// The chips are rendered in the order of this array, and DimLabel supplies each chip's
        /// text.
        /// </summary>
        private static readonly CategoryDimension[] _dims =
        {
            CategoryDimension.M,
            CategoryDimension.B,
            CategoryDimension.A,
            CategoryDimension.V,
            CategoryDimension.Custom,
        };

        /// <summary>
        /// The page opens on the M dimension.
        /// </summary>
        private CategoryDimension _selectedDim = CategoryDimension.M;
        private string _newCode = "";
        private string _newName = "";
        /// <summary>
        /// At most one grid row can be in rename mode, and null means none is. The two fields below
        /// hold that row's draft code and name.
        /// </summary>
        private Guid? _renamingId;
        private string _renameCode = "";
        private string _renameName = "";

        [Inject]
        private LocService Loc { get; set; }

        [Inject]
        private ICategoryStore Store { get; set; }

        /// <summary>
        /// Sequence numbers are fixed literals so Blazor's diff can match frames between renders.
        /// The chip loop emits 18 to 21 once per dimension.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "mma-container");
            builder.AddAttribute(2, "style", "max-width:900px;margin:0 auto;padding:1rem");

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "mma-list-header");
            builder.AddAttribute(5, "style", "margin-bottom:1rem");
            builder.OpenElement(6, "h1");
            builder.AddAttribute(7, "class", "mma-list-title");
            builder.AddAttribute(8, "style", "font-size:1.4rem");
            builder.AddContent(9, Loc["cat.title"]);
            builder.CloseElement();
            builder.OpenElement(10, "p");
            builder.AddAttribute(11, "class", "mma-list-subtitle");
            builder.AddContent(12, Loc["cat.subtitle"]);
            builder.CloseElement();
            builder.CloseElement();

            // Chip nad dimenzijama kategorizacije.
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "mma-chip-row");
            builder.AddAttribute(15, "role", "group");
            builder.AddAttribute(16, "aria-label", Loc["cat.dimAria"]);
            builder.AddAttribute(17, "style", "margin-bottom:1rem;flex-wrap:wrap");
            foreach (var dim in _dims)
            {
                // Each click handler captures its own dimension value.
                var d = dim;
                builder.OpenElement(18, "button");
                // Only the selected chip gets the "active" class. The others keep the bare
                // "mma-chip " class.
                builder.AddAttribute(19, "class", "mma-chip " + (_selectedDim == d ? "active" : ""));
                builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectDim(d)));
                builder.AddContent(21, DimLabel(d));
                builder.CloseElement();
            }
            builder.CloseElement();

            // The rows are read from the store on every render, so a store change shows up on the
            // next re-render. ToList gives both the Count check and the grid one materialized
            // list.
            var rows = Store.GetCatalog().Values(_selectedDim).ToList();

            if (rows.Count == 0)
            {
                builder.OpenElement(22, "p");
                builder.AddAttribute(23, "class", "mma-empty-hint");
                builder.AddContent(24, Loc["cat.empty"]);
                builder.CloseElement();
            }
            else
            {
                builder.OpenComponent<DxGrid>(25);
                // Rows are keyed by their Id property, which matches the Category.Id used by the
                // rename and delete actions.
                builder.AddComponentParameter(26, "Data", (object)rows);
                builder.AddComponentParameter(27, "ShowAllRows", true);
                builder.AddComponentParameter(28, "KeyFieldName", "Id");
                builder.AddComponentParameter(29, "CssClass", "mma-activities-grid");
                builder.AddComponentParameter(30, "Columns", (RenderFragment)BuildColumns);
                builder.CloseComponent();
            }

            // Dodavanje nove vrijednosti.
            builder.OpenElement(31, "div");
            builder.AddAttribute(32, "class", "mma-input-row");
            builder.AddAttribute(33, "style", "margin-top:0.75rem");
            // Enter in either textbox of this row bubbles up to here and calls AddValue. AddValue
            // checks the inputs itself, so Enter with a blank field does nothing.
            builder.AddAttribute(34, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, (KeyboardEventArgs e) =>
            {
                if (e.Key == "Enter")
                    AddValue();
            }));

            builder.OpenComponent<DxTextBox>(35);
            // OnInput updates _newCode on every keystroke, so the Add button's Enabled state and
            // the Enter handler see the current text without waiting for blur.
            builder.AddComponentParameter(36, "BindValueMode", BindValueMode.OnInput);
            builder.AddComponentParameter(37, "NullText", Loc["cat.code"]);
            builder.AddComponentParameter(38, "CssClass", "mma-input");
            builder.AddComponentParameter(39, "style", "width:6rem");
            builder.AddComponentParameter(40, "Text", _newCode);
            builder.AddComponentParameter(41, "TextChanged", EventCallback.Factory.Create<string>(this, value => _newCode = value));
            builder.AddComponentParameter(42, "TextExpression", (Expression<Func<string>>)(() => _newCode));
            builder.CloseComponent();

            builder.OpenComponent<DxTextBox>(43);
            builder.AddComponentParameter(44, "BindValueMode", BindValueMode.OnInput);
            builder.AddComponentParameter(45, "NullText", Loc["cat.name"]);
            builder.AddComponentParameter(46, "CssClass", "mma-input mma-input-flex");
            builder.AddComponentParameter(47, "Text", _newName);
            builder.AddComponentParameter(48, "TextChanged", EventCallback.Factory.Create<string>(this, value => _newName = value));
            builder.AddComponentParameter(49, "TextExpression", (Expression<Func<string>>)(() => _newName));
            builder.CloseComponent();

            builder.OpenComponent<DxButton>(50);
            builder.AddComponentParameter(51, "Text", Loc["cat.add"]);
            builder.AddComponentParameter(52, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, AddValue));
            builder.AddComponentParameter(53, "CssClass", "mma-btn mma-btn-primary");
            // This is the same both-non-blank rule that AddValue applies, so the button and the
            // Enter key agree.
            builder.AddComponentParameter(54, "Enabled", !string.IsNullOrWhiteSpace(_newCode) && !string.IsNullOrWhiteSpace(_newName));
            builder.CloseComponent();
            builder.CloseElement();

            // Nazad.
            builder.OpenElement(55, "div");
            builder.AddAttribute(56, "style", "margin-top:1.5rem");
            builder.OpenComponent<BackButton>(57);
            builder.AddComponentParameter(58, "Label", Loc["cat.back"]);
            builder.AddComponentParameter(59, "Href", "/");
            builder.CloseComponent();
            builder.CloseElement();

            builder.CloseElement();
        }

        /// <summary>
        /// The Code and Name columns are bound by field name. The third column has no FieldName, so
        /// all of its content comes from the cell template.
        /// </summary>
        private void BuildColumns(RenderTreeBuilder builder)
        {
            builder.OpenComponent<DxGridDataColumn>(0);
            builder.AddComponentParameter(1, "FieldName", "Code");
            builder.AddComponentParameter(2, "Caption", Loc["cat.code"]);
            builder.CloseComponent();

            builder.OpenComponent<DxGridDataColumn>(3);
            builder.AddComponentParameter(4, "FieldName", "Name");
            builder.AddComponentParameter(5, "Caption", Loc["cat.name"]);
            builder.CloseComponent();

            builder.OpenComponent<DxGridDataColumn>(6);
            builder.AddComponentParameter(7, "Caption", Loc["cat.actions"]);
            builder.AddComponentParameter(8, "Width", "220px");
            // The template casts each DataItem to Category, so the grid's Data must contain
            // Category items. BuildActionsCell runs for every row on every grid render.
            builder.AddComponentParameter(9, "CellDisplayTemplate",
                (RenderFragment<GridDataColumnCellDisplayTemplateContext>)(context =>
                    cellBuilder => BuildActionsCell(cellBuilder, (Category)context.DataItem)));
            builder.CloseComponent();
        }

        /// <summary>
        /// A row whose Id matches _renamingId gets inline inputs plus confirm and cancel buttons.
        /// Every other row gets Rename and Delete buttons. The two branches use separate sequence
        /// ranges, 0–24 and 25–36.
        /// </summary>
        private void BuildActionsCell(RenderTreeBuilder builder, Category cat)
        {
            if (_renamingId == cat.Id)
            {
                builder.OpenElement(0, "div");
                builder.AddAttribute(1, "style", "display:flex;gap:0.25rem;align-items:center");
                // Key presses in either input bubble up to this div. Enter confirms the rename and
                // Escape cancels it.
                builder.AddAttribute(2, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, (KeyboardEventArgs e) =>
                {
                    if (e.Key == "Enter")
                        ConfirmRename(cat.Id);
                    else if (e.Key == "Escape")
                        CancelRename();
                }));

                builder.OpenElement(3, "input");
                builder.AddAttribute(4, "type", "text");
                builder.AddAttribute(5, "class", "mma-input");
                builder.AddAttribute(6, "style", "width:5rem");
                // The input shows the draft value, and oninput writes each keystroke back to it. A
                // null value is stored as an empty string.
                builder.AddAttribute(7, "value", _renameCode);
                builder.AddAttribute(8, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) =>
                {
                    _renameCode = e.Value?.ToString() ?? string.Empty;
                }));
                builder.CloseElement();

                builder.OpenElement(9, "input");
                builder.AddAttribute(10, "type", "text");
                builder.AddAttribute(11, "class", "mma-input");
                builder.AddAttribute(12, "style", "flex:1;min-width:4rem");
                builder.AddAttribute(13, "value", _renameName);
                builder.AddAttribute(14, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) =>
                {
                    _renameName = e.Value?.ToString() ?? string.Empty;
                }));
                builder.CloseElement();

                builder.OpenElement(15, "button");
                builder.AddAttribute(16, "class", "mma-btn mma-btn-primary");
                builder.AddAttribute(17, "style", "padding:0.15rem 0.4rem");
                // The handler confirms against this row's own Id, not against whatever _renamingId
                // holds when it is clicked.
                builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ConfirmRename(cat.Id)));
                builder.AddContent(19, "✓");
                builder.CloseElement();

                builder.OpenElement(20, "button");
                builder.AddAttribute(21, "class", "mma-btn");
                builder.AddAttribute(22, "style", "padding:0.15rem 0.4rem");
                builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelRename));
                builder.AddContent(24, "✗");
                builder.CloseElement();

                builder.CloseElement();
                return;
            }

            builder.OpenElement(25, "div");
            builder.AddAttribute(26, "style", "display:flex;gap:0.25rem");

            builder.OpenElement(27, "button");
            builder.AddAttribute(28, "class", "mma-btn");
            builder.AddAttribute(29, "style", "padding:0.15rem 0.4rem");
            // StartRename seeds the drafts with the row's current code and name. Confirming
            // without edits therefore stores the same values, trimmed.
            builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => StartRename(cat.Id, cat.Code, cat.Name)));
            builder.AddContent(31, Loc["cat.rename"]);
            builder.CloseElement();

            builder.OpenElement(32, "button");
            builder.AddAttribute(33, "class", "mma-btn");
            builder.AddAttribute(34, "style", "color:#c62828;padding:0.15rem 0.4rem");
            builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteValue(cat.Id)));
            builder.AddContent(36, Loc["cat.delete"]);
            builder.CloseElement();

            builder.CloseElement();
        }

        /// <summary>
        /// The subscription is paired with the removal in Dispose.
        /// </summary>
        protected override void OnInitialized() => Loc.Changed += OnLocChanged;

        /// <summary>
        /// InvokeAsync runs StateHasChanged on the component's dispatcher, because the Changed
        /// event may be raised from outside it.
        /// </summary>
        private void OnLocChanged() => InvokeAsync(StateHasChanged);

        /// <summary>
        /// Without this removal, the service would keep a reference to the disposed component and
        /// keep asking it to re-render.
        /// </summary>
        public void Dispose() => Loc.Changed -= OnLocChanged;

        /// <summary>
        /// Any dimension without a mapping falls back to its enum name.
        /// </summary>
        private string DimLabel(CategoryDimension dim) => dim switch
        {
            CategoryDimension.M => Loc["mma.colM"],
            CategoryDimension.B => Loc["mma.colB"],
            CategoryDimension.A => Loc["mma.colA"],
            CategoryDimension.V  => Loc["mma.colV"],
            CategoryDimension.Custom   => Loc["mma.custom"],
            _ => dim.ToString(),
        };

        /// <summary>
        /// Switching dimension drops any rename in progress, because that Id belongs to another
        /// dimension's list. The new-value drafts are kept. There is no explicit StateHasChanged
        /// here, because the chip's EventCallback targets this component and it re-renders after
        /// the handler.
        /// </summary>
        private void SelectDim(CategoryDimension dim)
        {
            _selectedDim = dim;
            _renamingId = null;
            _renameCode = "";
            _renameName = "";
        }

        /// <summary>
        /// Both fields must be non-blank. The values are trimmed before storing, so "  X1 " and "
        /// Alpha" become "X1" and "Alpha". The inputs are then cleared for the next entry.
        /// </summary>
        private void AddValue()
        {
            if (string.IsNullOrWhiteSpace(_newCode) || string.IsNullOrWhiteSpace(_newName))
                return;
            Store.AddValue(_selectedDim, _newCode.Trim(), _newName.Trim());
            _newCode = "";
            _newName = "";
            StateHasChanged();
        }

        private void StartRename(Guid id, string code, string name)
        {
            _renamingId = id;
            _renameCode = code;
            _renameName = name;
        }

        /// <summary>
        /// Only the code is required; a blank name is stored as an empty string. With a blank code,
        /// the method returns and the row stays in edit mode. The draft fields are not cleared
        /// here, since the next StartRename overwrites them.
        /// </summary>
        private void ConfirmRename(Guid id)
        {
            if (string.IsNullOrWhiteSpace(_renameCode))
                return;
            // The rename goes to the dimension currently selected. SelectDim clears rename mode,
            // so this is the dimension the row was listed under.
            Store.RenameValue(_selectedDim, id, _renameCode.Trim(), _renameName.Trim());
            _renamingId = null;
            StateHasChanged();
        }

        private void CancelRename()
        {
            _renamingId = null;
            _renameCode = "";
            _renameName = "";
        }

        /// <summary>
        /// If the deleted row was being renamed, the rename state is cleared so no edit targets a
        /// missing Id.
        /// </summary>
        private void DeleteValue(Guid id)
        {
            Store.DeleteValue(_selectedDim, id);
            if (_renamingId == id)
                _renamingId = null;
            StateHasChanged();
        }
    }
}
