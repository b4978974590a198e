/*
 * Persists a recorder snapshot as one compact JSON file and rebuilds a recorder from it. Load
 * falls back to an empty recorder when the file is missing, above MaxFileBytes, unreadable, not
 * valid JSON or of another version; otherwise the restoring constructor prunes the loaded data
 * against now. TrySave serializes a pruned snapshot, writes it to a uniquely named temporary file
 * beside the target and moves it over the target.
 */
using System;
using System.IO;
using System.Text.Json;

namespace DaldaDor.Monitor;

/// <summary>Single JSON file written via a temporary file: missing, invalid
/// or oversize files start empty; pruned on save.</summary>
public sealed class MonitorHistoryStore
{
    public const long MaxFileBytes = 1_000_000;
    readonly string _path;
    static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = false };

    public MonitorHistoryStore(string? filePath = null)
        => _path = filePath ?? Path.Combine(AppSupport.Directory, "monitor-history.json");

    public MonitorHistoryRecorder Load(DateTimeOffset now)
    {
        var document = ReadDocument();
        return document is null ? new MonitorHistoryRecorder() : new MonitorHistoryRecorder(document, now);
    }

    public bool TrySave(MonitorHistoryRecorder recorder, DateTimeOffset now)
    {
        string? temp = null;
        try
        {
            var document = recorder.ToDocument(now);
            var json = JsonSerializer.Serialize(document, JsonOptions);
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // The target is replaced only after the full text has been written, so a failed write
            // leaves the previous file in place.
            temp = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(temp, json);
            File.Move(temp, _path, overwrite: true);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // On I/O or access failure the partial temporary file is removed and false is
            // returned; other exception types reach the caller.
            TryDelete(temp);
            return false;
        }
    }

    public void Delete() => TryDelete(_path);

    MonitorHistoryDocument? ReadDocument()
    {
        try
        {
            var info = new FileInfo(_path);
            if (!info.Exists || info.Length > MaxFileBytes)
                return null;
            var document = JsonSerializer.Deserialize<MonitorHistoryDocument>(File.ReadAllText(_path), JsonOptions);
            // A document with another V value is discarded rather than migrated.
            return document?.V == MonitorHistoryDocument.CurrentVersion ? document : null;
        }
        catch (Exception ex) when (ex is JsonException or IOException
            or UnauthorizedAccessException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// Errors while deleting are swallowed; File.Delete does not throw for a file that does not
    /// exist.
    /// </summary>
    static void TryDelete(string? path)
    {
        if (path is null) return;
        try { File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
