using System.Text.Json;

namespace DaldaDor.Monitor;

/// <summary>
/// monitor-settings.json: a missing, unreadable or damaged file reads as the defaults, and a
/// failed write keeps the change for this run only.
/// </summary>
public sealed class MonitorSettingsStore(string? filePath = null)
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private readonly string _path = filePath ?? Path.Combine(AppSupport.Directory, "monitor-settings.json");

    public MonitorSettings Load()
    {
        try
        {
            return File.Exists(_path)
                ? JsonSerializer.Deserialize<MonitorSettings>(File.ReadAllText(_path), JsonOptions) ?? new()
                : new();
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException or NotSupportedException)
        {
            return new();
        }
    }

    public void Save(MonitorSettings settings)
    {
        // Written beside the target and moved over it, so a reader never sees half a file.
        var tmp = $"{_path}.{Guid.NewGuid():N}.tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(tmp, JsonSerializer.Serialize(settings, JsonOptions));
            File.Move(tmp, _path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            try { File.Delete(tmp); } catch (Exception) { /* best effort */ }
        }
    }
}

/// <summary>The monitor settings in force, shared by the page, the tray and the alert checks.</summary>
public sealed class MonitorSettingsService
{
    private readonly MonitorSettingsStore _store;
    private readonly object _gate = new();

    public MonitorSettingsService(MonitorSettingsStore store)
    {
        _store = store;
        Current = store.Load();
    }

    public MonitorSettings Current { get; private set; }

    /// <summary>Raised after a change is stored, on the thread that made it.</summary>
    public event EventHandler? Changed;

    /// <summary>Applies a change and stores it; a change that alters nothing is not raised.</summary>
    public void Update(Func<MonitorSettings, MonitorSettings> change)
    {
        lock (_gate)
        {
            var next = change(Current);
            if (next == Current) return;
            Current = next;
            _store.Save(next);
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
