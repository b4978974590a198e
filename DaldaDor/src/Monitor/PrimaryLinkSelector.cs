using System.Net;
using System.Net.NetworkInformation;

namespace DaldaDor.Monitor;

/// <summary>One interface eligible to carry the user's traffic.</summary>
public sealed record LinkCandidate(int Index, string Name, string Description, NetworkInterfaceType Type, IPAddress Gateway);

/// <summary>
/// Maps an interface to Wi-Fi, wired or other, and picks which candidate carries traffic.
/// </summary>
public static class PrimaryLinkSelector
{
    // Tunnels and virtual NICs are classified as neither Wi-Fi nor wired.
    private static readonly string[] VirtualMarkers =
    {
        "virtual", "vethernet", "vmware", "virtualbox", "hyper-v", "tap-", "tunnel",
        "loopback", "bluetooth", "wintun", "wireguard", "npcap", "pseudo", "vpn",
        "openvpn", "nordlynx"
    };

    public static PrimaryLinkKind Classify(NetworkInterfaceType type, string name, string description)
    {
        // Matching is a case-insensitive substring test on name and description together. A marker
        // hit outranks the reported type, so a VPN adapter that reports Ethernet still counts as
        // Other.
        var hay = (name + " " + description).ToLowerInvariant();
        if (VirtualMarkers.Any(hay.Contains)) return PrimaryLinkKind.Other;
        return type switch
        {
            NetworkInterfaceType.Wireless80211 => PrimaryLinkKind.WiFi,
            NetworkInterfaceType.Ethernet or NetworkInterfaceType.FastEthernetT
                or NetworkInterfaceType.FastEthernetFx or NetworkInterfaceType.GigabitEthernet => PrimaryLinkKind.Wired,
            _ => PrimaryLinkKind.Other
        };
    }

    /// <summary>
    /// The candidate the OS routes to, by the stack's best-interface answer; the first candidate
    /// only when the stack gave no answer.
    /// </summary>
    public static PrimaryLink Choose(IReadOnlyList<LinkCandidate> candidates, int? bestInterfaceIndex)
    {
        // If the stack names an index that matches no candidate, the result is None. It does not
        // fall back to the first candidate.
        var c = (bestInterfaceIndex is { } i ? candidates.FirstOrDefault(x => x.Index == i) : null)
                ?? (bestInterfaceIndex is null ? candidates.FirstOrDefault() : null);
        // An empty candidate list also gives None.
        return c is null
            ? PrimaryLink.None
            : new PrimaryLink(Classify(c.Type, c.Name, c.Description), c.Name, c.Gateway, true);
    }
}
