/*
 * Checks that the module home, for a user whose modules lack MMA, navigates to the Z2 module as
 * the first enabled one and renders no markup itself.
 */
using Bunit;
using CyteMex.UI.Components;
using Microsoft.AspNetCore.Components;
using Soltelix.Core.Auth;

namespace CyteMex.Tests.UI;

public class ModuleHomeTests : UiContext
{
    [Fact]
    public void A_user_without_MMA_is_sent_to_the_first_enabled_module()
    {
        SignIn(TenantModules.Z2 | TenantModules.Kim);

        var cut = Render<ModuleHome>();

        Assert.EndsWith("/z2", Get<NavigationManager>().Uri);
        Assert.Empty(cut.Markup.Trim());
    }
}
