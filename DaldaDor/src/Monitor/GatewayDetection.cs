using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace DaldaDor.Monitor;

/// <summary>
/// Strict reading of a gateway address written as a dotted IPv4 literal.
/// Anything else fails, and the caller falls back.
/// </summary>
public static partial class GatewayAddress
{
    /// <summary>Four number groups of no more than three digits, and only dots between them.</summary>
    [GeneratedRegex(@"^(\d{1,3})\.(\d{1,3})\.(\d{1,3})\.(\d{1,3})$")]
    private static partial Regex DottedQuad();

    /// <summary>
    /// Succeeds only for a usable IPv4 gateway; on failure the address is null.
    /// </summary>
    public static bool TryParseLiteral(string? text, out IPAddress? address)
    {
        address = null;
        if (text is null) return false;

        Match shape = DottedQuad().Match(text);
        if (!shape.Success) return false;

        // The regex allows 0 to 999 per group, so values above 255 are rejected here.
        for (int i = 1; i <= 4; i++)
            if (int.Parse(shape.Groups[i].Value) > 255) return false;

        // Parsed again to get an IPAddress; the regex check comes first so looser forms that
        // IPAddress.TryParse accepts, such as fewer groups, do not pass.
        if (!IPAddress.TryParse(text, out IPAddress? parsed) || parsed.AddressFamily != AddressFamily.InterNetwork)
            return false;

        // Assign sets the out value only after every check passes, keeping the expression in one
        // line.
        return IsUsableGateway(parsed) && Assign(parsed, out address);
    }

    /// <summary>Unspecified, broadcast and loopback addresses are not routers.</summary>
    public static bool IsUsableGateway(IPAddress address) =>
        address.AddressFamily == AddressFamily.InterNetwork
            && !address.Equals(IPAddress.Any)
            && !address.Equals(IPAddress.Broadcast)
            && !IPAddress.IsLoopback(address);

    private static bool Assign(IPAddress parsed, out IPAddress? address)
    {
        address = parsed;
        return true;
    }
}

/// <summary>Router/gateway IPv4 of the primary link — see <see cref="PrimaryLinkReader"/>.</summary>
public sealed class DefaultGatewayReader(IPrimaryLinkReader? primary = null) : IGatewayReader
{
    private readonly IPrimaryLinkReader _primary = primary ?? new PrimaryLinkReader();

    /// <summary>
    /// Null when the primary link reports no gateway.
    /// </summary>
    public IPAddress? ReadGateway() => _primary.Read().Gateway;
}

/// <summary>
/// Reads the system ARP table, the operating system's map from an address on this link
/// to the MAC that answered for it, through the IP Helper API. A table that does not fit
/// the buffer reports 122; the table can grow between the size query and the copy, so the
/// read runs again a few times rather than assuming one round is enough.
/// </summary>
public sealed class ArpTableReader : IArpTable
{
    private const int ErrorInsufficientBuffer = 122;
    /// <summary>
    /// Bytes per row of the table snapshot: index, MAC length, eight MAC bytes, address and type,
    /// four bytes each except the MAC.
    /// </summary>
    private const int RowSize = 24;

    /// <summary>The entry was learned from the network.</summary>
    private const int TypeDynamic = 3;

    /// <summary>The entry was written by hand rather than learned from the network.</summary>
    private const int TypeStatic = 4;

    [DllImport("iphlpapi.dll")]
    private static extern int GetIpNetTable(nint table, ref int size, [MarshalAs(UnmanagedType.Bool)] bool order);

    /// <summary>
    /// Returns the six-byte MAC, or null when there is no such entry or the table cannot be read.
    /// </summary>
    public byte[]? LookupMac(System.Net.IPAddress address)
    {
        try
        {
            int size = 0;
            for (int attempt = 0; attempt < 3; attempt++)
            {
                // Size query with no buffer: 122 gives the needed size in size, and 0 means it
                // already fits.
                int result = GetIpNetTable(nint.Zero, ref size, false);
                if (result is not ErrorInsufficientBuffer and not 0) return null;

                nint buffer = Marshal.AllocHGlobal(size);
                try
                {
                    result = GetIpNetTable(buffer, ref size, false);
                    // The table grew after the size query; size now holds the new need, so the
                    // loop allocates again.
                    if (result == ErrorInsufficientBuffer) continue;
                    if (result != 0) return null;

                    byte[] snapshot = new byte[size];
                    Marshal.Copy(buffer, snapshot, 0, size);
                    return FindMac(snapshot, address);
                }
                finally { Marshal.FreeHGlobal(buffer); }
            }

            // Three rounds of growth in a row give up rather than loop.
            return null;
        }
        // ARP lives in the TCP/IP helper stack, absent from some minimal or locked-down
        // Windows images; the caller learns from the return value, never an exception.
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException)
        { return null; }
    }

    /// <summary>
    /// The hardware address that answered for <paramref name="address"/> in a snapshot:
    /// a dword count, then rows of index, MAC length, eight MAC bytes, address and type.
    /// </summary>
    public static byte[]? FindMac(byte[] table, System.Net.IPAddress address)
    {
        // Too short even for the count; a count larger than the rows present is caught by the
        // bounds check inside the loop.
        if (table.Length < 4) return null;
        byte[] wanted = address.GetAddressBytes();
        int count = BitConverter.ToInt32(table, 0);

        for (int i = 0; i < count; i++)
        {
            int row = 4 + i * RowSize;
            // Stops at a row that would run past the snapshot rather than reading beyond it.
            if (row + RowSize > table.Length) break;

            int macLength = BitConverter.ToInt32(table, row + 4);
            int type = BitConverter.ToInt32(table, row + 20);
            // Only complete Ethernet-length MACs from dynamic or static entries count; other
            // types, such as invalid ones, are skipped.
            if (macLength != 6 || type is not TypeDynamic and not TypeStatic) continue;

            int ipOffset = row + 16;
            // Compares the four address bytes in network order, as GetAddressBytes returns them.
            if (table[ipOffset] != wanted[0] || table[ipOffset + 1] != wanted[1]
                || table[ipOffset + 2] != wanted[2] || table[ipOffset + 3] != wanted[3])
                continue;

            // Copies the first six of the eight MAC bytes.
            return table[(row + 8)..(row + 14)];
        }

        return null;
    }
}
