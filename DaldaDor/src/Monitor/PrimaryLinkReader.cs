/*
 * Builds a snapshot of the machine's primary network link. It goes through every adapter and keeps
 * the ones that are up, are not loopback, have a usable gateway and an IPv4 index. It then asks
 * Windows' GetBestInterface which interface index routes to a fixed address, and passes the
 * candidates and that index to PrimaryLinkSelector.Choose. Network-information failures return
 * PrimaryLink.None.
 */
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace DaldaDor.Monitor;

public sealed class PrimaryLinkReader : IPrimaryLinkReader
{
    private static readonly uint PublicAddress = 0x01010101; // 1.1.1.1

    [DllImport("iphlpapi.dll", EntryPoint = "GetBestInterface")]
    private static extern int GetBestInterface(uint destAddr, out uint bestIfIndex);

    public PrimaryLink Read()
    {
        try
        {
            var candidates = new List<LinkCandidate>();
            var hasWifi = false;
            foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                // This runs before the status filter, so a Wi-Fi adapter that is down still sets
                // hasWifi.
                hasWifi |= ni.NetworkInterfaceType == NetworkInterfaceType.Wireless80211;
                if (ni.OperationalStatus != OperationalStatus.Up || ni.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    continue;
                IPInterfaceProperties props;
                // An adapter whose properties can't be read is skipped, and the rest of the read
                // carries on.
                try
                {
                    props = ni.GetIPProperties();
                }
                catch (Exception ex) when (ex is NetworkInformationException or PlatformNotSupportedException) { continue; }
                // Only the first gateway that passes IsUsableGateway is kept, and adapters without
                // one are dropped.
                var gw = props.GatewayAddresses.Select(g => g.Address).FirstOrDefault(GatewayAddress.IsUsableGateway);
                if (gw is null) continue;
                int index;
                try
                {
                    index = props.GetIPv4Properties().Index;
                }
                catch (Exception ex) when (ex is NetworkInformationException or PlatformNotSupportedException) { continue; }
                candidates.Add(new LinkCandidate(index, ni.Name, ni.Description, ni.NetworkInterfaceType, gw));
            }

            // A nonzero return is a Win32 error and gives null, so Choose falls back to the first
            // candidate. A returned index that matches no candidate makes Choose return None.
            int? best = GetBestInterface(PublicAddress, out var idx) == 0 ? (int)idx : null;
            // The with expression sets HasWifiAdapter on whatever Choose returns, including None.
            return PrimaryLinkSelector.Choose(candidates, best) with { HasWifiAdapter = hasWifi };
        }
        catch (Exception ex) when (ex is NetworkInformationException or PlatformNotSupportedException)
        {
            return PrimaryLink.None;
        }
    }
}
