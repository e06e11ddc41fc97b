using CyteMex.UI.Services;

namespace CyteMex.Tests.Services;

public class LocServiceTests
{
    [Fact]
    public void MissingKey_FallsBackToSlovenian_ThenToTheKey()
    {
        using var host = new ServiceHost();
        var loc = host.Get<LocService>();

        loc.UseLanguage("en");
        Assert.Equal("Rename", loc["act.rename"]);

        // German has no embedded catalog: every key falls back to Slovenian.
        loc.UseLanguage("de");
        Assert.Equal("Preimenuj", loc["act.rename"]);
        Assert.Equal("no.such.key", loc["no.such.key"]);
    }
}
