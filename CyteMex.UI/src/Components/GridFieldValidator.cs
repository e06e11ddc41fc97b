using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;

namespace CyteMex.UI.Components
{
    /// <summary>
    /// Napoji se na kaskadovany EditContext. V OnParametersSet si drzi vlastni
    /// ValidationMessageStore, zaregistruje handlery na OnValidationRequested / OnFieldChanged
    /// a vysledek validace promitne do <see cref="OnValidated"/> (true = jsou chyby).
    /// Nic nevykresluje.
    /// </summary>
    public class GridFieldValidator : ComponentBase, IDisposable
    {
        [CascadingParameter] public EditContext? CurrentEditContext { get; set; }

        /// <summary>
        /// Validacni delegat: dostane model edit contextu. Vraci seznam (propertyName, messageText);
        /// prazdny seznam = validni.
        /// </summary>
        [Parameter] public Func<object?, IReadOnlyList<(string Field, string Message)>>? Validate { get; set; }

        /// <summary>
        /// Volano po kazde validaci s priznakem, zda byly nalezeny chyby.
        /// </summary>
        [Parameter] public EventCallback<bool> OnValidated { get; set; }

        private EditContext? _hooked;
        private ValidationMessageStore? _store;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
        }

        protected override void OnParametersSet()
        {
            // Same context already hooked: returning here keeps handlers from being added twice on
            // each parameter update.
            if (ReferenceEquals(CurrentEditContext, _hooked))
            {
                return;
            }
            Unhook();
            _hooked = CurrentEditContext;
            if (_hooked is null)
            {
                return;
            }
            // A store of its own means Clear removes only this component's messages, not those of
            // other validators on the context.
            _store = new ValidationMessageStore(_hooked);
            _hooked.OnValidationRequested += HandleValidationRequested;
            _hooked.OnFieldChanged += HandleFieldChanged;
        }

        private void HandleValidationRequested(object? sender, ValidationRequestedEventArgs e) => Run();
        private void HandleFieldChanged(object? sender, FieldChangedEventArgs e) => Run();

        private void Run()
        {
            // Without a context, store or delegate nothing is cleared and OnValidated is not
            // raised.
            if (_hooked is null || _store is null || Validate is null)
            {
                return;
            }
            // Every run rebuilds all messages, so fields that became valid lose theirs.
            _store.Clear();
            var results = Validate(_hooked.Model);
            foreach (var (field, message) in results)
            {
                // Field names must match model property names, or messages won't pair with their
                // inputs.
                _store.Add(_hooked.Field(field), message);
            }
            // Lets message components re-render.
            _hooked.NotifyValidationStateChanged();
            if (OnValidated.HasDelegate)
            {
                // Not awaited, as Run is called from synchronous event handlers; true when any
                // message was produced.
                _ = OnValidated.InvokeAsync(results.Count > 0);
            }
        }

        private void Unhook()
        {
            if (_hooked is not null)
            {
                _hooked.OnValidationRequested -= HandleValidationRequested;
                _hooked.OnFieldChanged -= HandleFieldChanged;
            }
            _store = null;
        }

        public void Dispose() => Unhook();
    }
}
