using System.Text.Json;

namespace Soltelix.Core.Auth;

/// <summary>
/// Poslední úspěšně ověřená identita, uložená pro přihlášení bez spojení se serverem.
/// </summary>
public sealed class OfflineBundle
{
    /// <summary><see cref="AuthUserInfo.Id"/></summary>
    public Guid UserId { get; set; }

    /// <summary><see cref="AuthUserInfo.Username"/></summary>
    public string Username { get; set; } = "";

    /// <summary><see cref="AuthUserInfo.DisplayName"/></summary>
    public string DisplayName { get; set; } = "";

    /// <summary>Aktuální <see cref="AuthResponse.RefreshToken"/></summary>
    public string RefreshToken { get; set; } = "";

    /// <summary>Platnost z <see cref="AuthResponse.RefreshTokenExpiresUtc"/></summary>
    public DateTime RefreshExpiresUtc { get; set; }

    /// <summary>Moduly z <see cref="AuthUserInfo.Modules"/>.</summary>
    public TenantModules? Modules { get; set; }

    /// <summary>
    /// Uses default serializer options, so FromJson must read with the same defaults.
    /// </summary>
    public string ToJson() => JsonSerializer.Serialize(this);

    /// <summary>
    /// Returns null for malformed JSON or a literal null. Only JsonException is caught, so a null
    /// argument still throws.
    /// </summary>
    public static OfflineBundle? FromJson(string json)
    {
        try { return JsonSerializer.Deserialize<OfflineBundle>(json); }
        catch (JsonException) { return null; }
    }
}
