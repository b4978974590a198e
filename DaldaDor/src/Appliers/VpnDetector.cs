using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace DaldaDor.Appliers;

// Tunnel detection: the interface the route toward the probe address leaves through and its
// physical underlay (the probe address only selects the route). Any surprise sits behind
// IVpnDetector.
public static class VpnClassifier
{
    // probe address: only used to select the route; no traffic is sent to it
    public static readonly IPAddress ProbeAddress = IPAddress.Parse("1.1.1.1");

    /// <summary>
    /// Product names are matched against both the adapter name and its description,
    /// case-insensitively, as substrings.
    /// </summary>
    private static readonly string[] ProductMarkers = new[]
    {
        "wireguard", "wintun", "tap-windows", "tap0901", "openvpn", "nordlynx", "anyconnect",
        "globalprotect", "pangp", "forticlient", "fortinet", "tailscale", "zscaler", "pulse secure",
        "juniper", "check point", "checkpoint", "zerotier", "hamachi", "sophos", "mullvad",
        "cloudflare warp",
    };
    // brand-neutral markers, matched against the adapter description only (Windows names adapters
    // "Local Area Connection" but keeps "Marketed by ..." / "... Tunneling" descriptions)
    private static readonly string[] DescriptionOnlyMarkers = new[] { "vpn", "tunnel" };
    private static readonly string[] BroadbandMarkers = new[] { "pppoe", "broadband", "dsl" };

    public static bool LooksLikeTunnel(AdapterFacts adapter) => LooksLikeTunnel(adapter.Name, adapter.Description, adapter.Type);

    public static bool LooksLikeTunnel(string name, string description, NetworkInterfaceType type)
    {
        if (type == NetworkInterfaceType.Tunnel) return true;
        var text = name + " " + description;
        // A null description never matches a description-only marker, but the concatenation above
        // still treats it as empty text for product markers.
        return ProductMarkers.Any(marker => text.Contains(marker, StringComparison.OrdinalIgnoreCase))
               || DescriptionOnlyMarkers.Any(marker => description?.Contains(marker, StringComparison.OrdinalIgnoreCase) ?? false);
    }

    public static VpnStatus Evaluate(IReadOnlyList<AdapterFacts> adapters, int? routeInterfaceIndex)
    {
        // Without a resolved route interface there is nothing to classify, so the result is no VPN
        // rather than unknown.
        if (routeInterfaceIndex is not { } index) return VpnStatus.None;
        // An outgoing interface that is down or absent from the snapshot also reads as no VPN.
        var outgoing = adapters.FirstOrDefault(a => a.Index == index && a.IsUp);
        if (outgoing is null) return VpnStatus.None;

        var underlay = PhysicalUnderlay(adapters, outgoing);
        // A PPP link counts as a VPN only when a separate physical underlay with a gateway exists;
        // a lone PPP uplink is the connection itself.
        var isVpnPath = LooksLikeTunnel(outgoing)
                        // a PPPoE/DSL uplink reports NetworkInterfaceType.Ppp too: only broadband
                        // *names* exempt it, never the interface type alone
                        || (outgoing.Type == NetworkInterfaceType.Ppp && !IsBroadband(outgoing) && underlay is not null);
        // The underlay name may be null when the outgoing adapter is a recognised tunnel but no
        // physical adapter with a gateway is up.
        return isVpnPath ? new VpnStatus(true, outgoing.Name, underlay?.Name) : VpnStatus.None;
    }

    // the physical adapter under the tunnel: up, with a default gateway, neither PPP, loopback nor a tunnel
    public static AdapterFacts? PhysicalUnderlay(IReadOnlyList<AdapterFacts> adapters, AdapterFacts? exclude = null) =>
        adapters.FirstOrDefault(a => a.IsUp && a.HasGateway && a.Index != exclude?.Index
                                     && a.Type is not (NetworkInterfaceType.Ppp or NetworkInterfaceType.Loopback)
                                     && !LooksLikeTunnel(a));

