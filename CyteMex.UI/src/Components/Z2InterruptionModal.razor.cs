/*
 * Modal that collects a typed description and passes it to the parent through OnConfirm. OnDismiss
 * closes it without sending any text.
 */
using Microsoft.AspNetCore.Components;
using Soltelix.Core.Z2;
using CyteMex.UI.Services;

namespace CyteMex.UI.Components;

public partial class Z2InterruptionModal
{
    [Parameter, EditorRequired] public Z2RecordingClock Clock { get; set; } = null!;

    [Parameter] public double StartSeconds { get; set; }

    [Parameter] public EventCallback<string> OnConfirm { get; set; }
    [Parameter] public EventCallback OnDismiss { get; set; }

    private string _desc = "";

    /// <summary>
    /// The "0" format rounds the hour-minute value to a whole number instead of truncating it.
    /// </summary>
    private static string WholeHm(double seconds) => Z2Time.HmFromSeconds(seconds).ToString("0");

    private Task Confirm() => OnConfirm.InvokeAsync(_desc);
    private Task Dismiss() => OnDismiss.InvokeAsync();
}
