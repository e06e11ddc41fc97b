/*
 * Starts the server app in-process with a users file holding one user, whose password hash comes
 * from PasswordHasher. The tests then talk to it only through the app's HTTP clients. Device
 * builds one device: an AuthService with its own offline bundle folder, plus a factory of
 * HttpClients whose requests carry the session token. SignedIn logs such a device in online and
 * returns that factory. The tests cover sign-in, refresh, a refused password, and a push then pull
 * between two SQLite databases. They also cover a media round trip, TOTP enrolment with the MFA
 * step it then adds to sign-in, and activity suggestions. xUnit runs InitializeAsync and
 * DisposeAsync around each test, so every test gets a fresh server and folder.
 */
using System.Security.Cryptography;
using CyteMex.Data;
using CyteMex.Sync;
using CyteMex.Tests.Data;
using CyteMex.UI.Services;
using Microsoft.AspNetCore.Builder;
using Soltelix.Core.Ai;
using Soltelix.Core.Auth;
using Soltelix.Core.Categories;
using Soltelix.Core.Sync;
using Soltelix.Core.Z2;
using SyncServer;

namespace CyteMex.Tests.Server;

/// <summary>The app's own clients against the backend stand-in, started in-process on a free port.</summary>
public sealed class SyncServerTests : IAsyncLifetime
{
    private const string Password = "Meritev-2026";
    /// <summary>
    /// Holds the users file and every device's auth folder, and is deleted recursively in
    /// DisposeAsync.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("cytemex-server-").FullName;
    private WebApplication _server = null!;
    private Uri _base = null!;

    public async Task InitializeAsync()
    {
        var users = Path.Combine(_dir, "users.json");
        // The $$ raw string keeps single braces literal for the JSON, while {{...}} interpolates.
        File.WriteAllText(users, $$"""
            [{"id":"{{Guid.NewGuid()}}","username":"ana","passwordHash":"{{PasswordHasher.Hash(Password)}}","displayName":"Ana","modules":31}]
            """);
        // Port 0 lets the OS choose a free port, and the bound address is read back from Urls.
        _server = await SyncServerApp.StartAsync(["--urls", "http://127.0.0.1:0", "--users", users]);
        _base = new Uri(_server.Urls.First());
    }

    public async Task DisposeAsync()
    {
        await _server.DisposeAsync();
        Directory.Delete(_dir, true);
    }

    /// <summary>A device as the app joins it: AuthService over HttpAuthApi, and a factory of
    ///   clients that carry its session's token through AuthMessageHandler.</summary>
    private (AuthService Auth, AuthState State, Func<HttpClient> Client) Device(string deviceId)
    {
        var state = new AuthState();
        // Auth calls go through a plain client because login carries no token.
        var auth = new AuthService(new HttpAuthApi(new HttpClient { BaseAddress = _base }),
            new FileOfflineBundleStore(Path.Combine(_dir, deviceId, "auth")), state, deviceId);
        // Each call builds a new HttpClient whose AuthMessageHandler takes the token from this
        // device's auth and state. A plain HttpClientHandler does the actual sending.
        return (auth, state, () => new HttpClient(new AuthMessageHandler(auth, state) { InnerHandler = new HttpClientHandler() }) { BaseAddress = _base });
    }

    private async Task<Func<HttpClient>> SignedIn(string deviceId)
    {
        var device = Device(deviceId);
        // The third argument is the PIN, the same one AuthServiceTests later uses for offline
        // sign-in.
        Assert.Equal(OnlineLoginResult.Success, await device.Auth.LoginOnlineAsync("ana", Password, "1234"));
        return device.Client;
    }

    [Fact]
    public async Task Online_sign_in_opens_a_session_and_a_wrong_password_is_refused()
    {
        var (auth, state, client) = Device("dev-a");
        Assert.Equal(OnlineLoginResult.InvalidCredentials, await auth.LoginOnlineAsync("ana", "wrong", "1234"));
        // Without a session the MFA status call is expected to fail with HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() => new HttpMfaApi(client()).GetStatusAsync());

        Assert.Equal(OnlineLoginResult.Success, await auth.LoginOnlineAsync("ana", Password, "1234"));
        // Display name and modules come back from the server's user record.
        Assert.Equal(("Ana", TenantModulesDefaults.All), (state.CurrentUser!.DisplayName, state.CurrentUser.Modules));
        Assert.False((await new HttpMfaApi(client()).GetStatusAsync()).TotpEnabled);
        var user = state.CurrentUser.Id;
        // A refresh must keep the same user in the state.
        Assert.True(await auth.TryRefreshAsync());
        Assert.Equal(user, state.CurrentUser!.Id);
    }

