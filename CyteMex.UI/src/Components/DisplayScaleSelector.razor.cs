/*
 * Renders a dropdown of the display-scale levels from DisplayScaleService.Levels, with the option
 * that equals Scale.Percent marked selected and each label taken from Loc. When the user picks an
 * option, its value is parsed and handed to Scale.SetPercent. The component subscribes to the
 * Changed events of both services in OnInitialized and re-renders when either fires, and it
 * unsubscribes in Dispose.
 */
using System;
using Microsoft.AspNetCore.Components;
using CyteMex.UI.Services;

namespace CyteMex.UI.Components
{
    // Change the application display scale. The level list comes from
    // DisplayScaleService.
    public class DisplayScaleSelector : ComponentBase, IDisposable
    {
        [Inject] private LocService Loc { get; set; } = default!;
        [Inject] private DisplayScaleService Scale { get; set; } = default!;

        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenElement(0, "select");
            __builder.AddAttribute(1, "class", "app-lang-select app-scale-select");
            __builder.AddAttribute(2, "title", Loc["scale.label"]);
            __builder.AddAttribute(3, "aria-label", Loc["scale.label"]);
            __builder.AddAttribute(4, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, OnChange));
            foreach (var level in DisplayScaleService.Levels)
            {
                __builder.OpenElement(5, "option");
                __builder.AddAttribute(6, "value", level);
                // Only the option equal to the current percent gets selected, so a percent not in
                // Levels leaves no option selected.
                __builder.AddAttribute(7, "selected", level == Scale.Percent);
                __builder.AddContent(8, Loc[$"scale.{level}"]);
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }

        protected override void OnInitialized()
        {
            Scale.Changed += OnChanged;
            Loc.Changed += OnChanged;
        }

        /// <summary>
        /// InvokeAsync runs StateHasChanged on the renderer's dispatcher, since the service events
        /// may fire from another context.
        /// </summary>
        private void OnChanged() => InvokeAsync(StateHasChanged);

        /// <summary>
        /// A null value becomes a null string here, and Parse decides the result.
        /// </summary>
        private void OnChange(ChangeEventArgs e) =>
            Scale.SetPercent(DisplayScaleService.Parse(e.Value?.ToString()));

        /// <summary>
        /// Without removing these handlers, the services would keep calling back into a disposed
        /// component.
        /// </summary>
        public void Dispose()
        {
            Scale.Changed -= OnChanged;
            Loc.Changed -= OnChanged;
        }
    }
}
