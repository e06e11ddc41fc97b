/*
 * Renders a folder dropdown above a grid and keeps it in step with the current language.
 * OnInitialized subscribes to locale changes before building the model, and Dispose removes that
 * subscription. Each render reads fresh labels, so a language switch only needs a re-render.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using CyteMex.UI.Services;

namespace CyteMex.UI.Components
{
    /// <summary>
    /// Filtr slozek nad gridem. Strom slozek se nacte z <see cref="IHierarchyReader"/>
    /// v OnInitialized. Vyberem se vyvola <see cref="FilterChanged"/> s predikatem
    /// <see cref="FolderFilterModel.Matches"/>. Bez slozek se nic nevykresli.
    /// </summary>
    public class FolderFilter : ComponentBase, IDisposable
    {
        [Inject] private LocService Loc { get; set; } = default!;
        [Inject] private IHierarchyReader Folders { get; set; } = default!;

        [Parameter] public EventCallback<Func<Guid, bool>> FilterChanged { get; set; }

        private FolderFilterModel _model = default!;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            var model = _model;
            if (model is null || !model.HasFolders)
            {
                return;
            }
            builder.OpenElement(0, "select");
            builder.AddAttribute(1, "class", "mma-input mma-folder-filter");
            builder.AddAttribute(2, "aria-label", Loc["list.folderFilter"]);
            // Creating the callback with this as receiver makes the component re-render after
            // OnChange, so the selected option follows the new value.
            builder.AddAttribute(3, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnChange));
            foreach (var (value, label) in _model.Options(Loc["list.folderAll"], Loc["list.folderUnfiled"]))
            {
                builder.OpenElement(4, "option");
                builder.AddAttribute(5, "value", value);
                // Selection is recomputed on every render, so a re-render after a language switch
                // keeps the current choice.
                builder.AddAttribute(6, "selected", value == _model.Selected);
                builder.AddContent(7, label);
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        protected override void OnInitialized()
        {
            Loc.Changed += OnLocChanged;
            _model = new FolderFilterModel(Folders.GetHierarchy());
        }

        private async Task OnChange(ChangeEventArgs e)
        {
            // A missing value falls back to "all".
            _model.Selected = e.Value?.ToString() ?? "all";
            await FilterChanged.InvokeAsync(_model.Matches);
        }

        /// <summary>
        /// InvokeAsync marshals the event onto the renderer's context, since Changed may be raised
        /// from elsewhere.
        /// </summary>
        private void OnLocChanged() => InvokeAsync(StateHasChanged);
        public void Dispose() => Loc.Changed -= OnLocChanged;
    }
}
