using System.Text.Json;
using System.Text.RegularExpressions;

namespace DaldaDor.Monitor;

/// Persists network profiles - identity, settings, and display name - in network-profiles.json
/// so a known network keeps its choices across restarts. Every operation reloads under a lock,
/// so callers may share one instance but never cache the file's contents.
public sealed class NetworkProfileStore {
    /// <summary>
    /// This cap applies only when writing, so an over-long file read back in is trimmed on the next
    /// save.
    /// </summary>
    public const int MaxProfiles = 20;
    public const int MaxNameLength = 64;

    /// Saving on every reconnect would churn the disk; recency only needs ordering across days.
    private static readonly TimeSpan TouchWriteInterval = TimeSpan.FromMinutes(5);

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// Placeholder names are friendly defaults ("Wi-Fi network 2"); anything that doesn't look
    /// like one is a user's name.
    private static readonly Regex PlaceholderPattern = new("^(Wi-Fi network|Wired network|Network)( \\d+)?$");

    private readonly string _path;
    private readonly TimeProvider _clock;
    private readonly object _gate = new();

    public NetworkProfileStore(string? filePath = null, TimeProvider? clock = null) {
        _path = filePath ?? Path.Combine(AppSupport.Directory, "network-profiles.json");
        _clock = clock ?? TimeProvider.System;
    }

    public IReadOnlyList<NetworkProfile> LoadAll() {
        lock (_gate) return Read().OrderByDescending(p => p.LastSeen).ToList();
    }

    public NetworkProfile? Get(string key) {
        lock (_gate) return Read().FirstOrDefault(p => p.Key == key);
    }

    /// Creates the profile with a placeholder name on first sight and refreshes its recency.
    /// wired feeds the next placeholder name. When a profile's last-seen time is written:
    /// creation writes; re-seeing within TouchWriteInterval does not.
    public NetworkProfile Touch(string key, bool wired = false) {
        lock (_gate) {
            var profiles = Read();
            var index = profiles.FindIndex(p => p.Key == key);
            var now = _clock.GetUtcNow();
            NetworkProfile profile;
            if (index >= 0) {
                // A repeat sighting inside TouchWriteInterval returns the stored profile without
                // writing, so its LastSeen can lag the real time by up to five minutes.
                if (now - profiles[index].LastSeen < TouchWriteInterval) return profiles[index];
                profile = profiles[index] with { LastSeen = now };
                profiles[index] = profile;
            } else {
                profile = new NetworkProfile { Key = key, Name = NextPlaceholder(profiles, wired), LastSeen = now };
                profiles.Add(profile);
            }

            Write(profiles);
            return profile;
        }
    }

    public NetworkProfile? Rename(string key, string name) {
        var cleaned = CleanName(name);
        // An empty or whitespace-only name leaves the profile unchanged and returns it as stored,
        // or null if the key is unknown.
        if (cleaned is null) return Get(key);
        lock (_gate) {
            var profiles = Read();
            var index = profiles.FindIndex(p => p.Key == key);
            if (index < 0) return null;
            profiles[index] = profiles[index] with { Name = cleaned, UserRenamed = true };
            Write(profiles);
            return profiles[index];
        }
    }

    public NetworkProfile SaveChoices(string key, NetworkProfileChoices choices) {
        lock (_gate) {
            var profiles = Read();
            var index = profiles.FindIndex(p => p.Key == key);
            var now = _clock.GetUtcNow();
            NetworkProfile profile;
            if (index >= 0) {
                // Saving choices counts as a sighting and always writes, unlike Touch.
                profile = profiles[index] with { Choices = choices, LastSeen = now };
                profiles[index] = profile;
            } else {
                // Storage-only creation: no placeholder numbering.
                profile = new NetworkProfile { Key = key, Name = "Network", LastSeen = now, Choices = choices };
                profiles.Add(profile);
            }

            Write(profiles);
            return profile;
        }
    }

    /// Reverts a placeholder name to the next free placeholder; a user rename is kept as it is.
    public NetworkProfile? ResetToPlaceholder(string key, bool wired) {
        lock (_gate) {
            var profiles = Read();
            var index = profiles.FindIndex(p => p.Key == key);
            if (index < 0) return null;
            if (profiles[index].UserRenamed) return profiles[index];
            // NextPlaceholder checks every profile, this one included, so a profile already named
            // "Wi-Fi network 1" moves to the next free number.
            profiles[index] = profiles[index] with { Name = NextPlaceholder(profiles, wired) };
            Write(profiles);
            return profiles[index];
        }
    }

    public static bool IsPlaceholder(string name) => PlaceholderPattern.IsMatch(name);

    private static string NextPlaceholder(List<NetworkProfile> profiles, bool wired) {
        var prefix = wired ? "Wired network" : "Wi-Fi network";
        for (var n = 1; ; n++) {
            var candidate = $"{prefix} {n}";
            // This takes the lowest free number across all names, so if "Wi-Fi network 1" was
            // renamed away, the next new network reuses 1.
            if (profiles.All(p => p.Name != candidate)) return candidate;
        }
    }

    private static string? CleanName(string? name) {
        var trimmed = name?.Trim();
        if (string.IsNullOrEmpty(trimmed)) return null;
        // A longer name is cut to the first 64 characters rather than rejected.
        return trimmed.Length <= MaxNameLength ? trimmed : trimmed[..MaxNameLength];
    }

    private List<NetworkProfile> Read() {
        try {
            if (!File.Exists(_path)) return [];
            // Entries that are null or have an empty key are dropped, so a hand-edited file can't
            // produce profiles that lookups would never match.
            return JsonSerializer.Deserialize<List<NetworkProfile>>(File.ReadAllText(_path), JsonOptions)?
                       .Where(p => p is not null && !string.IsNullOrEmpty(p.Key)).ToList()
                   ?? [];
        } catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException or NotSupportedException) {
            return []; // A corrupt or unreadable file degrades to profiles recreating from defaults.
        }
    }

    private void Write(List<NetworkProfile> profiles) {
        // Recency-first cap: a roster is a shortlist, not an inventory.
        var kept = profiles.OrderByDescending(p => p.LastSeen).Take(MaxProfiles).ToList();
        // Unique temp name, so concurrent writers never share one temp file.
        var tmp = $"{_path}.{Guid.NewGuid():N}.tmp";
        try {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(tmp, JsonSerializer.Serialize(kept, JsonOptions));
            // The temp file is renamed over the target, so readers see either the old file or the
            // complete new one, never a half-written file.
            File.Move(tmp, _path, overwrite: true);
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            // If the write fails, the change is dropped without an error and the next Read returns
            // the previous file contents.
            try { File.Delete(tmp); } catch (Exception) { /* best effort */ }
        }
    }
}

/// A network the app has seen: its key, display name, when it was last seen and the optimizer
/// choices saved for it.
public sealed record NetworkProfile {
    public required string Key { get; init; }
    public required string Name { get; init; }
    public DateTimeOffset LastSeen { get; init; }
    public bool UserRenamed { get; init; }
    public NetworkProfileChoices? Choices { get; init; }
}

/// The Quick Optimizer choices saved for one network. Pppoe is settable so a copy can be filled in
/// once a suggestion arrives.
public sealed record NetworkProfileChoices(string? ConnectionType, int? Mode, bool? Pppoe, int? DetectedPathMtu = null) {
    public bool? Pppoe { get; set; } = Pppoe;
}
