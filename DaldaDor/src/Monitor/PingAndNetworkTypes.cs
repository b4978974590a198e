using System.Net;
using System.Net.NetworkInformation;

namespace DaldaDor.Monitor;

/// <summary>
/// Abstraction over a single ICMP ping, so the loop can be driven by a fake in tests. Returns the
/// round-trip time, or null when the host does not answer.
/// </summary>
public interface IPinger
{
    /// <summary>
    /// Null means the host gave no answer within the timeout; cancellation goes through the token.
    /// </summary>
    Task<double?> PingAsync(System.Net.IPAddress target, TimeSpan timeout, CancellationToken cancellationToken);
}

/// <summary>
/// None means there is no primary link at all.
/// </summary>
public enum PrimaryLinkKind { None, WiFi, Wired, Other }

/// <summary>
/// The connection traffic leaves by: its kind, adapter and gateway. HasWifiAdapter says a Wi-Fi
/// adapter is up as well, whichever link is primary.
/// </summary>
public sealed record PrimaryLink(PrimaryLinkKind Kind, string? AdapterName, IPAddress? Gateway, bool IsConnected)
{
    public bool HasWifiAdapter { get; init; }

    /// <summary>No primary link at all.</summary>
    public static PrimaryLink None { get; } = new(PrimaryLinkKind.None, null, null, false);
}

/// <summary>Reads the primary connection right now.</summary>
public interface IPrimaryLinkReader
{
    PrimaryLink Read();
}

/// <summary>Reads the gateway a monitor check probes.</summary>
public interface IGatewayReader
{
    System.Net.IPAddress ReadGateway();
}

/// <summary>Raised when the network changes.</summary>
public interface INetworkChangeSource
{
    event EventHandler Changed;
}
