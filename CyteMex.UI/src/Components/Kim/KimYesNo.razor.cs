using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using CyteMex.UI.Services;

namespace CyteMex.UI.Components.Kim;

/// <summary>
/// Binary Yes / No answer rendered as two toggle buttons inside a fieldset.
///
/// The widget binds to the question's <see cref="bool"/> (or null while
/// unanswered) directly — changes go out through <see cref="ValueChanged"/>.
/// Tapping the answer that is already selected clears it again.
/// </summary>
public partial class KimYesNo
{
    /// <summary>Localization key of the question text; its last dotted
    /// segment is also written to the fieldset's data-field attribute.</summary>
    [Parameter, EditorRequired] public string QuestionKey { get; set; } = "";

    /// <summary>true = yes, false = no, null = not yet answered.</summary>
    [Parameter] public bool? Value { get; set; }
    [Parameter] public EventCallback<bool?> ValueChanged { get; set; }

    /// <summary>
    /// Keys without a match depend on LocService.
    /// </summary>
    [Inject] private LocService Loc { get; set; } = default!;

    // the field name is the question key with any group prefix
    // removed, e.g. "screening.neural" → "neural"
    private string Field =>
        QuestionKey[(QuestionKey.LastIndexOf('.') + 1)..];

    /// <summary>
    /// Sending null when the tapped answer is already selected is what makes a second tap clear the
    /// question. The parent must write the new value back into Value, because the buttons only
    /// reflect Value.
    /// </summary>
    private Task Pick(bool answer) =>
        ValueChanged.InvokeAsync(Value == answer ? null : answer);
}
