namespace CyteMex.UI.Services.Demo;

/// One demo login. Holds no password: sign-in is by PIN. This sits in its own database and its own
/// EF context.
public sealed class DemoAccount
{
	public Guid Id { get; set; }
	public string Email { get; set; } = "";
	public string Name { get; set; } = "";
	public string Company { get; set; } = "";
	// Address the account registered from.
	public string RegistrationIp { get; set; } = "";
	public DateTime ConsentUtc { get; set; }
	public DateTime CreatedUtc { get; set; }
	public DateTime? LastSeenUtc { get; set; }
	// Null until the tutorial is finished.
	public DateTime? TutorialDoneUtc { get; set; }
	// Comma list of the tours completed on this account.
	public string ToursDone { get; set; } = "";
}

/// A one-use sign-in PIN, stored as a salted hash, with its expiry and the time it was used.
public sealed class DemoPin
{
	public Guid Id { get; set; }
	public Guid AccountId { get; set; }
	/// <summary>
	/// Salt is kept per PIN, so equal PINs give different hashes.
	/// </summary>
	public string PinHash { get; set; } = "";
	public string Salt { get; set; } = "";
	public DateTime ExpiresUtc { get; set; }
	/// <summary>
	/// Set when the PIN is used; a non-null value marks it spent.
	/// </summary>
	public DateTime? UsedUtc { get; set; }
}

/// One logged interaction of a demo account.
public sealed class DemoActivity
{
	/// <summary>
	/// Database-generated key; the upgrader declares it AUTOINCREMENT.
	/// </summary>
	public long Id { get; set; }
	public Guid AccountId { get; set; }
	public DateTime TimestampUtc { get; set; }
	public string Kind { get; set; } = "";
	public string Detail { get; set; } = "";
}

/// One use of the registration screen.
public sealed class DemoRegistrationHit
{
	/// <summary>
	/// Database-generated key, AUTOINCREMENT as created by the upgrader.
	/// </summary>
	public long Id { get; set; }
	public string Ip { get; set; } = "";
	public string Email { get; set; } = "";
	public DateTime TimestampUtc { get; set; }
	// Whether the attempt was blocked.
	public bool Blocked { get; set; }
}
