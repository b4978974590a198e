/*
 * Parse splits the netsh output into lines, gathers the key/value pairs of each interface block
 * that begins at a Name line, and hands each block to Details, which accepts it only when its
 * State is connected. Number reads the numeric fields.
 */
using System.Globalization;

namespace DaldaDor.Monitor;

/// <summary>
/// Reads the first connected interface out of "netsh wlan show interfaces". Null when no
/// interface is connected. Labels are the English ones netsh prints.
/// </summary>
public static class NetshWlanParser
{
    public static WifiDetails? Parse(string output, bool includeSsid)
    {
        WifiDetails? found = null;
        Dictionary<string, string>? fields = null;
        foreach (var raw in output.Split('\n'))
        {
            var colon = raw.IndexOf(':');
            if (colon < 0) continue;
            // The split is at the first colon only, so a value that itself holds colons stays
            // whole.
            var key = raw[..colon].Trim();
            var value = raw[(colon + 1)..].Trim();
            // Each interface block starts with its Name line.
            if (key == "Name")
            {
                // The block before this Name is judged first; ??= keeps the first connected one.
                found ??= Details(fields, includeSsid);
                fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }
            // Lines before the first Name are ignored, and a repeated key keeps its first value.
            if (fields is not null) fields.TryAdd(key, value);
        }
        // The last block has no Name after it, so it is judged here.
        return found ?? Details(fields, includeSsid);
    }

    private static WifiDetails? Details(Dictionary<string, string>? f, bool includeSsid)
    {
        if (f is null || !f.TryGetValue("State", out var state)
            || !state.Equals("connected", StringComparison.OrdinalIgnoreCase)) return null;
        return new WifiDetails
        {
            SignalPercent = Number(f, "Signal") is { } s ? (int)s : null,
            RssiDbm = Number(f, "Rssi"),
            Channel = Number(f, "Channel") is { } c ? (int)c : null,
            Band = f.GetValueOrDefault("Band"),
            RadioType = f.GetValueOrDefault("Radio type"),
            ReceiveMbps = Number(f, "Receive rate (Mbps)"),
            TransmitMbps = Number(f, "Transmit rate (Mbps)"),
            Ssid = includeSsid ? f.GetValueOrDefault("SSID") : null,
        };
    }

    /// <summary>
    /// "85%" gives 85; text that doesn't parse gives null.
    /// </summary>
    private static double? Number(Dictionary<string, string> f, string key) =>
        f.TryGetValue(key, out var v)
        && double.TryParse(v.TrimEnd('%').Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var n)
            ? n : null;
}
