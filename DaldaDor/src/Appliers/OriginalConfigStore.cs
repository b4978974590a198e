using System.Text.Json;
using DaldaDor.Elevation;

namespace DaldaDor.Appliers;

/// <summary>
/// The original network settings, saved just before DaldaDor first changed them, with the values it
/// wrote since: one <see cref="MechanismSnapshot"/> per (mechanism, target) in the elevated data
/// folder's baseline file. Only the Agent writes it; the app opens it for reading.
/// </summary>
public sealed class OriginalConfigStore
{
    private const int MaxBytes = 1024 * 1024;
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
    private readonly string _filePath;
    private readonly bool _writable;

    private OriginalConfigStore(string filePath, bool writable)
    {
        _filePath = filePath;
        _writable = writable;
    }

    /// <summary>The Agent's store, which saves and removes entries.</summary>
    public static OriginalConfigStore ForAgent(ElevatedDataFolder data) => new(data.BaselineFile, writable: true);

    /// <summary>A store that only reads, so a check can never alter the saved originals.</summary>
    public static OriginalConfigStore ForReading(ElevatedDataFolder data) => new(data.BaselineFile, writable: false);

    /// <summary>The key of an entry, and the label restore results name it by: <c>mechanism:target</c>.</summary>
    public static string Label(string mechanismId, string target) => $"{mechanismId}:{target}";

    public IReadOnlyList<MechanismSnapshot> LoadAll() => [.. Load().Values];

    public MechanismSnapshot? Get(string mechanismId, string target) =>
        Load().GetValueOrDefault(Label(mechanismId, target));

    public void Save(MechanismSnapshot snapshot)
    {
        var all = Load();
        all[Label(snapshot.MechanismId, snapshot.Target)] = snapshot;
        Write(all);
    }

    public void Remove(string mechanismId, string target)
    {
        var all = Load();
        if (all.Remove(Label(mechanismId, target))) Write(all);
    }

    /// <summary>
    /// A missing file is an empty store. The file is read through <see cref="SecureFile"/>, so a
    /// link, an oversized file or one owned by an untrusted account throws instead.
    /// </summary>
    private Dictionary<string, MechanismSnapshot> Load() =>
        File.Exists(_filePath) || SecureFile.IsLinkEntry(_filePath)
            ? JsonSerializer.Deserialize<Dictionary<string, MechanismSnapshot>>(SecureFile.ReadAllText(_filePath, MaxBytes), JsonOptions) ?? []
            : [];

    private void Write(Dictionary<string, MechanismSnapshot> all)
    {
        if (!_writable) throw new InvalidOperationException("the original settings were opened for reading only");
        SecureFile.WriteAllTextAtomic(_filePath, JsonSerializer.Serialize(all, JsonOptions));
    }
}
