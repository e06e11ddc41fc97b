namespace Soltelix.Core.Auth;

/// <summary>
/// Druhý faktor přihlášení — TOTP (RFC 6238).
/// <list type="number">
/// <item><see cref="GetStatusAsync"/> — je TOTP zapnuté a je vyžadované?</item>
/// <item><see cref="BeginTotpAsync"/> — vygeneruje seed a vrátí ho spolu s URI pro autentizační aplikaci.</item>
/// <item><see cref="ConfirmTotpAsync"/> s prvním kódem z aplikace — ověří ho a teprve potom TOTP zapne.</item>
/// </list>
/// </summary>
public interface IMfaApi
{
    /// <summary>Aktuální stav druhého faktoru.</summary>
    Task<MfaStatus> GetStatusAsync();

    /// <summary>Zahájí registraci TOTP.</summary>
    Task<TotpEnrolment> BeginTotpAsync();

    /// <summary>Dokončí registraci TOTP prvním kódem z aplikace.</summary>
    Task<bool> ConfirmTotpAsync(string code);

    /// <summary>Odebere TOTP.</summary>
    Task RemoveTotpAsync();
}

/// <summary>Stav druhého faktoru.</summary>
public sealed class MfaStatus
{
    /// <summary>TOTP je zapnuté.</summary>
    public bool TotpEnabled { get; set; }

    /// <summary>Druhý faktor je vyžadovaný.</summary>
    public bool Required { get; set; }
}

/// <summary>Výstup zahájení registrace TOTP.</summary>
public sealed class TotpEnrolment
{
    /// <summary>Seed v base32 (pro ruční zadání v aplikaci).</summary>
    public string Secret { get; set; } = "";

    /// <summary>URI seedu pro autentizační aplikaci.</summary>
    public string Uri { get; set; } = "";
}

/// <summary>Kód pro potvrzení registrace TOTP.</summary>
public sealed class TotpConfirmRequest
{
    /// <summary>
    /// Request body for confirming enrolment. ConfirmTotpAsync itself takes the bare code string.
    /// TOTP stays off until this confirmation succeeds, so a wrong code leaves it disabled.
    /// </summary>
    public string Code { get; set; } = "";
}
