/*
 * Applies named optimizer parameters as DWORD registry values under one fixed key, with snapshot,
 * verify and rollback steps. Each mapping pairs a parameter key with a registry value name. Apply,
 * verify and RequestedState each skip a parameter that is absent or does not parse as an unsigned
 * 32-bit number. A snapshot records every mapped name, and rollback writes the recorded values
 * back or deletes them. A static factory class builds six concrete mechanisms, each with its own
 * key path and mappings.
 */
namespace DaldaDor.Appliers;

/// <summary>A mechanism that writes a set of DWORD registry values under one key.</summary>
public sealed class WindowsRegistryValueSetMechanism : IMechanism
{
    private readonly string _registryPath;
    /// <summary>
    /// The order of the mappings is the order in which values are read, written and restored.
    /// </summary>
    private readonly IReadOnlyList<(string OptimizerKey, string RegistryName)> _mappings;
    private readonly IWindowsRegistry _registry;

    public WindowsRegistryValueSetMechanism(
        string mechanismId,
        string registryPath,
        IReadOnlyList<(string OptimizerKey, string RegistryName)> mappings,
        IWindowsRegistry registry,
        bool requiresRestart = true)
    {
        _registryPath = registryPath;
        _mappings = mappings;
        _registry = registry;
        MechanismId = mechanismId;
        RequiresRestart = requiresRestart;
    }

    public string MechanismId { get; }

    public bool RequiresRestart { get; }

    public Task<MechanismSnapshot> SnapshotAsync(string target, CancellationToken ct = default)
    {
        var state = new Dictionary<string, string>();
        foreach (var mapping in _mappings)
        {
            var registryName = mapping.RegistryName;
            // A null read is stored as an empty string, so the snapshot still lists the name and
            // rollback has an entry to act on.
            state[registryName] = _registry.GetDword(_registryPath, registryName)?.ToString() ?? "";
        }
        return Task.FromResult(new MechanismSnapshot(MechanismId, target, DateTimeOffset.UtcNow, state));
    }

    public Task ApplyAsync(QuickOptimizerAppliedSetting setting, CancellationToken ct = default)
    {
        foreach (var mapping in _mappings)
        {
            // For the TCP mechanism, a ttl parameter of "64" writes 64 to DefaultTTL. Values such
            // as "-1", "1.5" or text fail uint.TryParse and are skipped, which leaves the old
            // registry value in place.
            if (setting.Params.TryGetValue(mapping.OptimizerKey, out var value)
                && uint.TryParse(value, out var dword))
            {
                _registry.SetDword(_registryPath, mapping.RegistryName, dword);
            }
        }
        return Task.CompletedTask;
    }

    public Task<bool> VerifyAsync(QuickOptimizerAppliedSetting setting, CancellationToken ct = default)
    {
        foreach (var mapping in _mappings)
        {
            if (setting.Params.TryGetValue(mapping.OptimizerKey, out var value)
                && uint.TryParse(value, out var dword))
            {
                // Only mappings that ApplyAsync would write are compared, so a setting with no
                // usable parameter verifies as true.
                if (_registry.GetDword(_registryPath, mapping.RegistryName) != dword)
                {
                    return Task.FromResult(false);
                }
            }
        }
        return Task.FromResult(true);
    }

    public IReadOnlyDictionary<string, string>? RequestedState(QuickOptimizerAppliedSetting setting)
    {
        var requested = new Dictionary<string, string>();
        foreach (var mapping in _mappings)
        {
            if (setting.Params.TryGetValue(mapping.OptimizerKey, out var value)
                && uint.TryParse(value, out var dword))
            {
                // Stores the parsed number's text, so a parameter of "007" is reported as "7".
                requested[mapping.RegistryName] = dword.ToString();
            }
        }
        // Returns null rather than an empty map when nothing would be written.
        return requested.Count == 0 ? null : requested;
    }

