using CyteMex.Data;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace CyteMex.Tests.Data;

/// <summary>A temporary SQLite file prepared the way MauiProgram prepares the app's database.</summary>
public sealed class TempSyncDb : IDisposable
{
    private readonly string _path = Path.Combine(Path.GetTempPath(), $"cytemex-test-{Guid.NewGuid():N}.db");
    private readonly ServiceProvider _services;

    public IDbContextFactory<SyncDbContext> Factory { get; }
    public IOpLog OpLog { get; }

    /// <param name="beforeStartup">Runs on the created schema before the startup steps that
    /// follow EnsureCreated, e.g. to leave a legacy outbox row.</param>
    public TempSyncDb(Action<SyncDbContext>? beforeStartup = null)
    {
        _services = new ServiceCollection()
            .AddDbContextFactory<SyncDbContext>(o => o.UseSqlite($"Data Source={_path}"), ServiceLifetime.Singleton)
            .BuildServiceProvider();
        Factory = _services.GetRequiredService<IDbContextFactory<SyncDbContext>>();
        OpLog = new SqliteOpLog(Factory);
        using var db = Factory.CreateDbContext();
        db.Database.EnsureCreated();
        if (beforeStartup is not null) { beforeStartup(db); db.SaveChanges(); }
        SchemaUpgrader.EnsureAuxiliaryTables(Factory);
        LegacyOutboxMigration.Run(Factory, OpLog);
    }

    public void Dispose()
    {
        _services.Dispose();
        SqliteConnection.ClearAllPools();
        File.Delete(_path);
    }
}
