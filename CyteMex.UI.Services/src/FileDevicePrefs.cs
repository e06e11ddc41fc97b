/*
 * Stores string preferences as one JSON object in one file. The whole file is reread on every Get
 * and rewritten on every Set. The shared lock serializes this read-modify-write, so two Set calls
 * on the same instance cannot drop each other's keys.
 */
using System.Text.Json;
using Soltelix.Core.Auth;

namespace CyteMex.UI.Services;

/// <summary>
/// File-backed <see cref="IDevicePrefs"/>: one plain JSON map at the given
/// path.
/// </summary>
public sealed class FileDevicePrefs(string path) : IDevicePrefs
{
    private readonly string _path = path;
    private readonly object _gate = new();

    public string? Get(string key)
    {
        lock (_gate)
        {
            return Load().GetValueOrDefault(key);
        }
    }

    public void Set(string key, string value)
    {
        lock (_gate)
        {
            var map = Load();
            map[key] = value;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
            File.WriteAllText(_path, JsonSerializer.Serialize(map));
        }
    }

    private Dictionary<string, string> Load()
    {
        if (!File.Exists(_path))
        {
            // A missing file, a JSON null or malformed JSON all yield an empty map. A Set after
            // corruption then rewrites the file with only the new key.
            return new();
        }
        try
        {
            return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(_path)) ?? new();
        }
        catch (JsonException)
        {
            return new();
        }
    }
}
