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

        // An add-on language without its server document has no catalog: every key falls back to Slovenian.
        loc.UseLanguage("it");
        Assert.Equal("Preimenuj", loc["act.rename"]);
        Assert.Equal("no.such.key", loc["no.such.key"]);
    }
}