    [Fact]
    public async Task An_analysis_pushed_from_one_device_is_pulled_by_another()
    {
        using var dbA = new TempSyncDb();
        using var dbB = new TempSyncDb();
        var analysis = new Z2Analysis { Id = Guid.NewGuid(), Name = "Line 3" };
        // Saving through the store with A's op log queues the change that A's sync then pushes.
        new SqliteDocumentStore(dbA.Factory, dbA.OpLog).Save(new SyncDocument
        {
            Id = analysis.Id, Type = "Z2Analysis", PayloadJson = SyncJson.Serialize(analysis), DeviceId = "dev-a",
            CreatedUtc = DateTime.UtcNow,
        });

        // A syncs first, so the server already holds the document when B pulls.
        await SyncOf(dbA, "dev-a", await SignedIn("dev-a")).SyncAsync();
        await SyncOf(dbB, "dev-b", await SignedIn("dev-b")).SyncAsync();

        var pushed = new SqliteDocumentStore(dbA.Factory, dbA.OpLog).Get(analysis.Id)!;
        var pulled = new SqliteDocumentStore(dbB.Factory, dbB.OpLog).Get(analysis.Id)!;
        // The server assigns a nonzero version, and a completed push leaves A with no pending ops.
        Assert.NotEqual(0, pushed.Version);
        Assert.Empty(dbA.OpLog.DocumentsWithOps());
        Assert.Equal("Line 3", SyncJson.Deserialize<Z2Analysis>(pulled.PayloadJson)!.Name);
        // B gets the version and update time the server gave A's copy.
        Assert.Equal((pushed.Version, pushed.UpdatedUtc), (pulled.Version, pulled.UpdatedUtc));
    }

    private static SyncService SyncOf(TempSyncDb db, string deviceId, Func<HttpClient> client) =>
        new(new SqliteLocalStore(db.Factory, db.OpLog), new HttpSyncApiClient(client()), deviceId, db.OpLog, new DeferAllInteraction());

    [Fact]
    public async Task A_medium_uploads_and_downloads_intact()
    {
        var media = new HttpMediaApiClient((await SignedIn("dev-a"))());
        var id = Guid.NewGuid();
        var bytes = RandomNumberGenerator.GetBytes(300_000);
        // An unknown id downloads as null rather than throwing.
        Assert.Null(await media.DownloadAsync(id));

        await media.UploadAsync(id, "video/mp4", new MemoryStream(bytes));

        using var back = await media.DownloadAsync(id);
        using var copy = new MemoryStream();
        await back!.CopyToAsync(copy);
        // 300,000 random bytes must come back byte for byte.
        Assert.Equal(bytes, copy.ToArray());
    }

    [Fact]
    public async Task Totp_enrolment_confirms_with_a_computed_code_rejects_a_wrong_one_and_guards_the_sign_in()
    {
        var mfa = new HttpMfaApi((await SignedIn("dev-a"))());
        var enrolment = await mfa.BeginTotpAsync();
        Assert.Contains($"secret={enrolment.Secret}", enrolment.Uri);
        // The code is computed locally from the enrolment secret for the current time step.
        var code = Totp.Code(enrolment.Secret, Totp.StepAt(DateTime.UtcNow));
        // Adding 500,000 modulo 1,000,000 always changes a six-digit code, and D6 keeps leading
        // zeros. For example 700001 gives "200001" and 500123 gives "000123".
        var wrong = ((int.Parse(code) + 500_000) % 1_000_000).ToString("D6");

        Assert.False(await mfa.ConfirmTotpAsync(wrong));
        // A wrong attempt does not block the right code afterwards.
        Assert.True(await mfa.ConfirmTotpAsync(code));
        Assert.True((await mfa.GetStatusAsync()).TotpEnabled);

        var (auth, state, _) = Device("dev-b");
        // With TOTP on, a second device gets MfaRequired after the password instead of a session.
        Assert.Equal(OnlineLoginResult.MfaRequired, await auth.LoginOnlineAsync("ana", Password, "1234"));
        Assert.Equal(MfaCompleteResult.WrongCode, await auth.CompleteMfaAsync(MfaMethods.Totp, wrong));
        Assert.Equal(MfaCompleteResult.Success, await auth.CompleteMfaAsync(MfaMethods.Totp, code));
        Assert.Equal("Ana", state.CurrentUser!.DisplayName);
    }

    [Fact]
    public async Task Activity_suggestions_come_from_the_standard_catalogue()
    {
        var ai = new HttpAiSuggestApi((await SignedIn("dev-a"))());
        Assert.True(await ai.IsReachable(CancellationToken.None));

        // The request names dimensions M and V. The answer must hold exactly one suggestion, in M,
        // pointing at the catalogue's MH value.
        var answer = await ai.ClassifyActivity(new AiSuggestRequest("Walk to shelf, MH", "Operator", "Person", null, ["M", "V"], null), CancellationToken.None);

        var mh = CategoryCatalog.RefaStandard().Values(CategoryDimension.M).Single(c => c.Code == "MH");
        Assert.Equal(("M", mh.Id), (Assert.Single(answer!.Suggestions).Dimension, answer.Suggestions[0].CategoryId));
    }
}
