using System.Globalization;
using System.Net.NetworkInformation;
using DaldaDor.Api;
using DaldaDor.Monitor;

namespace DaldaDor.Measurement;

/// <summary>
/// Reads the adapters that are up from the OS and the connected Wi-Fi link through netsh.
/// </summary>
public sealed class EnvironmentCapture : IEnvironmentCapture
{
    public IReadOnlyList<AdapterInfo>? CaptureAdapters()
    {
        try
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(nic => nic.OperationalStatus == OperationalStatus.Up
                              && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(nic => new AdapterInfo
                {
                    Name = nic.Name,
                    Type = nic.NetworkInterfaceType.ToString(),
                    // Speed is in bits per second; some adapters report -1 or 0 when unknown.
                    LinkSpeedMbps = nic.Speed > 0 ? nic.Speed / 1_000_000.0 : null,
                    Mtu = Ipv4Mtu(nic),
                })
                .ToArray();
        }
        catch (NetworkInformationException)
        {
            return null;
        }
    }

    /// <summary>Null on a wired link, or when netsh gives no reading.</summary>
    public WifiInfo? CaptureWifi()
    {
        var details = new NetshWifiInfoReader().ReadAsync(includeSsid: false, CancellationToken.None).GetAwaiter().GetResult();
        return details is null ? null : new WifiInfo
        {
            RssiDbm = details.RssiDbm,
            Channel = details.Channel,
            // netsh prints the band as e.g. "5 GHz".
            BandGhz = double.TryParse(details.Band?.Split(' ')[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var ghz) ? ghz : null,
        };
    }

    private static int? Ipv4Mtu(NetworkInterface nic)
    {
        try { return nic.GetIPProperties().GetIPv4Properties()?.Mtu; }
        catch (Exception e) when (e is NetworkInformationException or PlatformNotSupportedException) { return null; }
    }
}
