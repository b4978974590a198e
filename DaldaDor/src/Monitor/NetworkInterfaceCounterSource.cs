/*
 * Reads cumulative received and sent byte counts from physical adapters that are up. The adapter
 * list is cached and rebuilt only when the refresh policy judges it stale, given when it was built
 * and whether a rebuild was flagged. A network-change event or a failed adapter read sets that
 * flag. A lock serialises rebuilding and reading, and the results are sorted by adapter id.
 */
using System.Net.NetworkInformation;

namespace DaldaDor.Monitor;

/// <summary>
/// One adapter's totals at the moment of reading, keyed by its interface id.
/// </summary>
public readonly record struct AdapterCounters(string AdapterId, long BytesReceived, long BytesSent);

public sealed class NetworkInterfaceCounterSource : IInterfaceCounterSource
{
    /// <summary>
    /// Lowercase fragments matched as substrings against an adapter's name plus description; any
    /// hit excludes it.
    /// </summary>
    private static readonly string[] VirtualMarkers =
    [
        "virtual", "vethernet", "vmware", "virtualbox", "hyper-v", "tap-",
        "tunnel", "loopback", "bluetooth", "wintun", "wireguard", "npcap",
        "pseudo", "lightweight filter", "packet scheduler", "filter driver",
        "wan miniport"
    ];

    private readonly TimeProvider _clock;
    private readonly object _gate = new();

    private List<NetworkInterface> _counted = [];
    private DateTimeOffset? _builtAt;
    /// <summary>
    /// Volatile because the change handler sets it outside the lock; it starts true so the first
    /// Read builds the list.
    /// </summary>
    private volatile bool _flagged = true; // build on first read

    public NetworkInterfaceCounterSource(INetworkChangeSource? changes = null, TimeProvider? clock = null)
    {
        _clock = clock ?? TimeProvider.System;
        if (changes is not null)
        {
            // The handler only marks the list stale, and the next Read rebuilds it under the lock.
            changes.Changed += (_, _) => _flagged = true;
        }
    }

    public IReadOnlyList<AdapterCounters> Read()
    {
        var read = new List<AdapterCounters>();
        lock (_gate)
        {
            var now = _clock.GetUtcNow();
            if (NetworkRefreshPolicy.AdapterListStale(now, _builtAt, _flagged))
            {
                // Cleared before the rebuild, so a failing adapter read during this same pass sets
                // it again.
                _flagged = false;
                _builtAt = now;
                _counted = BuildList();
            }

            foreach (var nic in _counted)
            {
                try
                {
                    var stats = nic.GetIPStatistics();
                    read.Add(new AdapterCounters(nic.Id, stats.BytesReceived, stats.BytesSent));
                }
                catch (Exception ex) when (ex is NetworkInformationException or PlatformNotSupportedException)
                {
                    // The adapter went away between enumerations; drop it and
                    // rebuild rather than failing the whole read.
                    _flagged = true;
                }
            }
        }

        // Ordinal sort by id gives callers a stable adapter order whatever order enumeration
        // returned.
        read.Sort((a, b) => string.CompareOrdinal(a.AdapterId, b.AdapterId));
        return read;
    }

    private static List<NetworkInterface> BuildList()
    {
        var list = new List<NetworkInterface>();
        NetworkInterface[] all;
        try
        {
            all = NetworkInterface.GetAllNetworkInterfaces();
        }
        catch (Exception ex) when (ex is NetworkInformationException or PlatformNotSupportedException)
        {
            // Enumeration failed, so the cached list becomes empty and reads return no counters
            // until the next rebuild.
            return list;
        }

        foreach (var nic in all)
        {
            if (IsCountedAdapter(
                nic.OperationalStatus,
                nic.NetworkInterfaceType,
                nic.Name,
                nic.Description))
            {
                list.Add(nic);
            }
        }

        return list;
    }

    /// <summary>
    /// Loopback, tunnelling, virtual switches, Bluetooth PANs, filter drivers and
    /// packet-capture pseudo-adapters are never "used data": they carry copies of
    /// traffic that real adapters already counted, or none at all.
    /// </summary>
    public static bool IsCountedAdapter(
        OperationalStatus status,
        NetworkInterfaceType type,
        string name,
        string description)
    {
        if (status != OperationalStatus.Up)
        {
            return false;
        }

        // Only Ethernet and Wi-Fi count; every other interface type is rejected before the name
        // check.
        if (type is not (NetworkInterfaceType.Ethernet or NetworkInterfaceType.Wireless80211))
        {
            return false;
        }

        // For example, "vEthernet (Default Switch)" lowercases to text containing "vethernet", so
        // that adapter is not counted.
        var identity = (name + " " + description).ToLowerInvariant();
        return !VirtualMarkers.Any(identity.Contains);
    }
}
