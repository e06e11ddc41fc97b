using System.Globalization;
using System.Reflection;

namespace CyteMex.UI.Components;

/// <summary>
/// Version, commit and build date of an assembly, read from its attributes: the informational
/// version ("1.2.3+commit") and the "BuildDate" metadata the project file stamps in.
/// </summary>
public sealed record BuildInfo(string Version, string? ShortCommit, DateTime BuiltUtc)
{
    public static BuildInfo For(Assembly assembly)
    {
        var info = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? assembly.GetName().Version?.ToString() ?? "0.0.0";
        var plus = info.IndexOf('+');
        var version = plus < 0 ? info : info[..plus];
        var commit = plus < 0 ? null : info[(plus + 1)..];
        if (commit is { Length: > 7 }) commit = commit[..7];

        var date = assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "BuildDate")?.Value;
        var built = DateTime.TryParse(date, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var d)
            ? d
            : DateTime.MinValue;
        return new BuildInfo(version, string.IsNullOrEmpty(commit) ? null : commit, built);
    }
}
