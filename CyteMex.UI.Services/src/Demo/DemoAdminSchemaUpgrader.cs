using Microsoft.EntityFrameworkCore;
using CyteMex.Data;

namespace CyteMex.UI.Services.Demo;

/// Additive upgrade for the admin database. Runs at every app start, idempotent: IF NOT EXISTS on
/// CREATE TABLE makes this safe to run repeatedly.
/// EnsureModelColumns brings pre-existing tables up to the model by adding missing columns.
public static class DemoAdminSchemaUpgrader
{
	public static void Upgrade(DemoAdminDb db)
	{
		// EnsureCreated does nothing when the database already exists, so tables added later are
		// created below.
		db.Database.EnsureCreated();
		// Must match the Activity model exactly, as EF maps onto this hand-written table.
		db.Database.ExecuteSqlRaw("""
			CREATE TABLE IF NOT EXISTS "Activity" (
			    "Id" INTEGER NOT NULL CONSTRAINT "PK_Activity" PRIMARY KEY AUTOINCREMENT,
			    "AccountId" TEXT NOT NULL, "TimestampUtc" TEXT NOT NULL,
			    "Kind" TEXT NOT NULL, "Detail" TEXT NOT NULL);
			""");
		// Defaults let existing rows survive when these columns are added.
		db.Database.ExecuteSqlRaw("""
			CREATE TABLE IF NOT EXISTS "RegistrationHits" (
			    "Id" INTEGER NOT NULL CONSTRAINT "PK_RegistrationHits" PRIMARY KEY AUTOINCREMENT,
			    "Ip" TEXT NOT NULL, "TimestampUtc" TEXT NOT NULL,
			    "Email" TEXT NOT NULL DEFAULT '', "Blocked" INTEGER NOT NULL DEFAULT 0);
			""");
		// Runs after the tables exist, so every table can be checked for missing model columns.
		SchemaUpgrader.EnsureModelColumns(db);
	}
}
