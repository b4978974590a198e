using System.Text.Json;
using DaldaDor.Api;

namespace DaldaDor.Measurement;

/// <summary>
/// The speed-test server the user pinned in the server picker, kept in one JSON file. No file
/// means automatic selection.
/// </summary>
public sealed class OoklaPreferredServerStore
{
    private readonly string _path;

    public OoklaPreferredServerStore(string? filePath = null)
        => _path = filePath ?? Path.Combine(AppSupport.Directory, "ookla-preferred-server.json");

    /// <summary>The pinned server, or null for automatic; an unreadable file also reads as
    /// automatic, since the UI reads this on every refresh.</summary>
    public OoklaServer? Load()
    {
        try
        {
            return File.Exists(_path)
                ? JsonSerializer.Deserialize<OoklaServer>(File.ReadAllText(_path), ApiClient.JsonOptions)
                : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    public void Save(OoklaServer server)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, JsonSerializer.Serialize(server, ApiClient.JsonOptions));
    }

    public void Clear()
    {
        if (File.Exists(_path)) File.Delete(_path);
    }
}
