namespace CyteMex.UI.Services.Demo;

/// <summary>
/// The per-session demo account and its sandbox path.
/// </summary>
public sealed class DemoSession
{
    public DemoAccount? Account { get; set; }

    /// <summary>Physical sandbox directory for this account's document store.</summary>
    public string? SandboxPath { get; set; }

    /// <summary>
    /// Both are required. An account with no sandbox path counts as signed out.
    /// </summary>
    public bool IsAuthenticated => Account is not null && SandboxPath is not null;
}

/// <summary>
/// Opaque demo session cookie: "{accountId:N}|{expiryTicksUtc}|{hmac}".
/// HMAC-SHA256 with the demo-instance secret; forging requires server-held key.
/// </summary>
public static class DemoCookie
{
    public const string Name = "soltelix-demo";

    public static string Protect(Guid accountId, DateTime expiresUtc, string secret)
    {
        // "N" gives 32 hex digits with no separators, so '|' can never occur inside a field.
        var payload = $"{accountId:N}|{expiresUtc.Ticks}";
        return payload + "|" + Sign(payload, secret);
    }

    /// <summary>Returns the account id when authentic and unexpired, else null.</summary>
    public static Guid? TryUnprotect(string? value, string secret, DateTime nowUtc)
    {
        var parts = (value ?? "").Split('|');
        if (parts.Length != 3) return null;
        var payload = parts[0] + "|" + parts[1];
        // The signature is checked before any field is parsed. ToHexString yields uppercase hex,
        // so a lowercase signature is rejected. Differing lengths simply compare as unequal.
        if (!System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
                System.Text.Encoding.ASCII.GetBytes(Sign(payload, secret)),
                System.Text.Encoding.ASCII.GetBytes(parts[2]))) return null;
        // A cookie whose expiry is earlier than now is rejected. The ticks are read back as UTC.
        if (!long.TryParse(parts[1], out var ticks) || new DateTime(ticks, DateTimeKind.Utc) < nowUtc) return null;
        return Guid.TryParseExact(parts[0], "N", out var id) ? id : null;
    }

    private static string Sign(string payload, string secret) =>
        Convert.ToHexString(System.Security.Cryptography.HMACSHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(secret), System.Text.Encoding.UTF8.GetBytes(payload)));
}
