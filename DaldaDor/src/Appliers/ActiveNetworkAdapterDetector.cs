using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;

namespace DaldaDor.Appliers;

/// <summary>
/// Picks the adapter that carries a Network mechanism's settings.
///
/// When a VPN is carrying the traffic, the VPN's physical underlay wins. Otherwise it returns the
/// first up, non-loopback, non-tunnel adapter with a default gateway, or null when there is none, so
/// the Network route applier skips rather than writing a DNS configuration whose interface cannot be
/// resolved.
/// </summary>
public sealed class ActiveNetworkAdapterDetector : IActiveNetworkAdapterDetector
{
    private readonly IVpnDetector _vpn;

    public ActiveNetworkAdapterDetector(IVpnDetector? vpn = null)
    {
        _vpn = vpn ?? new SystemVpnDetector(null);
    }

    public string? Detect()
    {
        var status = _vpn.Detect();
        // Matches only when a VPN is active and reports a non-null physical adapter; otherwise
        // falls through to the gateway scan.
        if (status is { Active: true, PhysicalAdapter: { } physical })
            return physical;

        // Tunnel adapters are never the target, even when they carry a gateway.
        return NetworkInterface.GetAllNetworkInterfaces()
            .Where(nic => nic.OperationalStatus == OperationalStatus.Up
                          && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback
                          && !VpnClassifier.LooksLikeTunnel(nic.Name, nic.Description, nic.NetworkInterfaceType))
            .FirstOrDefault(HasDefaultGateway)?.Name;
    }

    /// <summary>
    /// A routable default gateway. IPAddress.Any and IPAddress.IPv6Any are the unspecified
    /// sentinels, not gateways.
    /// </summary>
    private static bool HasDefaultGateway(NetworkInterface nic)
    {
        // Adapters that cannot report IP properties count as having no gateway instead of aborting
        // the scan.
        try
        {
            return nic.GetIPProperties().GatewayAddresses
                .Any(gateway => !gateway.Address.Equals(IPAddress.Any) &&
                                !gateway.Address.Equals(IPAddress.IPv6Any));
        }
        catch (PlatformNotSupportedException)
        {
            return false;
        }
        catch (NetworkInformationException)
        {
            return false;
        }
    }
}
