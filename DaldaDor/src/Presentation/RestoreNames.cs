using System.Collections;

namespace DaldaDor.Presentation;

/// <summary>
/// The technical ids in a restore message, rendered as plain names. A message to a
/// non-technical user must not read like an error log, and a name that was not recognised is
/// reduced to a generic "a setting" rather than printed.
/// </summary>
public static class RestoreNames
{
    /// <summary>
    /// One mechanism id as a name. A target suffix stays only when it is meaningful to the
    /// user: not the "global" placeholder, and not an identifier (a key path, or a GUID) that
    /// means nothing to them.
    /// </summary>
    public static string Friendly(string label)
    {
        // An empty id or the "(all)" label names the whole saved set rather than a single setting.
        if (string.IsNullOrWhiteSpace(label) || label == "(all)")
        {
            return "your saved original settings";
        }

        // Only the first colon splits; e.g. "windows.nettcp:a:b" gives id "windows.nettcp" and
        // target "a:b".
        var separator = label.IndexOf(':');
        var id = separator < 0 ? label : label[..separator];
        var target = separator < 0 ? string.Empty : label[(separator + 1)..];

        // An unknown id is never printed, even when it has a target.
        if (!Names.TryGetValue(id, out var friendly))
        {
            return "a setting";
        }

        return target.Length > 0 && target != "global" && !target.Contains("::") && !target.StartsWith('{')
            ? $"{friendly} on {target}"
            : friendly;
    }

    /// <summary>Names joined into "a", "a and b", or "a, b and c", duplicates dropped and first occurrence kept.</summary>
    public static string Join(IEnumerable<string> labels)
    {
        // Distinct runs after Friendly, so two ids that map to the same name, or every unknown id,
        // appear only once.
        var names = labels.Select(Friendly).Distinct(StringComparer.Ordinal).ToList();
        return names.Count switch
        {
            0 => string.Empty,
            1 => names[0],
            _ => $"{string.Join(", ", names.Take(names.Count - 1))} and {names[^1]}",
        };
    }

    /// <summary>
    /// Ordinal keys, so an id only matches with this exact casing.
    /// </summary>
    private static readonly Dictionary<string, string> Names = new(StringComparer.Ordinal)
    {
        ["windows.netipinterface"] = "Packet size (MTU)",
        ["windows.nettcp"] = "TCP autotuning",
        ["windows.tcpparameters"] = "TCP/IP settings",
        ["windows.tcp1323"] = "TCP window scaling and timestamps",
        ["windows.nameresolutionpriority"] = "Name lookup order",
        ["windows.netbtparameters"] = "NetBIOS settings",
        ["windows.dnscacheparameters"] = "DNS cache times",
        ["windows.qos"] = "Reserved bandwidth",
        ["windows.lanmanworkstation"] = "File sharing buffer",
        ["windows.registry.gaming"] = "Low-latency network settings",
        ["windows.cleanup.legacy"] = "Old TCP window settings",
    };
}
