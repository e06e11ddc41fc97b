/*
 * Prompt that offers to resume or finish an interrupted recording, showing when the interruption
 * happened and how long ago.
 */
using Microsoft.AspNetCore.Components;
using CyteMex.UI.Services;

namespace CyteMex.UI.Components;

public partial class Z2ResumePrompt
{
    [Parameter, EditorRequired] public Z2ResumeOffer Offer { get; set; } = null!;
    [Parameter] public EventCallback OnResume { get; set; }
    [Parameter] public EventCallback OnFinish { get; set; }
    [Parameter] public DateTime? Now { get; set; }

    [Inject] private LocService Loc { get; set; } = null!;

    /// <summary>
    /// Setting Now pins the current time; when it is null, the local clock is used.
    /// </summary>
    private DateTime Current => Now ?? DateTime.Now;
    private TimeSpan Gap => Current - Offer.InterruptedAtLocal;

    /// <summary>
    /// The date is added only when the interruption fell on an earlier day than Current.
    /// </summary>
    private string At => Offer.InterruptedAtLocal.ToString(
        Offer.InterruptedAtLocal.Date == Current.Date ? "HH:mm" : "dd.MM.yyyy HH:mm",
        System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Whole units are truncated: a 26 h 30 min gap shows "1 d 2 h", and a 90 min gap shows "1 h 30
    /// min".
    /// </summary>
    private string GapText => Gap.TotalDays >= 1
        ? $"{(int)Gap.TotalDays} d {Gap.Hours} h"
        : Gap.TotalHours >= 1
            ? $"{(int)Gap.TotalHours} h {Gap.Minutes} min"
            : $"{Gap.Minutes} min";
}
