/*
 * Builds a DI container with the SQLite stores, AuthState and LocService, all singletons on one
 * database file in a fresh temp directory. It creates the schema before any test resolves a store.
 * AddStores and CreateSchema are public and static, so they also work on another service
 * collection. Dispose releases the provider, clears the SQLite pools and then deletes the folder.
 */
using CyteMex.Data;
using CyteMex.UI.Services;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace CyteMex.Tests.Services;

/// <summary>The stores wired as CyteMex.App/src/MauiProgram.cs wires them, on a temporary database file.</summary>
public sealed class ServiceHost : IDisposable
{
    /// <summary>
    /// Each host gets its own folder, so tests never share a database.
    /// </summary>
    public string Dir { get; } = Directory.CreateTempSubdirectory("cytemex-").FullName;
    public ServiceProvider Services { get; }

    public ServiceHost()
    {
        var s = new ServiceCollection();
        AddStores(s, Dir);
        Services = s.BuildServiceProvider();
        CreateSchema(Services);
    }

    /// <summary>The database, the stores, the session state and the language service, with the database file in <paramref name="dir"/>.</summary>
    public static void AddStores(IServiceCollection s, string dir)
    {
        var dbPath = Path.Combine(dir, "cytemex.db");
        // A singleton factory gives every store the same options and file.
        s.AddDbContextFactory<SyncDbContext>(o => o.UseSqlite($"Data Source={dbPath}"), ServiceLifetime.Singleton);
        s.AddSingleton<IOpLog, SqliteOpLog>();
        s.AddSingleton<IDocumentStore, SqliteDocumentStore>();
        // Fixed device id "test-device", which upload-candidate lookups in the tests filter by.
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
    }

    /// <summary>Creates the schema as MauiProgram does before any store runs.</summary>
    public static void CreateSchema(IServiceProvider services)
    {
        var factory = services.GetRequiredService<IDbContextFactory<SyncDbContext>>();
        using var db = factory.CreateDbContext();
        // The model's schema is created first and the auxiliary tables after it, in the same order
        // TempSyncDb uses.
        db.Database.EnsureCreated();
        SchemaUpgrader.EnsureAuxiliaryTables(factory);
    }

    /// <summary>
    /// Throws when T is not registered.
    /// </summary>
    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    public void Dispose()
    {
        Services.Dispose();
        // Pooled connections would keep the database file open, so they are closed before the
        // folder is deleted.
        SqliteConnection.ClearAllPools();
        Directory.Delete(Dir, recursive: true);
    }
}
