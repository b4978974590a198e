using System.Net.NetworkInformation;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.Json.Nodes;
using DaldaDor.Api;

namespace DaldaDor.Appliers;

// Parsed network facts. Kept app-free so they can be constructed directly.
public sealed record AdapterFacts(
    int Index,
    string Name,
    string Description,
    NetworkInterfaceType Type,
    bool IsUp,
    bool HasGateway);

// VPN state: whether a tunnel is active, its name, and the physical adapter beneath it.
public sealed record VpnStatus(bool Active, string? TunnelName = null, string? PhysicalAdapter = null)
{
    /// <summary>
    /// Shared inactive instance with no tunnel or physical adapter named.
    /// </summary>
    public static VpnStatus None { get; } = new(false);
}
