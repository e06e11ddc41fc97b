/*
 * Two tests for the KIM screens, each run with a session that holds the Kim module. One creates an
 * assessment from the list and follows the navigation to it. The other fills the LHC form of a
 * stored assessment and checks that the store, the scoring and the status badge agree. Both read
 * back through the store from the shared context, so whatever the markup writes is the same data
 * the assertions see.
 */
using Bunit;
using CyteMex.UI.Components;
using CyteMex.UI.Components.Kim;
using CyteMex.UI.Services;
using Microsoft.AspNetCore.Components;
using Soltelix.Core.Auth;
using Soltelix.Core.Kim;

namespace CyteMex.Tests.UI;

public class KimAssessmentTests : UiContext
{
    /// <summary>The list's markup handlers (@bind, @onclick) run only through the project's _Imports.razor.</summary>
    [Fact]
    public void The_list_creates_an_assessment_and_opens_it()
    {
        // The session must exist before the view renders.
        SignIn(TenantModules.Kim);
        var list = Render<KimListView>();

        list.Find("input.mma-input-flex").Input("Loading bay");
        list.Find("button.mma-btn-primary").Click();

        var a = Assert.Single(Get<IKimStore>().GetAssessments(), x => x.Name == "Loading bay");
        // The navigation after creating may complete after the click returns, so the URI is polled
        // until it matches or the context's wait timeout runs out.
        list.WaitForAssertion(() => Assert.EndsWith($"/kim/{a.Id}", Get<NavigationManager>().Uri));
        // Going back to the list lets the open button of the new entry be checked as a second way
        // to reach the same URI.
        Get<NavigationManager>().NavigateTo("/kim");
        list.Find("li.mma-study-item .mma-open-btn").Click();
        Assert.EndsWith($"/kim/{a.Id}", Get<NavigationManager>().Uri);
    }

    [Fact]
    public void Scores_an_LHC_method_entered_through_its_form()
    {
        SignIn(TenantModules.Kim);
        var store = Get<IKimStore>();
        var id = store.CreateAssessment("Loading bay").Id;
        var cut = Render<KimAssessmentView>(p => p.Add(v => v.Id, id));

        cut.Find("button[data-tab=methods]").Click();
        cut.Find("button.kim-method-add[data-method=Lhc]").Click();
        // A newly added method starts in the blank state before any field is entered.
        Assert.Equal("blank", cut.Find(".kim-method[data-method=Lhc] .kim-method-status").GetAttribute("data-state"));
        cut.Find("[data-form=Lhc] [data-field=frequencyPerDay] input").Change("200");
        cut.Find("[data-form=Lhc] [data-field=loadMassKg] input").Change("15");
        cut.Find("[data-form=Lhc] [data-field=posturePictogram] button[data-value='2']").Click();

        var lhc = store.GetAssessment(id)!.Lhc!;
        Assert.Equal((200, 15.0, 2), (lhc.FrequencyPerDay, lhc.LoadMassKg, lhc.PosturePictogram));
        // The badge text is expected as the men's points, a slash, then the women's points,
        // computed by scoring the stored assessment directly.
        var result = KimScoring.Score(store.GetAssessment(id)!).Methods.Single(o => o.Method == KimMethod.Lhc);
        Assert.Equal(KimOutcomeState.Scored, result.State);
        var status = cut.Find(".kim-method[data-method=Lhc] .kim-method-status");
        Assert.Equal("scored", status.GetAttribute("data-state"));
        Assert.Equal($"{KimMethodScore.Points(result.Result!.Men)} / {KimMethodScore.Points(result.Result.Women)}", status.TextContent);
    }
}
