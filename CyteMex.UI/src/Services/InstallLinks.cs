namespace CyteMex.UI.Services;

/// <summary>One offered installer: its platform label and the link it is downloaded from.</summary>
public sealed record InstallLink(string Platform, string Href);

/// <summary>
/// The install links for the distributed client, served from a downloads folder. The page lists
/// whatever build outputs are actually present, so a platform with no build yet simply doesn't appear.
/// </summary>
public sealed class InstallLinks
{
    /// <summary>The public path of the page and of the files it links.</summary>
    public const string RequestPath = "/downloads";
    public const string AndroidFile = "soltelix-mobile.apk";
    /// <summary>
    /// Both Windows files are listed when both are present; neither hides the other.
    /// </summary>
    public const string WindowsSetupFile = "soltelix-mobile-setup.exe"; // preferred: an installer
    public const string WindowsFile = "soltelix-mobile-windows.zip";       // fallback: portable zip

    // Every installer file the page may offer.
    public static readonly string[] KnownFiles = { AndroidFile, WindowsSetupFile, WindowsFile };

    /// <summary>The offered installers in display order - the Windows setup before the portable zip -
    /// each with its platform label.</summary>
    private static readonly (string Platform, string File)[] Known =
    {
        ("android", AndroidFile),
        ("windows-setup", WindowsSetupFile),
        ("windows", WindowsFile),
    };

    public InstallLinks(string downloadsDir) => DownloadsDir = downloadsDir;

    /// <summary>Where the build outputs live.</summary>
    public string DownloadsDir { get; }

    /// <summary>The built artifacts that are actually present, each as a link under RequestPath (empty
    /// until the operator has built something).</summary>
    public IReadOnlyList<InstallLink> Available()
    {
        // A missing folder gives an empty list rather than an exception.
        if (!Directory.Exists(DownloadsDir)) return Array.Empty<InstallLink>();
        var links = new List<InstallLink>(Known.Length);
        // The order follows Known, not the folder listing, so the page order stays fixed.
        foreach (var (platform, file) in Known)
            if (File.Exists(Path.Combine(DownloadsDir, file))) links.Add(new InstallLink(platform, $"{RequestPath}/{file}"));
        return links;
    }
}
