using Microsoft.EntityFrameworkCore;
using CyteMex.Data;
using CyteMex.UI.Services.Demo;

namespace CyteMex.UI.Services;

/// <summary>
/// Implements the EF Core factory so each context targets the database file of whoever is signed in
/// at that moment, never a fixed path.
/// </summary>
public sealed class UserDbContextFactory : IDbContextFactory<SyncDbContext>
{
    private readonly AuthState _state;
    private readonly UserDataPaths _paths;
    /// <summary>
    /// Id of the last user whose file was prepared; switching users re-runs preparation once for
    /// the new id.
    /// </summary>
    private Guid? _prepared;

    public UserDbContextFactory(AuthState state, UserDataPaths paths)
    {
        _state = state;
        _paths = paths;
    }

    public string? CurrentPath =>
        _state.CurrentUser is not { } user ? null : _paths.DbFor(user.Id);

    public SyncDbContext CreateDbContext()
    {
        // Throws rather than returning null.
        var user = _state.CurrentUser
            ?? throw new InvalidOperationException("No signed-in user: there is no local database to open.");

        var path = _paths.DbFor(user.Id);

        // Prepare the file once per signed-in user: the directory exists before the
        // engine's own connections open, and the sandboxed document tables live in
        // the same single file.
        if (_prepared != user.Id)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            SandboxDocumentStoreFactory.EnsureCreated(path);
            _prepared = user.Id;
        }

        return new SyncDbContext(new DbContextOptionsBuilder<SyncDbContext>()
            .UseSqlite($"Data Source={path}")
            .Options);
    }
}
