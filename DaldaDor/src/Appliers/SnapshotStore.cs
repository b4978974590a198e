/*
 * Keeps every snapshot in a single snake_case JSON dictionary file. Each Save or Remove reads the
 * whole file, edits the dictionary in memory, and writes it all back, so the file is the only
 * state shared between calls.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using DaldaDor.Api;

namespace DaldaDor.Appliers;

// Persistent pre-apply snapshots: one per (mechanism, target), overwritten on each apply.
public sealed class SnapshotStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
    private readonly string _filePath;

    public SnapshotStore(string? filePath = null) =>
        _filePath = filePath ?? Path.Combine(AppSupport.Directory, "mechanism-snapshots.json");

    public void Save(MechanismSnapshot snapshot)
    {
        var all = LoadAll();
        // A later Save with the same mechanism and target replaces the earlier entry, for example
        // under the key "windows.qos:global".
        all[Key(snapshot.MechanismId, snapshot.Target)] = snapshot;
        WriteAll(all);
    }

    public MechanismSnapshot? Get(string mechanismId, string target) =>
        LoadAll().GetValueOrDefault(Key(mechanismId, target));

    public void Remove(string mechanismId, string target)
    {
        var all = LoadAll();
        // The file is rewritten only when the key existed, so removing an absent snapshot leaves
        // it untouched.
        if (all.Remove(Key(mechanismId, target))) WriteAll(all);
    }

    private static string Key(string mechanismId, string target) => $"{mechanismId}:{target}";

    private Dictionary<string, MechanismSnapshot> LoadAll()
    {
        // A missing file, or a file holding JSON null, reads as an empty dictionary.
        if (!File.Exists(_filePath)) return [];
        return JsonSerializer.Deserialize<Dictionary<string, MechanismSnapshot>>(File.ReadAllText(_filePath), JsonOptions) ?? [];
    }

    private void WriteAll(Dictionary<string, MechanismSnapshot> all)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
        File.WriteAllText(_filePath, JsonSerializer.Serialize(all, JsonOptions));
    }
}
