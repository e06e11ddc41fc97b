/*
 * Defines the shared DTOs for login, token refresh and second-factor checks, and the IAuthApi
 * contract that takes and returns them. LoginAsync and RefreshAsync both yield an AuthResponse.
 * When that response has a non-null Mfa, its ChallengeId is the value that MfaEmailRequest and
 * MfaVerifyRequest refer back to. A verification result can carry its own AuthResponse in Auth.
 */
using System.Text.Json.Serialization;

namespace Soltelix.Core.Auth;

/// <summary>
/// Přihlášení a obnova session — sdílené DTO kontrakty.
/// </summary>
public sealed class LoginRequest
{
    /// <summary>
    /// The empty-string defaults keep these non-nullable strings non-null when a JSON payload omits
    /// them, because System.Text.Json leaves the initializer value in place for missing properties.
    /// </summary>
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";

    /// <summary>Id zařízení, ze kterého se uživatel přihlašuje.</summary>
    public string DeviceId { get; set; } = "";

    /// <summary>Klient volajícího.</summary>
    public string? Client { get; set; }

    /// <summary>Jazyk uživatelského rozhraní.</summary>
    public string? Language { get; set; }
}

public sealed class RefreshRequest
{
    public string RefreshToken { get; set; } = "";

    /// <summary>Id zařízení volajícího.</summary>
    public string DeviceId { get; set; } = "";

    /// <summary>Klient volajícího.</summary>
    public string? Client { get; set; }
}

/// <summary>
/// Přihlášený uživatel.
/// </summary>
public sealed class AuthUserInfo
{
    public System.Guid Id { get; set; }
    public string Username { get; set; } = "";
    public string DisplayName { get; set; } = "";

    public bool IsAdmin { get; set; }

    /// <summary>
    /// Moduly, které uživatel smí používat — <c>null</c> = výchozí sada
    /// <see cref="TenantModulesDefaults.Legacy"/> (viz <see cref="ModuleAccess.Of"/>).
    /// </summary>
    public TenantModules? Modules { get; set; }
}

public sealed class AuthResponse
{
    public string AccessToken { get; set; } = "";
    /// <summary>
    /// Both expiry times are UTC values, so compare them with DateTime.UtcNow rather than local
    /// time.
    /// </summary>
    public System.DateTime AccessTokenExpiresUtc { get; set; }
    public string RefreshToken { get; set; } = "";
    public System.DateTime RefreshTokenExpiresUtc { get; set; }
    /// <summary>
    /// User starts as an empty AuthUserInfo, so it is never null after construction. Its Modules
    /// stays null, which ModuleAccess.Of maps to the Legacy module set.
    /// </summary>
    public AuthUserInfo User { get; set; } = new AuthUserInfo();

    /// <summary>Výzva k druhému faktoru, pokud ho přihlášení vyžaduje.</summary>
    public MfaChallengeInfo? Mfa { get; set; }
}

public interface IAuthApi
{
    Task<AuthResponse> LoginAsync(LoginRequest request);
    Task<AuthResponse> RefreshAsync(RefreshRequest request);

    /// <summary>
    /// This default body makes an implementer that does not override the MFA members report every
    /// email request as ChallengeDead, instead of failing to compile.
    /// </summary>
    Task<MfaEmailStatus> SendMfaEmailAsync(MfaEmailRequest request) =>
        Task.FromResult(MfaEmailStatus.ChallengeDead);

    /// <summary>
    /// The default result has Status ChallengeDead, a null Auth and AttemptsLeft 0.
    /// </summary>
    Task<MfaVerifyResult> VerifyMfaAsync(MfaVerifyRequest request) =>
        Task.FromResult(new MfaVerifyResult { Status = MfaVerifyStatus.ChallengeDead });
}

public sealed class MfaChallengeInfo
{
    public System.Guid ChallengeId { get; set; }

    /// <summary>Povolené metody ověření (<see cref="MfaMethods"/>).</summary>
    public List<string> Methods { get; set; } = new List<string>();

    /// <summary>
    /// EmailSent and ExpiresUtc describe the challenge state at the moment the response was built.
    /// </summary>
    public bool EmailSent { get; set; }
    public System.DateTime ExpiresUtc { get; set; }
}

public sealed class MfaEmailRequest
{
    public System.Guid ChallengeId { get; set; }
}

public sealed class MfaVerifyRequest
{
    public System.Guid ChallengeId { get; set; }
    public string Method { get; set; } = "";
    public string Code { get; set; } = "";
    public string DeviceId { get; set; } = "";
    public string? Client { get; set; }
}

public sealed class MfaVerifyResult
{
    public MfaVerifyStatus Status { get; set; }
    /// <summary>
    /// Auth is nullable, and the default VerifyMfaAsync leaves it null.
    /// </summary>
    public AuthResponse? Auth { get; set; }
    public int AttemptsLeft { get; set; }
}

public enum MfaEmailStatus
{
    Sent,
    ChallengeDead,
    TooSoon,
    MailFailed,
}

public static class MfaMethods
{
    /// <summary>
    /// MfaChallengeInfo.Methods and MfaVerifyRequest.Method carry these values as plain lowercase
    /// strings, not as an enum.
    /// </summary>
    public const string Totp = "totp";
    public const string Email = "email";
}

public enum MfaVerifyStatus
{
    Success,
    WrongCode,
    ChallengeDead,
}
