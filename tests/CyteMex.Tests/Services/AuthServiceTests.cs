/*
 * Runs AuthService against an IAuthApi that answers every login and refresh with one fixed
 * response, and a file bundle store in the host's temp folder. The online login leaves an offline
 * bundle for the given PIN. After logout the PIN alone opens a session without an access token.
 * MaxPinFailures wrong PINs in a row wipe the bundle, so even the right PIN then finds none.
 */
using CyteMex.UI.Services;
using Soltelix.Core.Auth;

namespace CyteMex.Tests.Services;

public class AuthServiceTests
{
    /// <summary>
    /// The request is ignored, so any username and password succeed.
    /// </summary>
    private sealed class OneUserAuthApi(AuthResponse response) : IAuthApi
    {
        public Task<AuthResponse> LoginAsync(LoginRequest request) => Task.FromResult(response);
        public Task<AuthResponse> RefreshAsync(RefreshRequest request) => Task.FromResult(response);
    }

    [Fact]
    public async Task OfflinePin_RightPinOpensSession_FiveWrongPinsWipeBundle()
    {
        using var host = new ServiceHost();
        var bundles = new FileOfflineBundleStore(Path.Combine(host.Dir, "auth"));
        var user = new AuthUserInfo { Id = Guid.NewGuid(), Username = "ana", DisplayName = "Ana" };
        var api = new OneUserAuthApi(new AuthResponse
        {
            AccessToken = "a", AccessTokenExpiresUtc = DateTime.UtcNow.AddHours(1),
            RefreshToken = "r", RefreshTokenExpiresUtc = DateTime.UtcNow.AddDays(30), User = user,
        });
        var state = new AuthState();
        var auth = new AuthService(api, bundles, state, "dev-1");

        Assert.Equal(OnlineLoginResult.Success, await auth.LoginOnlineAsync("ana", "pw", "1234"));
        auth.Logout();

        Assert.Equal(OfflineLoginResult.Success, await auth.LoginOfflineAsync("ana", "1234"));
        Assert.Equal(user.Id, state.CurrentUser!.Id);
        // An offline session restores only the user; no access token is set.
        Assert.Null(state.AccessToken);
        auth.Logout();

        // The loop gives MaxPinFailures − 1 wrong PINs that report WrongPin. The next wrong PIN is
        // the one that wipes the bundle.
        for (int i = 1; i < AuthService.MaxPinFailures; i++)
            Assert.Equal(OfflineLoginResult.WrongPin, await auth.LoginOfflineAsync("ana", "9999"));
        Assert.Equal(OfflineLoginResult.BundleWiped, await auth.LoginOfflineAsync("ana", "9999"));
        Assert.Null(bundles.Get("ana"));
        // Once wiped, the correct PIN gets NoBundle and opens no session.
        Assert.Equal(OfflineLoginResult.NoBundle, await auth.LoginOfflineAsync("ana", "1234"));
        Assert.Null(state.CurrentUser);
    }
}
