/*
 * Shows its child content only when the shared auth state has a current user. Until then it shows
 * a demo gate if demo mode is enabled, and the login screen otherwise. It subscribes to the auth
 * state's change event on initialization and unsubscribes on disposal, so that each sign-in or
 * sign-out re-renders the gate.
 */
using System;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using CyteMex.UI.Services;
using CyteMex.UI.Services.Demo;

namespace CyteMex.UI.Components;

public class AuthGate : ComponentBase, IDisposable
{
    [Inject] private DemoOptions Demo { get; set; } = null!;
    [Inject] private AuthState State { get; set; } = null!;
    [Parameter] public RenderFragment? ChildContent { get; set; }

    protected override void OnInitialized()
    {
        State.Changed += OnAuthChanged;
    }

    private void OnAuthChanged()
    {
        // Goes through InvokeAsync so the re-render runs on the renderer's dispatcher whatever
        // thread raised the event; the returned task is discarded.
        _ = InvokeAsync(StateHasChanged);
    }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        if (State.CurrentUser == null)
        {
            if (Demo.Enabled)
            {
                __builder.OpenComponent<DemoGate>(0);
                __builder.CloseComponent();
            }
            else
            {
                __builder.OpenComponent<LoginScreen>(1);
                __builder.CloseComponent();
            }

            return;
        }

        __builder.AddContent(2, ChildContent);
    }

    public void Dispose() => State.Changed -= OnAuthChanged;
}
