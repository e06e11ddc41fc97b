namespace CyteMex.UI.Services.Demo;

/// <summary>
/// Demo-server configuration.
/// </summary>
public sealed class DemoOptions
{
    /// <summary>
    /// Name of the configuration section these settings are read from.
    /// </summary>
    public const string Section = "Demo";

    /// <summary>
    /// Whether the demo is switched on.
    /// </summary>
    public bool Enabled { get; set; }

    // --- Demo expiry and cool-off ---
    // Measured from when the demo account was CREATED, not from last login.
    /// <summary>Demo length in days; 0 = no expiry. 7 = a one-week trial.</summary>
    public int TrialDays { get; set; } = 7;

    /// <summary>Once the demo has ended, how long the same email is locked out: 0 = permanent.
    /// After that, returning starts a fresh demo.</summary>
    public int CoolOffDays { get; set; }

    /// <summary>
    /// The comparison is strict, so the demo is still open at exactly created + TrialDays. Zero or
    /// negative TrialDays means the trial never ends.
    /// </summary>
    public bool TrialOver(DateTime createdUtc, DateTime nowUtc) =>
        TrialDays > 0 && createdUtc.AddDays(TrialDays) < nowUtc;

    /// <summary>The date from which the same email may open a fresh demo; null when it never can.</summary>
    public DateTime? ReopensUtc(DateTime createdUtc) =>
        TrialDays <= 0 || CoolOffDays <= 0 ? null : createdUtc.AddDays(TrialDays + CoolOffDays);

    /// <summary>
    /// Inclusive of the reopen instant. Always false when TrialDays or CoolOffDays is zero or less,
    /// because ReopensUtc is then null.
    /// </summary>
    public bool CanReopen(DateTime createdUtc, DateTime nowUtc) =>
        ReopensUtc(createdUtc) is { } r && r <= nowUtc;

    /// <summary>
    /// Filesystem directory for per-account sandbox files.
    /// </summary>
    public string DataDir { get; set; } = "demo-data";

    public string AdminKey { get; set; } = "";

    /// <summary>HMAC key for signing demo session cookies.</summary>
    public string CookieSecret { get; set; } = "";

    /// <summary>How long an emailed PIN stays valid, in hours.</summary>
    public int PinValidHours { get; set; } = 24;

    /// <summary>Max demo registrations accepted per IP per hour</summary>
    public int RegistrationsPerIpPerHour { get; set; } = 5;

    // --- SMTP mailer ---
    public string SmtpHost { get; set; } = "";
    /// <summary>
    /// 587 is the standard SMTP submission port.
    /// </summary>
    public int SmtpPort { get; set; } = 587;
    public string SmtpUser { get; set; } = "";
    public string SmtpPassword { get; set; } = "";
    public string SmtpFrom { get; set; } = "";

    // --- Graph sendMail mailer (used instead of SMTP when configured) ---
    /// <summary>Azure AD tenant GUID. Leave empty to use SMTP.</summary>
    public string GraphTenantId { get; set; } = "";
    /// <summary>Service-principal application (client) id.</summary>
    public string GraphClientId { get; set; } = "";
    /// <summary>Service-principal secret.</summary>
    public string GraphClientSecret { get; set; } = "";
}
