using System.Text.Json;
using DaldaDor.Api;

namespace DaldaDor.Measurement;

/// <summary>
/// The local speed-test history: one JSON file holding every finished run, oldest first.
/// </summary>
public sealed class MeasurementHistoryStore
{
    private readonly string _path;

    public MeasurementHistoryStore(string? filePath = null)
        => _path = filePath ?? Path.Combine(AppSupport.Directory, "measurement-history.json");

    /// <summary>Every stored run; empty when nothing was stored yet or the file is damaged, as the
    /// monitor's history reads. A file that can't be read throws IOException.</summary>
    public IReadOnlyList<MeasurementHistoryEntry> LoadAll()
    {
        if (!File.Exists(_path)) return Array.Empty<MeasurementHistoryEntry>();
        try
        {
            return JsonSerializer.Deserialize<List<MeasurementHistoryEntry>>(File.ReadAllText(_path), ApiClient.JsonOptions)
                ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    /// <summary>Adds the report, stamped with the current time, and rewrites the file through a
    /// temporary one so a reader never sees half of it.</summary>
    public void Append(MeasurementReport report)
    {
        var entries = LoadAll().Append(new MeasurementHistoryEntry(DateTimeOffset.UtcNow, report)).ToList();
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var temp = _path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(entries, ApiClient.JsonOptions));
        File.Move(temp, _path, overwrite: true);
    }

    public void ClearAll()
    {
        // The check makes clearing an empty history a no-op.
        if (File.Exists(_path)) File.Delete(_path);
    }
}
