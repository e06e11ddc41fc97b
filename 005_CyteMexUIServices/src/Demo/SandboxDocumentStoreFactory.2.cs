using Microsoft.EntityFrameworkCore;
using CyteMex.Data;

namespace CyteMex.UI.Services.Demo;

public sealed partial class SandboxDocumentStoreFactory
{
    /// <summary>
    /// Opens a database at any given file path instead of following the signed-in user.
    /// </summary>
    private sealed class PathFactory : IDbContextFactory<SyncDbContext>
    {
        private readonly string _path;

        public PathFactory(string path)
        {
            _path = path;
        }

        /// <summary>
        /// Opens the given file directly, with no directory creation or table preparation.
        /// </summary>
        public SyncDbContext CreateDbContext()
        {
            return new SyncDbContext(new DbContextOptionsBuilder<SyncDbContext>()
                .UseSqlite($"Data Source={_path}")
                .Options);
        }
    }
}
