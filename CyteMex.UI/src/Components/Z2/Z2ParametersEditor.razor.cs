using Soltelix.Core.Z2;
using Microsoft.AspNetCore.Components;
using CyteMex.UI.Services;

namespace CyteMex.UI.Components.Z2;

public partial class Z2ParametersEditor
{
    [Parameter] public string? Title { get; set; }
    [Parameter, EditorRequired] public IReadOnlyList<Z2Parameter> Parameters { get; set; } = Array.Empty<Z2Parameter>();
    [Parameter] public IReadOnlyCollection<string> TakenLabels { get; set; } = Array.Empty<string>();
    [Parameter] public Func<Guid, int> ValueCount { get; set; } = _ => 0;
    [Parameter] public EventCallback<(string Name, string Symbol, string Unit, double Default)> OnAdd { get; set; }
    [Parameter] public EventCallback<(Guid Id, string Name, string Symbol, string Unit, double Default)> OnUpdate { get; set; }
    [Parameter] public EventCallback<Guid> OnRemove { get; set; }

    [Inject] private LocService Loc { get; set; } = null!;

    private string _name = "", _symbol = "", _unit = "";
    private double _default;
    private bool _symbolTyped, _symbolCleared;
    private readonly HashSet<Guid> _invalid = new();
    private Z2Parameter? _ask;

    protected override void OnParametersSet() {
        // Drop invalid marks for rows that are gone, so a re-added list never shows a stale red
        // row.
        _invalid.RemoveWhere(id => Parameters.All(p => p.Id != id));
        // Parameters or taken labels may have changed, so an untouched proposal is recomputed
        // against the new set.
        Repropose();
    }

    // Every symbol in use: the taken labels plus the symbols of the other
    // parameters, so each symbol stays unique.
    private IEnumerable<string> Taken(Guid? except = null) => TakenLabels
        .Concat(Z2ParameterSymbols.TakenFor(
            Parameters.Where(p => !except.HasValue || p.Id != except.Value)));

    private bool IsTaken(string symbol, Guid? except = null) =>
        Taken(except).Any(t => Z2ParameterSymbols.Same(t, symbol));

    private bool CanAdd => (_name ?? "").Trim().Length > 0
        && Z2ParameterSymbols.Normalize(_symbol).Length > 0
        && !IsTaken(_symbol);

    // A symbol is either proposed (Propose) or typed and then normalized.
    // While untouched, the new symbol follows the name and unit as they are
    // typed; a cleared symbol box stays empty until the name or unit changes.
    private void Repropose() {
        if (!_symbolTyped && !_symbolCleared)
            _symbol = Z2ParameterSymbols.Propose(_name, _unit, Taken());
    }

    private void OnNameOrUnitTyped() {
        _symbolCleared = false;
        Repropose();
    }

    private void OnSymbolTyped() {
        // A symbol that normalizes to empty counts as cleared, which stops proposals until the
        // name or unit changes.
        _symbolTyped = Z2ParameterSymbols.Normalize(_symbol).Length > 0;
        _symbolCleared = !_symbolTyped;
    }

    private async Task Add() {
        if (!CanAdd) return;
        var (name, symbol, unit, def) = (
            (_name ?? "").Trim(),
            Z2ParameterSymbols.Normalize(_symbol),
            (_unit ?? "").Trim(),
            double.IsFinite(_default) ? _default : 0);
        // The form is reset before awaiting OnAdd, so a second click during the await finds CanAdd
        // false.
        _name = ""; _symbol = ""; _unit = "";
        _default = 0; _symbolTyped = false; _symbolCleared = false;
        await OnAdd.InvokeAsync((name, symbol, unit, def));
    }

    // Row edits commit when a field changes. A null argument keeps the
    // parameter's current value; a non-finite default keeps the current one.
    private Task Update(Z2Parameter p, string? name = null, string? symbol = null,
        string? unit = null, double? def = null) {
        // A blank name is ignored without marking the row invalid.
        if (name != null && name.Trim().Length == 0) return Task.CompletedTask;
        if (symbol != null) {
            symbol = Z2ParameterSymbols.Normalize(symbol);
            // The row's own id is excluded, so keeping its current symbol is not a clash.
            if (symbol.Length == 0 || IsTaken(symbol, p.Id)) {
                _invalid.Add(p.Id);
                return Task.CompletedTask;
            }
            _invalid.Remove(p.Id);
        }
        return OnUpdate.InvokeAsync((p.Id, name ?? p.Name, symbol ?? p.Symbol, unit ?? p.Unit,
            def is { } d && double.IsFinite(d) ? d : p.Default));
    }

    private Task AskRemove(Z2Parameter p) {
        // Only parameters with values need the confirmation dialog.
        if (ValueCount(p.Id) == 0) return OnRemove.InvokeAsync(p.Id);
        _ask = p;
        return Task.CompletedTask;
    }

    private Task ConfirmRemove() {
        if (_ask is not { } p) return Task.CompletedTask;
        // Cleared before the callback so the dialog closes and a repeat click does nothing.
        _ask = null;
        return OnRemove.InvokeAsync(p.Id);
    }
}
