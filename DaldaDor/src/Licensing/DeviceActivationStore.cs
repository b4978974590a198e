/*
 * Keeps one activation record as a JSON file, by default in the apps' support directory, and Load,
 * Save and Clear all act on that one path.
 */
namespace DaldaDor.Licensing;

using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>File-backed common activation store for the apps' config directory.</summary>
public sealed class DeviceActivationStore : IDeviceActivationStore
{
    /// <summary>
    /// Property names are written in lower snake case, so LicenseId is stored as license_id.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    private readonly string _filePath;

    public DeviceActivationStore(string? filePath = null)
    {
        _filePath = filePath ?? Path.Combine(AppSupport.Directory, "device-activation.json");
    }

    public DeviceActivationRecord? Load()
    {
        if (!File.Exists(_filePath))
        {
            // No file means no activation, so callers see null rather than an error.
            return null;
        }

        var json = File.ReadAllText(_filePath);
        return JsonSerializer.Deserialize<DeviceActivationRecord>(json, JsonOptions);
    }

    public void Save(DeviceActivationRecord record)
    {
        // Creates the folder first so the very first Save succeeds.
        Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
        var json = JsonSerializer.Serialize(record, JsonOptions);
        File.WriteAllText(_filePath, json);
    }

    public void Clear()
    {
        if (File.Exists(_filePath))
        {
            File.Delete(_filePath);
        }
    }
}
