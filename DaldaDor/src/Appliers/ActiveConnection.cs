using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;

namespace DaldaDor.Appliers;

/// <summary>
/// The classified type of the adapter carrying the default route — the network the user's traffic
/// actually leaves through.
/// </summary>
public sealed record ActiveConnection(ConnectionKind Kind, string? AdapterName, string? AdapterDescription);

/// <summary>
/// Emits <see cref="ConnectionKind.Unknown"/> for every call. The
/// fallback for platforms that have no native probe (non-Windows).
/// </summary>
public sealed class NoActiveConnectionKindDetector : IActiveConnectionKindDetector
{
    public ActiveConnection Detect() => new(ConnectionKind.Unknown, null, null);
}

/// <summary>
/// Turns one adapter's facts into a <see cref="ConnectionKind"/>, and picks the route-carrying
/// adapter out of the set.
///
/// The route, not the first adapter that happens to be up — otherwise a virtual switch at a low
/// interface index could shadow the adapter the default route actually leaves through.
/// </summary>
public static partial class ActiveConnectionClassifier
{
    /// <summary>
    /// Adapters the MediaType says are physical but that are not hardware. Anything matching is
    /// <see cref="ConnectionKind.Unknown"/> rather than a guess.
    /// </summary>
    private static readonly string[] NotPhysical =
    [
        "virtual", "vethernet", "hyper-v", "vmware", "virtualbox", "vbox", "bridge",
        "bluetooth", "wi-fi direct", "wifi direct", "miniport", "loopback", "npcap",
        "wan miniport", "teredo", "isatap", "6to4",
        "docker", "wsl",                          // virtual switches built ON the host's own hardware
        "tap-", "wintun", "wireguard", "tailscale", // user-space tunnel drivers
    ];

    /// <summary>
    /// A tethered phone or a USB modem often reports itself as Ethernet — so the type says wired,
    /// only the name or description knows better.
    /// </summary>
    private static readonly string[] PhoneOrModem =
    [
        "remote ndis based internet sharing", "apple mobile device ethernet", "android",
        "mobile broadband", "wwan", "cellular",
    ];

    /// <summary>
    /// An ordinary wired USB NIC often describes itself as a "USB ... Gigabit Ethernet Adapter" or a
    /// "USB GBE Family Controller". A USB/NDIS adapter that matches one of these stays Ethernet.
    /// </summary>
    private static readonly string[] WiredUsbCard =
    [
        "gbe", "gigabit", "fast ethernet", "10/100", "lan adapter", "ethernet adapter", "ethernet controller",
    ];

    [System.Text.RegularExpressions.GeneratedRegex(@"\b(lte|4g|5g)\b")]
    private static partial System.Text.RegularExpressions.Regex CellularWord();

    /// <summary>Classifies one adapter by the only stable facts we have: its MediaType and its name.</summary>
    public static ConnectionKind Classify(NetworkInterfaceType type, string name, string description)
    {
        // Name and description are joined and lower-cased once, so every keyword below matches
        // either field without regard to case.
        string text = $"{name} {description}".ToLowerInvariant();

        // WWAN types are checked before the virtual list, so a cellular adapter whose name
        // contains a word like "miniport" still counts as cellular.
        if (type is NetworkInterfaceType.Wwanpp or NetworkInterfaceType.Wwanpp2)
            return ConnectionKind.Cellular;

        // This runs before the Wi-Fi and Ethernet checks, so a virtual switch reporting itself as
        // Ethernet or wireless becomes Unknown rather than wired.
        if (System.Linq.Enumerable.Any(NotPhysical, text.Contains))
            return ConnectionKind.Unknown;

        if (type == NetworkInterfaceType.Wireless80211)
            return ConnectionKind.WiFi;

        bool ethernet = type is NetworkInterfaceType.Ethernet or
                                NetworkInterfaceType.Ethernet3Megabit or
                                NetworkInterfaceType.FastEthernetT or
                                NetworkInterfaceType.FastEthernetFx or
                                NetworkInterfaceType.GigabitEthernet;
        if (ethernet)
        {
            // The regex needs word boundaries, so "lte" inside a longer word does not match, while
            // "Generic 5G Modem" does.
            if (System.Linq.Enumerable.Any(PhoneOrModem, text.Contains) || CellularWord().IsMatch(text))
                return ConnectionKind.Cellular;

            // Any USB or NDIS Ethernet adapter not named as a phone or modem stays Unknown unless
            // its text reads like a wired card, e.g. "USB GBE Family Controller" gives Ethernet.
            if (text.Contains("usb") || text.Contains("rndis") || text.Contains("ndis"))
                return System.Linq.Enumerable.Any(WiredUsbCard, text.Contains)
                    ? ConnectionKind.Ethernet
                    : ConnectionKind.Unknown;
            return ConnectionKind.Ethernet;
        }

        return ConnectionKind.Unknown;
    }

    /// <summary>
    /// Classifies the adapter the default route — and not the VPN adapter caught in it — leaves through.
    /// The caller supplies the route's interface and the adapters already enumerated, so the logic is
    /// pure and testable without a route query or a live interface table.
    /// </summary>
    public static ActiveConnection Detect(IReadOnlyList<AdapterFacts> adapters, int? routeInterfaceIndex)
    {
        VpnStatus vpn = VpnClassifier.Evaluate(adapters, routeInterfaceIndex);
        // With a VPN active the underlay is found by name, not by route index, since the route
        // points at the tunnel; either way the adapter must be up or the result is Unknown.
        AdapterFacts? route = vpn.Active
            ? adapters.FirstOrDefault(a => a.Name == vpn.PhysicalAdapter && a.IsUp)
            : adapters.FirstOrDefault(a => a.Index == routeInterfaceIndex && a.IsUp);
        return route is null
            ? new ActiveConnection(ConnectionKind.Unknown, null, null)
            : new ActiveConnection(Classify(route.Type, route.Name, route.Description), route.Name, route.Description);
    }
}

/// <summary>
/// Reads the route and the local adapters live and classifies the route-carrying one.
/// Degrades to <see cref="ConnectionKind.Unknown"/> if either probe fails.
/// </summary>
public sealed class SystemActiveConnectionKindDetector : IActiveConnectionKindDetector
{
    private readonly IRouteAdapterSource _source;

    public SystemActiveConnectionKindDetector(IRouteAdapterSource? source = null)
    {
        _source = source ?? new SystemRouteAdapterSource();
    }

    public ActiveConnection Detect()
    {
        try
        {
            // Any exception from either probe, including an unexpected one, yields Unknown instead
            // of failing the caller.
            return ActiveConnectionClassifier.Detect(_source.Adapters(),
                                                     _source.InterfaceIndexFor(VpnClassifier.ProbeAddress));
        }
        catch (System.Exception)
        {
            return new ActiveConnection(ConnectionKind.Unknown, null, null);
        }
    }
}
