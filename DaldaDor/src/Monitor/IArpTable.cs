using System.Net;

namespace DaldaDor.Monitor;

/// <summary>Looks up the hardware address for an IP address, or <c>null</c> when it isn't known.</summary>
public interface IArpTable
{
    /// <summary>
    /// Null when the address has no known hardware entry.
    /// </summary>
    byte[]? LookupMac(IPAddress address);
}
