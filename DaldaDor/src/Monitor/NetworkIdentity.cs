using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography;

namespace DaldaDor.Monitor;

/// <summary>
/// Names the network this computer is on by its router: the gateway's address and the hardware
/// address that answers for it, hashed with this installation's salt, so the key says nothing
/// about the router outside this computer. Two networks that both use 192.168.1.1 still differ.
/// </summary>
public sealed class NetworkIdentity(IInstallSaltStore salt, IGatewayReader gateway, IArpTable arp)
{
    /// <summary>Null when there is no gateway or its hardware address is not known yet.</summary>
    public string? ComputeKey()
    {
        if (gateway.ReadGateway() is not { } address) return null;
        if (arp.LookupMac(address) is not { Length: > 0 } mac) return null;
        byte[] hash = HMACSHA256.HashData(salt.GetOrCreate(), mac.Concat(address.GetAddressBytes()).ToArray());
        return Convert.ToHexString(hash, 0, 16).ToLowerInvariant();
    }
}

/// <summary>
/// The installation's random salt in a small file beside the other app data. A file that cannot be
/// read or written leaves a salt for this run only.
/// </summary>
public sealed class FileInstallSaltStore(string? filePath = null) : IInstallSaltStore
{
    public const int SaltBytes = 32;

    private readonly string _path = filePath ?? Path.Combine(AppSupport.Directory, "install-salt");
    private readonly object _gate = new();
    private byte[]? _salt;

    public byte[] GetOrCreate()
    {
        lock (_gate)
        {
            if (_salt is not null) return _salt;
            try
            {
                // A file of the wrong length is damaged and is replaced.
                if (File.Exists(_path) && File.ReadAllBytes(_path) is { Length: SaltBytes } stored) return _salt = stored;
                _salt = RandomNumberGenerator.GetBytes(SaltBytes);
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                File.WriteAllBytes(_path, _salt);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            return _salt ??= RandomNumberGenerator.GetBytes(SaltBytes);
        }
    }
}

/// <summary>Windows' address and availability changes, as one event.</summary>
public sealed class SystemNetworkChangeSource : INetworkChangeSource
{
    public event EventHandler Changed = delegate { };

    public SystemNetworkChangeSource()
    {
        NetworkChange.NetworkAddressChanged += (_, _) => Changed(this, EventArgs.Empty);
        NetworkChange.NetworkAvailabilityChanged += (_, _) => Changed(this, EventArgs.Empty);
    }
}
