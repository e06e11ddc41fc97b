using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using CyteMex.Data;
using CyteMex.UI.Services.Demo;
using Soltelix.Core.Auth;

namespace CyteMex.UI.Services;

/// <summary>
/// Creates a context bound to the current user's own database file. Each sign-in switches the
/// file, so users never share data; sign-out leaves nothing accessible.
/// Implements the EF Core factory so each context targets the database file of whoever is signed in
/// at that moment, never a fixed path.
/// </summary>
public sealed class UserDbContextFactory : IDbContextFactory<SyncDbContext>
{
    private readonly AuthState _state;
    private readonly UserDataPaths _paths;
    /// <summary>
    /// This holds the last user whose database was prepared. Only one id is kept, so signing in as
    /// an earlier user prepares that user's database again. Switching users re-runs preparation once
    /// for the new id.
    /// </summary>
    private Guid? _prepared;

    public UserDbContextFactory(AuthState state, UserDataPaths paths)
    {
        _state = state;
        _paths = paths;
    }

    /// <summary>Current user's database path, or null when nobody is signed in.</summary>
    public string? CurrentPath => _state.CurrentUser is { } user ? _paths.DbFor(user.Id) : null;

    public SyncDbContext CreateDbContext()
    {
        // Without a signed-in user there is no file to open, so this throws instead of opening a
        // shared default database (rather than returning null).
        AuthUserInfo user = _state.CurrentUser
            ?? throw new InvalidOperationException("No signed-in user: there is no local database to open.");

        string path = _paths.DbFor(user.Id);
        // Una vez por usuario por proceso, no en cada CreateDbContext.
        if (_prepared != user.Id)
        {
            // The directory has to exist before EnsureCreated, because SQLite cannot create the
            // database file in a folder that is missing; the sandboxed document tables live in
            // the same single file.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            SandboxDocumentStoreFactory.EnsureCreated(path);
            _prepared = user.Id;
        }
        var options = new DbContextOptionsBuilder<SyncDbContext>()
            .UseSqlite($"Data Source={path}")
            .Options;
        // Each call returns a new context bound to the current user's file, and the caller
        // disposes it.
        return new SyncDbContext(options);
    }
}
