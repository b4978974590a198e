/*
 * Writes TcpAckFrequency and TCPNoDelay DWORDs under the Tcpip Interfaces key of each adapter that
 * is up, not loopback and has a unicast address. Snapshot, apply, verify and requested state each
 * call ActiveAdapterGuids again, so their adapter sets can differ if adapters change between
 * calls. Snapshot state is keyed "guid::ValueName", with an empty string for an absent value.
 * Rollback parses every key against the adapter catalog and every value before it deletes or
 * rewrites anything. Apply and verify take both numbers from the "tcpackfrequency" and
 * "tcpnodelay" params.
 */
using System.Net.NetworkInformation;

namespace DaldaDor.Appliers;

// gaming per-adapter: TcpAckFrequency + TCPNoDelay under every ACTIVE adapter's GUID key.
public sealed class WindowsRegistryGamingMechanism : IMechanism
{
    private readonly IWindowsRegistry _registry;

    private readonly IAdapterCatalog _adapters;

    public WindowsRegistryGamingMechanism(IWindowsRegistry registry, IAdapterCatalog? adapters = null)
    {
        _registry = registry;
        // Only rollback uses the catalog, passing it to ParseGamingKey.
        _adapters = adapters ?? new SystemAdapterCatalog();
    }

    private const string InterfacesPath =
        @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces";
    // registry value names only; the lowercase params are the apply parameter keys,
    // not registry value names.
    private static readonly string[] ValueNames = { "TcpAckFrequency", "TCPNoDelay" };

    public string MechanismId => "windows.registry.gaming";
    public bool RequiresRestart => true;

    public Task<MechanismSnapshot> SnapshotAsync(string target, CancellationToken ct = default)
    {
        var state = new Dictionary<string, string>();
        foreach (var guid in ActiveAdapterGuids())
        {
            foreach (var valueName in ValueNames)
            {
                // An absent value is recorded as "", e.g. an adapter with TcpAckFrequency 1 and no
                // TCPNoDelay gives "guid::TcpAckFrequency" = "1" and "guid::TCPNoDelay" = "".
                state[StateKey(guid, valueName)] = _registry.GetDword(InterfacePath(guid), valueName)?.ToString() ?? "";
            }
        }

        return Task.FromResult(new MechanismSnapshot(MechanismId, target, DateTimeOffset.UtcNow, state));
    }

    public Task ApplyAsync(QuickOptimizerAppliedSetting setting, CancellationToken ct = default)
    {
        var (ackFrequency, noDelay) = ExtractValues(setting);
        foreach (var guid in ActiveAdapterGuids())
        {
            // Values are written adapter by adapter, so an exception partway leaves the adapters
            // handled before it already changed.
            _registry.SetDword(InterfacePath(guid), "TcpAckFrequency", ackFrequency);
            _registry.SetDword(InterfacePath(guid), "TCPNoDelay", noDelay);
        }

        return Task.CompletedTask;
    }

    public Task<bool> VerifyAsync(QuickOptimizerAppliedSetting setting, CancellationToken ct = default)
    {
        var (ackFrequency, noDelay) = ExtractValues(setting);
        // All over an empty list is true, so verification passes when no adapter is active.
        var verified = ActiveAdapterGuids().All(guid =>
            _registry.GetDword(InterfacePath(guid), "TcpAckFrequency") == ackFrequency &&
            _registry.GetDword(InterfacePath(guid), "TCPNoDelay") == noDelay);
        return Task.FromResult(verified);
    }

    public IReadOnlyDictionary<string, string> RequestedState(QuickOptimizerAppliedSetting setting)
    {
        var (ackFrequency, noDelay) = ExtractValues(setting);
        var state = new Dictionary<string, string>();
        foreach (var guid in ActiveAdapterGuids())
        {
            // Keys use the same StateKey form as the snapshot, so requested entries line up with
            // snapshot entries.
            state[StateKey(guid, "TcpAckFrequency")] = ackFrequency.ToString();
            state[StateKey(guid, "TCPNoDelay")] = noDelay.ToString();
        }

        return state;
    }

    public Task RollbackAsync(MechanismSnapshot snapshot, CancellationToken ct = default)
    {
        // restoring a recorded prior 'unset' (no value to set) deletes the value it was
        // absent on BEFORE; never deletes unrelated adapters'. Every key and
        // GUID-existence check runs for the WHOLE set before any write.
        var writes = new List<(string Path, string Name, uint? Value)>();
        // Walks the snapshot's own keys rather than today's active adapters, so rollback addresses
        // only the adapters that were snapshotted.
        foreach (var (key, value) in snapshot.State)
        {
            var (guid, valueName) = BaselineValidation.ParseGamingKey(MechanismId, key, _adapters);
            writes.Add((InterfacePath(guid), valueName,
                BaselineValidation.ParseRestoreValue(MechanismId, valueName, value)));
        }

        // Writes start only after every entry has parsed; a vanished key on one adapter throws
        // here and leaves entries earlier in the list already applied.
        foreach (var (path, name, value) in writes)
        {
            if (value is null) _registry.DeleteValue(path, name);
            else if (!_registry.SetDwordIfKeyExists(path, name, value.Value))
                throw new ApplierException("the adapter's registry key no longer exists; it is not recreated");
        }

        return Task.CompletedTask;
    }

    private static (uint AckFrequency, uint NoDelay) ExtractValues(QuickOptimizerAppliedSetting setting)
    {
        // uint.TryParse rejects negative or non-numeric text such as "-1" or "on", so either param
        // in that form throws.
        if (!setting.Params.TryGetValue("tcpackfrequency", out var ackText) || !uint.TryParse(ackText, out var ackFrequency))
        {
            throw new ApplierException("setting has no valid tcpackfrequency param");
        }

        if (!setting.Params.TryGetValue("tcpnodelay", out var noDelayText) || !uint.TryParse(noDelayText, out var noDelay))
        {
            throw new ApplierException("setting has no valid tcpnodelay param");
        }

        return (ackFrequency, noDelay);
    }

    private static string InterfacePath(string guid) => InterfacesPath + @"\" + guid;

    private static string StateKey(string guid, string name) => guid + "::" + name;
    private static (string Guid, string Name) ParseStateKey(string key)
    {
        var parts = key.Split("::");
        return (parts[0], parts[1]);
    }

    // registry key names are the adapter GUIDs; only ACTIVE adapters (up, not loopback,
    // with an IP address) are touched.
    private static IReadOnlyList<string> ActiveAdapterGuids()
    {
        var guids = new List<string>();
        // guid only, never the friendly name
        guids.AddRange(NetworkInterface.GetAllNetworkInterfaces()
            .Where(nic => nic.OperationalStatus == OperationalStatus.Up
                          && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback
                          && HasIpConfiguration(nic))
            .Select(nic => nic.Id));
        return guids;
    }

    private static bool HasIpConfiguration(NetworkInterface nic)
    {
        // A NIC whose IP properties cannot be read counts as inactive instead of failing the whole
        // enumeration.
        try
        {
            // any unicast address on the interface counts as IP configuration
            return nic.GetIPProperties().UnicastAddresses.Count > 0;
        }
        catch (Exception e) when (e is NetworkInformationException or PlatformNotSupportedException)
        {
            return false;
        }
    }
}
