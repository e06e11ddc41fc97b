using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using CyteMex.Data;

namespace CyteMex.UI.Services.Demo;

/// <summary>
/// Crea la base local de una cuenta que todavía no se inicializó.
/// </summary>
public sealed partial class SandboxDocumentStoreFactory
{
    /// <summary>Factory con path fijo conectado a esa dirección.
    /// Opens a database at any given file path instead of following the signed-in user.
    /// </summary>
    private sealed class PathFactory : IDbContextFactory<SyncDbContext>
    {
        private readonly string _path;

        /// <summary>
        /// This path is fixed when the factory is created. Every context it makes opens that same
        /// file, whoever is signed in.
        /// </summary>
        public PathFactory(string path) => _path = path;
        /// <summary>
        /// Opens the given file directly, with no directory creation or table preparation.
        /// </summary>
        public SyncDbContext CreateDbContext() => new SyncDbContext(
            new DbContextOptionsBuilder<SyncDbContext>()
                .UseSqlite($"Data Source={_path}")
                .Options);
    }
}
