// Stand-in for the backend's user directory and sessions: users from a JSON file, random tokens, MFA challenges.
using System.Security.Cryptography;
using System.Text.Json;
using Soltelix.Core.Auth;

namespace SyncServer;

/// <summary>One entry of the users file.</summary>
public sealed class ServerUser
{
    public Guid Id { get; set; }
    public string Username { get; set; } = "";
    /// <summary>In <see cref="PasswordHasher"/>'s v1 format.</summary>
    public string PasswordHash { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public bool IsAdmin { get; set; }
    public TenantModules? Modules { get; set; }
    public bool MfaRequired { get; set; }
    public bool TotpEnabled { get; set; }
    /// <summary>Base32, as handed out by <c>/me/mfa/totp/begin</c>.</summary>
    public string? TotpSecret { get; set; }
    /// <summary>Secret of an enrolment begun and not yet confirmed.</summary>
    internal string? PendingTotpSecret { get; set; }

    public AuthUserInfo Info() => new()
    {
        Id = Id, Username = Username, DisplayName = DisplayName, IsAdmin = IsAdmin, Modules = Modules,
    };
}

sealed class MfaChallenge
{
    public Guid Id { get; } = Guid.NewGuid();
    public required ServerUser User { get; init; }
    public DateTime ExpiresUtc { get; } = DateTime.UtcNow.AddMinutes(5);
    public int AttemptsLeft { get; set; } = 5;
    public string? EmailCode { get; set; }
    public DateTime EmailSentUtc { get; set; }
}

sealed class Accounts
{
    static readonly TimeSpan AccessLifetime = TimeSpan.FromMinutes(30);
    static readonly TimeSpan RefreshLifetime = TimeSpan.FromDays(30);
    /// <summary>How long a rotated refresh token still works (the app may refresh twice at once).</summary>
    static readonly TimeSpan RefreshGrace = TimeSpan.FromMinutes(2);

    readonly List<ServerUser> _users;
    readonly Dictionary<string, (ServerUser User, DateTime ExpiresUtc)> _access = new();
    readonly Dictionary<string, (ServerUser User, DateTime ExpiresUtc)> _refresh = new();
    readonly Dictionary<Guid, MfaChallenge> _challenges = new();

    Accounts(List<ServerUser> users) => _users = users;

    public static Accounts Load(string path) =>
        new(JsonSerializer.Deserialize<List<ServerUser>>(File.ReadAllText(path), JsonSerializerOptions.Web)!);

    public ServerUser? Find(string username) =>
        _users.FirstOrDefault(u => string.Equals(u.Username, username, StringComparison.OrdinalIgnoreCase));

    public AuthResponse Issue(ServerUser user)
    {
        var now = DateTime.UtcNow;
        var resp = new AuthResponse
        {
            AccessToken = NewToken(), AccessTokenExpiresUtc = now + AccessLifetime,
            RefreshToken = NewToken(), RefreshTokenExpiresUtc = now + RefreshLifetime,
            User = user.Info(),
        };
        lock (this)
        {
            _access[resp.AccessToken] = (user, resp.AccessTokenExpiresUtc);
            _refresh[resp.RefreshToken] = (user, resp.RefreshTokenExpiresUtc);
        }
        return resp;
    }

    public ServerUser? ByAccessToken(string token)
    {
        lock (this)
            return _access.TryGetValue(token, out var a) && a.ExpiresUtc > DateTime.UtcNow ? a.User : null;
    }

    /// <summary>New tokens for a live refresh token, which then lives on for the grace period only.</summary>
    public AuthResponse? Refresh(string token)
    {
        lock (this)
        {
            if (!_refresh.TryGetValue(token, out var r) || r.ExpiresUtc <= DateTime.UtcNow) return null;
            var graceEnd = DateTime.UtcNow + RefreshGrace;
            if (graceEnd < r.ExpiresUtc) _refresh[token] = (r.User, graceEnd);
            return Issue(r.User);
        }
    }

    public MfaChallenge OpenChallenge(ServerUser user)
    {
        var c = new MfaChallenge { User = user };
        lock (this) _challenges[c.Id] = c;
        return c;
    }

    public MfaChallenge? LiveChallenge(Guid id)
    {
        lock (this)
            return _challenges.TryGetValue(id, out var c) && c.ExpiresUtc > DateTime.UtcNow && c.AttemptsLeft > 0 ? c : null;
    }

    public void Close(MfaChallenge c)
    {
        lock (this) _challenges.Remove(c.Id);
    }

    static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
}
