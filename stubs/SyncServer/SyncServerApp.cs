// Stand-in for the maker's backend: builds the web app, checks bearer tokens, serves sync, media and AI.
using Soltelix.Core.Ai;
using Soltelix.Core.Categories;
using Soltelix.Core.Sync;

namespace SyncServer;

public static class SyncServerApp
{
    /// <summary>Builds and starts the server on the address in --urls (default 127.0.0.1:5080)
    ///   with the users of --users (default users.json beside the server).</summary>
    public static async Task<WebApplication> StartAsync(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (string.IsNullOrEmpty(builder.Configuration["urls"]))
            builder.WebHost.UseUrls("http://127.0.0.1:5080");
        builder.WebHost.ConfigureKestrel(o => o.Limits.MaxRequestBodySize = null);
        var usersFile = builder.Configuration["users"] ?? Path.Combine(AppContext.BaseDirectory, "users.json");
        var accounts = Accounts.Load(usersFile);
        var sync = new SyncStore();
        var media = new Dictionary<Guid, (string ContentType, byte[] Bytes)>();

        var app = builder.Build();
        app.Use(async (ctx, next) =>
        {
            if (!ctx.Request.Path.StartsWithSegments("/auth"))
            {
                var header = ctx.Request.Headers.Authorization.ToString();
                var user = header.StartsWith("Bearer ") ? accounts.ByAccessToken(header[7..]) : null;
                if (user is null)
                {
                    ctx.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    return;
                }
                ctx.Items[typeof(ServerUser)] = user;
            }
            await next();
        });
        AuthEndpoints.Map(app, accounts);

        app.MapPost("/sync/changes", (SyncPushRequest req) => sync.Push(req));
        app.MapGet("/sync/changes", (long since, int? limit) => sync.Pull(since, Math.Max(1, limit ?? 200)));

        app.MapPost("/media/{id:guid}", async (Guid id, HttpRequest req) =>
        {
            using var bytes = new MemoryStream();
            await req.Body.CopyToAsync(bytes);
            lock (media) media[id] = (req.ContentType ?? "application/octet-stream", bytes.ToArray());
            return Results.NoContent();
        });
        app.MapGet("/media/{id:guid}", (Guid id) =>
        {
            lock (media)
                return media.TryGetValue(id, out var m) ? Results.Bytes(m.Bytes, m.ContentType) : Results.NotFound();
        });

        app.MapGet("/health", () => Results.Ok());
        app.MapPost("/ai/classify-activity", (AiSuggestRequest req) => Suggest(req));

        await app.StartAsync();
        Console.WriteLine($"SyncServer listening on {string.Join(", ", app.Urls)}, users from {usersFile}");
        return app;
    }

    /// <summary>Per requested dimension, the standard category whose name is a word of the
    ///   activity (or of the system description); for V, failing that, the first V the given M
    ///   code allows.</summary>
    static AiSuggestResponse Suggest(AiSuggestRequest req)
    {
        var catalog = CategoryCatalog.RefaStandard();
        var words = System.Text.RegularExpressions.Regex.Split($"{req.ActivityName} {req.SystemDescription}", @"\W+");
        var suggestions = new List<AiSuggestion>();
        foreach (var name in req.Dimensions ?? [])
        {
            if (!Enum.TryParse<CategoryDimension>(name, true, out var dim)) continue;
            var named = catalog.Values(dim).FirstOrDefault(c => words.Contains(c.Name, StringComparer.OrdinalIgnoreCase));
            if (named is not null)
            {
                suggestions.Add(new(name, named.Code, named.Id, $"The activity names {named.Name}.", 0.9));
                continue;
            }
            var allowed = dim == CategoryDimension.V && req.MCode is { } m
                ? catalog.Values(dim).FirstOrDefault(c => RefaMethodology.AllowedVCodes(m).Contains(c.Code))
                : null;
            if (allowed is not null)
                suggestions.Add(new(name, allowed.Code, allowed.Id, $"{allowed.Code} goes with {req.MCode}.", 0.5));
        }
        return new AiSuggestResponse("catalog-words", suggestions);
    }
}

/// <summary>Every pushed document, latest per id; its version is the server sequence at its push.</summary>
sealed class SyncStore
{
    long _seq;
    readonly Dictionary<Guid, SyncDocument> _docs = new();

    public SyncPushResponse Push(SyncPushRequest req)
    {
        lock (_docs)
        {
            foreach (var doc in req.Changes)
            {
                doc.Version = ++_seq;
                _docs[doc.Id] = doc;
            }
            return new SyncPushResponse { ServerToken = _seq, Accepted = req.Changes };
        }
    }

    public SyncPullResponse Pull(long since, int limit)
    {
        lock (_docs)
        {
            var newer = _docs.Values.Where(d => d.Version > since).OrderBy(d => d.Version).ToList();
            var page = newer.Take(limit).ToList();
            return new SyncPullResponse
            {
                Changes = page,
                More = newer.Count > page.Count,
                ServerToken = page.Count > 0 ? page[^1].Version : _seq,
            };
        }
    }
}
