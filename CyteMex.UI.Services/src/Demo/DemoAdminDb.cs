/*
 * EF Core context for the demo admin database, exposing its accounts, PINs, activity rows and
 * registration hits as four sets, with indexes on the columns they are looked up by.
 */
using Microsoft.EntityFrameworkCore;

namespace CyteMex.UI.Services.Demo;

/// EF context of the demo admin database.
public sealed class DemoAdminDb : DbContext
{
	public DemoAdminDb(DbContextOptions<DemoAdminDb> options) : base(options) { }

	public DbSet<DemoAccount> Accounts => Set<DemoAccount>();
	public DbSet<DemoPin> Pins => Set<DemoPin>();
	public DbSet<DemoActivity> Activity => Set<DemoActivity>();
	public DbSet<DemoRegistrationHit> RegistrationHits => Set<DemoRegistrationHit>();

	protected override void OnModelCreating(ModelBuilder b)
	{
		// Unique, so saving a second account with an email already stored fails.
		b.Entity<DemoAccount>().HasIndex(a => a.Email).IsUnique();
		b.Entity<DemoPin>().HasIndex(p => p.AccountId);
		b.Entity<DemoActivity>().HasIndex(a => a.AccountId);
		b.Entity<DemoRegistrationHit>().HasIndex(h => h.Ip);
	}
}