    /// <summary>
    /// Broadband markers check both name and description; a description marker alone is enough to
    /// exempt a PPP link.
    /// </summary>
    private static bool IsBroadband(AdapterFacts adapter) =>
        BroadbandMarkers.Any(marker => adapter.Name.Contains(marker, StringComparison.OrdinalIgnoreCase)
                                       || adapter.Description.Contains(marker, StringComparison.OrdinalIgnoreCase));
}

// the live source: the NICs with IPv4 the OS reports + the interface the route toward a
// destination takes.
public sealed class SystemRouteAdapterSource : IRouteAdapterSource
{
    [DllImport("iphlpapi.dll", SetLastError = false)]
    private static extern uint GetBestInterface(uint destinationAddress, out uint bestInterfaceIndex); // destinationAddress in network byte order

    public IReadOnlyList<AdapterFacts> Adapters()
    {
        var result = new List<AdapterFacts>();
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            try
            {
                var properties = nic.GetIPProperties();
                if (properties.GetIPv4Properties()?.Index is not { } index) continue; // an adapter without IPv4 can carry no IPv4 route
                var hasGateway = properties.GatewayAddresses.Any(g =>
                    !g.Address.Equals(IPAddress.Any) && !g.Address.Equals(IPAddress.IPv6Any));
                result.Add(new AdapterFacts(index, nic.Name, nic.Description, nic.NetworkInterfaceType,
                    nic.OperationalStatus == OperationalStatus.Up, hasGateway));
            }
            catch (Exception e) when (e is NetworkInformationException or PlatformNotSupportedException)
            {
                // one unreadable NIC must not void the whole snapshot
            }
        }

        return result;
    }

    public int? InterfaceIndexFor(IPAddress destination)
    {
        // byte-array view keeps the network byte order; never Address.Address
        if (destination.AddressFamily != AddressFamily.InterNetwork) return null;
        // GetAddressBytes returns big-endian bytes; reading them with BitConverter on a
        // little-endian host keeps that byte order in memory, which is what GetBestInterface
        // expects. A nonzero return code means no route and yields null.
        return GetBestInterface(BitConverter.ToUInt32(destination.GetAddressBytes(), 0), out var index) == 0
            ? (int)index
            : null;
    }
}

public sealed class SystemVpnDetector : IVpnDetector
{
    private readonly IRouteAdapterSource _source;

    public SystemVpnDetector(IRouteAdapterSource? source = null)
    {
        // A null source falls back to the live OS source; tests pass their own.
        _source = source ?? new SystemRouteAdapterSource();
    }

    public VpnStatus Detect()
    {
        try
        {
            // The route index is read after the adapter list, so the two can disagree if adapters
            // change in between; Evaluate then returns no VPN.
            return VpnClassifier.Evaluate(_source.Adapters(), _source.InterfaceIndexFor(VpnClassifier.ProbeAddress));
        }
        catch (Exception) // never throws: an unreadable state reads as no VPN
        {
            return VpnStatus.None;
        }
    }
}

public sealed class NoVpnDetector : IVpnDetector
{
    public VpnStatus Detect() => VpnStatus.None;
}

public static class VpnMessages
{
    // quick optimizer's VPN banner
    public const string QuickOptimizerBanner = "VPN detected. MTU is left unchanged. Disconnect the VPN to optimize it. Other settings can still be applied.";
    // notice after applying while a VPN is active
    public const string ApplyNotice = "VPN detected: MTU was left unchanged. Disconnect the VPN to optimize it.";
    // Quick test's VPN-active caption
    public const string SpeedTestCaption = "VPN is on: this test is measured through the VPN.";

    public static string TunnelMtuNotice(int mtu) =>
        $"MTU {mtu} is for your VPN: set it in your VPN app. Your network adapter's MTU is not changed.";

    public static string FoundThroughVpn(int mtu) =>
        $"Found through the VPN: {mtu}. This is the VPN path, not your network adapter. Disconnect the VPN to optimize MTU.";
}
