// Stands in for the platform parts of MAUI Essentials that the app calls: Preferences, FileSystem, AppInfo, Connectivity, Share.
using System.Net.NetworkInformation;
using System.Reflection;
using System.Text.Json;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;

namespace MauiHost;

public static class HostEssentials
{
    /// <summary>Installs every stand-in; the app's files go under <paramref name="dataDir"/>.</summary>
    public static void Install(string dataDir, Assembly appAssembly)
    {
        Directory.CreateDirectory(dataDir);
        Internals.Call(typeof(Preferences), "SetDefault", new JsonPreferences(Path.Combine(dataDir, "preferences.json")));
        Internals.Call(typeof(FileSystem), "SetCurrent", new HostFileSystem(dataDir));
        Internals.Call(typeof(AppInfo), "SetCurrent", new HostAppInfo(appAssembly));
        Internals.Call(typeof(Connectivity), "SetCurrent", new HostConnectivity());
        Internals.Call(typeof(Share), "SetDefault", new HostShare(Path.Combine(dataDir, "shared")));
    }
}

/// <summary>Preferences kept in one JSON file: a map per shared name, rewritten on each change.</summary>
internal sealed class JsonPreferences(string path) : IPreferences
{
    private readonly object _gate = new();

    public bool ContainsKey(string key, string? sharedName = null)
    {
        lock (_gate) return Load().TryGetValue(sharedName ?? "", out var map) && map.ContainsKey(key);
    }

    public void Remove(string key, string? sharedName = null)
    {
        lock (_gate)
        {
            var all = Load();
            if (all.TryGetValue(sharedName ?? "", out var map) && map.Remove(key)) Save(all);
        }
    }

    public void Clear(string? sharedName = null)
    {
        lock (_gate)
        {
            var all = Load();
            if (all.Remove(sharedName ?? "")) Save(all);
        }
    }

    /// <summary>A null value removes the key, as on the platforms.</summary>
    public void Set<T>(string key, T value, string? sharedName = null)
    {
        if (value is null)
        {
            Remove(key, sharedName);
            return;
        }
        lock (_gate)
        {
            var all = Load();
            if (!all.TryGetValue(sharedName ?? "", out var map)) all[sharedName ?? ""] = map = new();
            map[key] = JsonSerializer.SerializeToElement(value);
            Save(all);
        }
    }

    /// <summary>
    /// This stub stores and reads any type that JSON can round-trip. MAUI's Preferences accepts
    /// only a fixed set of simple types, such as string, bool, int, double and DateTime, and throws
    /// for others.
    /// </summary>
    public T Get<T>(string key, T defaultValue, string? sharedName = null)
    {
        lock (_gate)
        {
            return Load().TryGetValue(sharedName ?? "", out var map) && map.TryGetValue(key, out var value)
                ? value.Deserialize<T>()!
                : defaultValue;
        }
    }

    private Dictionary<string, Dictionary<string, JsonElement>> Load()
        => File.Exists(path) ? JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, JsonElement>>>(File.ReadAllText(path)) ?? new() : new();

    private void Save(Dictionary<string, Dictionary<string, JsonElement>> all)
        => File.WriteAllText(path, JsonSerializer.Serialize(all));
}

/// <summary>App data and cache folders under the data folder; the app package is the program's folder.</summary>
internal sealed class HostFileSystem : IFileSystem
{
    public HostFileSystem(string dataDir)
    {
        AppDataDirectory = Directory.CreateDirectory(Path.Combine(dataDir, "appdata")).FullName;
        CacheDirectory = Directory.CreateDirectory(Path.Combine(dataDir, "cache")).FullName;
    }

    public string CacheDirectory { get; }
    public string AppDataDirectory { get; }

    public Task<Stream> OpenAppPackageFileAsync(string filename)
        => Task.FromResult<Stream>(File.OpenRead(Path.Combine(AppContext.BaseDirectory, filename)));

    public Task<bool> AppPackageFileExistsAsync(string filename)
        => Task.FromResult(File.Exists(Path.Combine(AppContext.BaseDirectory, filename)));
}

/// <summary>Name and version of the app's assembly.</summary>
internal sealed class HostAppInfo(Assembly app) : IAppInfo
{
    public string PackageName => app.GetName().Name!;
    public string Name => app.GetName().Name!;
    public Version Version => app.GetName().Version!;
    public string VersionString => Version.ToString(3);
    public string BuildString => Version.Revision.ToString();
    /// <summary>
    /// Theme, packaging model and layout direction are fixed values in this stub, whereas MAUI
    /// reports the system theme and the app's actual packaging.
    /// </summary>
    public AppTheme RequestedTheme => AppTheme.Light;
    public AppPackagingModel PackagingModel => AppPackagingModel.Unpackaged;
    public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;

    /// <summary>
    /// MAUI opens the app's settings page here instead of throwing.
    /// </summary>
    public void ShowSettingsUI() => throw new NotSupportedException("There is no settings screen here.");
}

/// <summary>The machine's network interfaces: any working link other than loopback counts as internet.</summary>
internal sealed class HostConnectivity : IConnectivity
{
    private EventHandler<ConnectivityChangedEventArgs>? _changed;

    /// <summary>
    /// Any working non-loopback interface gives Internet and no such interface gives Local, never
    /// None. MAUI checks whether the internet is actually reachable and reports None when there is
    /// no connection.
    /// </summary>
    public NetworkAccess NetworkAccess => ConnectionProfiles.Any() ? NetworkAccess.Internet : NetworkAccess.Local;

    public IEnumerable<ConnectionProfile> ConnectionProfiles => NetworkInterface.GetAllNetworkInterfaces()
        .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
        .Select(n => n.NetworkInterfaceType switch
        {
            NetworkInterfaceType.Wireless80211 => ConnectionProfile.WiFi,
            NetworkInterfaceType.Ethernet or NetworkInterfaceType.GigabitEthernet or NetworkInterfaceType.FastEthernetT => ConnectionProfile.Ethernet,
            _ => ConnectionProfile.Unknown
        })
        .Distinct()
        .ToList();

    public event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged
    {
        add
        {
            if (_changed is null) NetworkChange.NetworkAddressChanged += OnNetworkChanged;
            _changed += value;
        }
        remove
        {
            _changed -= value;
            if (_changed is null) NetworkChange.NetworkAddressChanged -= OnNetworkChanged;
        }
    }

    private void OnNetworkChanged(object? sender, EventArgs e)
        => _changed?.Invoke(this, new ConnectivityChangedEventArgs(NetworkAccess, ConnectionProfiles));
}

/// <summary>The share sheet: a shared file is copied into the shared folder and its place printed.</summary>
internal sealed class HostShare(string folder) : IShare
{
    public Task RequestAsync(ShareTextRequest request)
    {
        Console.WriteLine($"Shared text: {request.Text ?? request.Uri}");
        return Task.CompletedTask;
    }

    public Task RequestAsync(ShareFileRequest request) => Copy([request.File]);

    public Task RequestAsync(ShareMultipleFilesRequest request) => Copy(request.Files);

    private Task Copy(IEnumerable<ShareFile> files)
    {
        Directory.CreateDirectory(folder);
        foreach (var file in files)
        {
            var target = Path.Combine(folder, file.FileName);
            File.Copy(file.FullPath, target, overwrite: true);
            Console.WriteLine($"Shared file: {target}");
        }
        return Task.CompletedTask;
    }
}
