using System.Net;
using System.Net.Http;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace CyteMex.UI.Services;

/// <summary>
/// Classification of a failed transfer pass. It must happen before the exception is flattened into a string,
/// because the exception type is lost once only its Message is kept.
/// </summary>
public sealed record TransferFailure(TransferFailureKind Kind, int? StatusCode = null)
{
    /// <summary>
    /// Walks the inner-exception chain: an HTTP status (401 → Auth, otherwise Server), local storage, network,
    /// a malformed response body (Server), else Unknown.
    /// </summary>
    public static TransferFailure From(Exception ex)
    {
        // The chain starts at the outer exception, so the checks below see wrappers and their
        // causes alike, and the first matching status in outer-to-inner order decides.
        var chain = new List<Exception>();
        for (Exception? e = ex; e is not null; e = e.InnerException) chain.Add(e);

        // Only an HttpRequestException that carries a status code decides here; one without a code is a network failure below.
        // A 401 must map to Auth, otherwise the user never gets sent to the settings and keeps retrying with rejected credentials.
        if (chain.OfType<HttpRequestException>().FirstOrDefault(h => h.StatusCode is not null) is { } http)
        {
            if (http.StatusCode == HttpStatusCode.Unauthorized) return new(TransferFailureKind.Auth, 401);
            return new(TransferFailureKind.Server, (int)http.StatusCode!.Value);
        }

        // Database and file-system failures are a local storage block, not a network problem.
        if (chain.Any(e => e is DbUpdateException or SqliteException or FileNotFoundException or DirectoryNotFoundException
                                          or DriveNotFoundException or PathTooLongException or UnauthorizedAccessException))
            return new(TransferFailureKind.LocalStorage);

        // This runs after the storage check, so an IOException that is really a missing file or
        // directory is already LocalStorage. A bare HttpRequestException reaches this point only
        // when it has no status code.
        if (chain.Any(e => IsPlatformNetworkError(e)
                                          || e is HttpRequestException or System.Net.Sockets.SocketException or WebException
                                          or OperationCanceledException or TimeoutException or IOException))
            return new(TransferFailureKind.Network);

        // A response body that cannot be parsed is a server fault.
        if (chain.Any(e => e is JsonException))
            return new(TransferFailureKind.Server);

        // Unknown is reached only when nothing in the chain matched a known category.
        return new(TransferFailureKind.Unknown);
    }

    /// <summary>Network and I/O exceptions of the Android runtime, matched by namespace so no platform reference is needed.</summary>
    private static bool IsPlatformNetworkError(Exception e)
    {
        // A type with no namespace becomes an empty string, which matches none of the prefixes.
        var ns = e.GetType().Namespace ?? "";
        return ns.StartsWith("Java.Net", StringComparison.Ordinal)
            || ns.StartsWith("Java.IO", StringComparison.Ordinal)
            || ns.StartsWith("Javax.Net", StringComparison.Ordinal);
    }
}
