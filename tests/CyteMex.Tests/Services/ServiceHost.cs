using CyteMex.Data;
using CyteMex.UI.Services;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace CyteMex.Tests.Services;

/// <summary>The stores wired as 001_CyteMexApp/src/MauiProgram.cs wires them, on a temporary database file.</summary>
public sealed class ServiceHost : IDisposable
{
    public string Dir { get; } = Directory.CreateTempSubdirectory("cytemex-").FullName;
    public ServiceProvider Services { get; }

    public ServiceHost()
    {
        var s = new ServiceCollection();
        var dbPath = Path.Combine(Dir, "cytemex.db");
        s.AddDbContextFactory<SyncDbContext>(o => o.UseSqlite($"Data Source={dbPath}"), ServiceLifetime.Singleton);
        s.AddSingleton<IOpLog, SqliteOpLog>();
        s.AddSingleton<IDocumentStore, SqliteDocumentStore>();
        s.AddSingleton<IDeviceInfo>(new DeviceInfo("test-device"));
        s.AddSingleton<IMmaStore, SqliteMmaStore>();
        s.AddSingleton<ICategoryStore, SqliteCategoryStore>();
        s.AddSingleton<ISddStore, SqliteSddStore>();
        s.AddSingleton<IZ2Store, SqliteZ2Store>();
        s.AddSingleton<IZ2CheckpointStore, SqliteZ2CheckpointStore>();
        s.AddSingleton<IKimStore, SqliteKimStore>();
        s.AddSingleton<IPlanTimeStore, SqlitePlanTimeStore>();
        s.AddSingleton<IGridLayoutStore, SqliteGridLayoutStore>();
        s.AddSingleton<IMediaStore, SqliteMediaStore>();
        s.AddSingleton<AuthState>();
        s.AddSingleton<LocService>();
        Services = s.BuildServiceProvider();

        var factory = Services.GetRequiredService<IDbContextFactory<SyncDbContext>>();
        using var db = factory.CreateDbContext();
        db.Database.EnsureCreated();
        SchemaUpgrader.EnsureAuxiliaryTables(factory);
    }

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    public void Dispose()
    {
        Services.Dispose();
        SqliteConnection.ClearAllPools();
        Directory.Delete(Dir, recursive: true);
    }
}