    public Task RollbackAsync(MechanismSnapshot snapshot, CancellationToken ct = default)
    {
        // Only names present in the snapshot are restored. ToList parses every restore value
        // before any registry write, so a failure inside ParseRestoreValue leaves the registry
        // unchanged.
        var written = _mappings.Where(m => snapshot.State.ContainsKey(m.RegistryName))
            .Select(m => (m.RegistryName,
                Value: BaselineValidation.ParseRestoreValue(
                    MechanismId, m.RegistryName, snapshot.State.GetValueOrDefault(m.RegistryName, ""))))
            .ToList();

        foreach (var (registryName, value) in written)
        {
            if (value is null)
            {
                // A null restore value removes the registry value rather than writing one.
                _registry.DeleteValue(_registryPath, registryName);
            }
            else if (!_registry.SetDwordIfKeyExists(_registryPath, registryName, value.Value))
            {
                // A key removed since the snapshot stops rollback here; values restored earlier in
                // the loop stay written.
                throw new ApplierException("the registry key no longer exists; it is not recreated");
            }
        }
        return Task.CompletedTask;
    }
}

/// <summary>Factories for the registry value-set mechanisms.</summary>
public static class WindowsRegistryValueSetMechanisms
{
    public const string TcpParametersId = "windows.tcpparameters";
    public const string NameResolutionPriorityId = "windows.nameresolutionpriority";
    public const string NetbtParametersId = "windows.netbtparameters";
    public const string DnsCacheParametersId = "windows.dnscacheparameters";
    public const string QosId = "windows.qos";
    public const string LanmanWorkstationId = "windows.lanmanworkstation";

    /// <summary>
    /// No factory passes requiresRestart, so all six mechanisms report RequiresRestart as true. The
    /// left side of each pair is the parameter name looked up in setting.Params.
    /// </summary>
    public static IMechanism TcpParameters(IWindowsRegistry registry) =>
        new WindowsRegistryValueSetMechanism(TcpParametersId,
            @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters",
            [
                ("ttl", "DefaultTTL"),
                ("enablepmtuautodiscovery", "EnablePMTUDiscovery"),
                ("enablepmtublackholedetect", "EnablePMTUBHDetect"),
                ("sackenabled", "SackOpts"),
                ("maxduplicateacks", "TcpMaxDupAcks"),
                ("keepalivetimems", "KeepAliveTime"),
                ("rwin", "TcpWindowSize"),
                ("defaulttosvalue", "DefaultTOSValue"),
                ("disableusertossetting", "DisableUserTOSSetting"),
            ], registry);

    public static IMechanism NameResolutionPriority(IWindowsRegistry registry) =>
        new WindowsRegistryValueSetMechanism(NameResolutionPriorityId,
            @"SYSTEM\CurrentControlSet\Services\Tcpip\ServiceProvider",
            [
                ("localpriority", "LocalPriority"),
                ("hostspriority", "HostsPriority"),
                ("dnspriority", "DnsPriority"),
                ("netbtpriority", "NetbtPriority"),
            ], registry);

    public static IMechanism NetbtParameters(IWindowsRegistry registry) =>
        new WindowsRegistryValueSetMechanism(NetbtParametersId,
            @"SYSTEM\CurrentControlSet\Services\NetBT\Parameters",
            [
                ("sessionkeepalivems", "SessionKeepAlive"),
                ("bcastnamequerycount", "BcastNameQueryCount"),
                ("bcastquerytimeoutms", "BcastQueryTimeout"),
                ("netbioscachetimeoutms", "CacheTimeout"),
            ], registry);

    public static IMechanism DnsCacheParameters(IWindowsRegistry registry) =>
        new WindowsRegistryValueSetMechanism(DnsCacheParametersId,
            @"SYSTEM\CurrentControlSet\Services\Dnscache\Parameters",
            [
                ("maxnegativecachettl", "MaxNegativeCacheTtl"),
                ("negativesoacachetime", "NegativeSOACacheTime"),
                ("netfailurecachetime", "NetFailureCacheTime"),
            ], registry);

    /// <summary>
    /// The only factory whose key lives under SOFTWARE rather than SYSTEM; it has a single mapping.
    /// </summary>
    public static IMechanism Qos(IWindowsRegistry registry) =>
        new WindowsRegistryValueSetMechanism(QosId,
            @"SOFTWARE\Policies\Microsoft\Windows\Psched",
            [("nonbesteffortlimit", "NonBestEffortLimit")], registry);

    public static IMechanism LanmanWorkstation(IWindowsRegistry registry) =>
        new WindowsRegistryValueSetMechanism(LanmanWorkstationId,
            @"SYSTEM\CurrentControlSet\Services\LanmanWorkstation\Parameters",
            [("lanrequestbuffersize", "SizReqBuf")], registry);
}
