/*
 * Reads and sets the IPv4 MTU of one named interface through netsh. CurrentMtuAsync runs
 * "interface ipv4 show subinterfaces" and takes the row whose last column names the target, and
 * SetMtuAsync runs "set subinterface" with store=persistent. Snapshot records the live MTU under
 * "mtu", apply and verify take the number from the setting's "mtu" param, and rollback first
 * resolves the snapshot target through the adapter catalog before writing the stored MTU back. A
 * failing netsh call or a missing row surfaces as an ApplierException.
 */
namespace DaldaDor.Appliers;

// adapter MTU: internal SystemTools.Netsh with a structured argument list
// (no leading "netsh", no cmd.exe) and 'store=persistent'.
public sealed class WindowsNetIpInterfaceMtuMechanism : IMechanism
{
    private readonly ICommandRunner _runner;

    private readonly IAdapterCatalog _adapters;

    public WindowsNetIpInterfaceMtuMechanism(ICommandRunner runner, IAdapterCatalog? adapters = null)
    {
        _runner = runner;
        // Without an injected catalog the system catalog is used; only rollback needs it, to
        // resolve the snapshot target.
        _adapters = adapters ?? new SystemAdapterCatalog();
    }

    public string MechanismId => "windows.netipinterface";
    public bool RequiresRestart => false;

    public async Task<MechanismSnapshot> SnapshotAsync(string target, CancellationToken ct = default)
    {
        var mtu = await CurrentMtuAsync(target, ct).ConfigureAwait(false);
        return new MechanismSnapshot(MechanismId, target, DateTimeOffset.UtcNow,
            new Dictionary<string, string> { ["mtu"] = mtu.ToString() });
    }

    public Task ApplyAsync(QuickOptimizerAppliedSetting setting, CancellationToken ct = default) =>
        SetMtuAsync(setting.Target, ExtractMtu(setting), ct);

    /// <summary>
    /// A missing interface or a failing netsh call throws here rather than returning false.
    /// </summary>
    public async Task<bool> VerifyAsync(QuickOptimizerAppliedSetting setting, CancellationToken ct = default)
        => await CurrentMtuAsync(setting.Target, ct).ConfigureAwait(false) == ExtractMtu(setting);

    public IReadOnlyDictionary<string, string>? RequestedState(QuickOptimizerAppliedSetting setting)
    {
        // Unlike ExtractMtu, a missing or non-integer param gives null instead of throwing;
        // reformatting the parsed number normalises input such as "+1400" to "1400".
        return setting.Params.TryGetValue("mtu", out var raw) && int.TryParse(raw, out var mtu)
            ? new Dictionary<string, string> { ["mtu"] = mtu.ToString() } : null;
    }

    public Task RollbackAsync(MechanismSnapshot snapshot, CancellationToken ct = default)
    {
        // A snapshot without an mtu entry has nothing to restore, so rollback does nothing.
        if (!snapshot.State.ContainsKey("mtu")) return Task.CompletedTask;
        var adapter = BaselineValidation.ResolveAdapterName(MechanismId, snapshot.Target, _adapters);
        var mtu = BaselineValidation.ParseMtu(MechanismId, snapshot.State.GetValueOrDefault("mtu"));
        return SetMtuAsync(adapter, mtu, ct);
    }

    private static int ExtractMtu(QuickOptimizerAppliedSetting setting) =>
        setting.Params.TryGetValue("mtu", out var raw) && int.TryParse(raw, out var mtu)
            ? mtu
            : throw new ApplierException("setting has no valid integer mtu param");

    private async Task<int> CurrentMtuAsync(string target, CancellationToken ct)
    {
        var result = await _runner.RunAsync(SystemTools.Netsh, new[] { "interface", "ipv4", "show", "subinterfaces" }, ct).ConfigureAwait(false);
        if (!result.Success) throw new ApplierException($"netsh show subinterfaces failed ({result.ExitCode}): {result.ErrorText}");

        foreach (var line in result.Stdout.Split('\n'))
        {
            // MTU first: the interface name is in the last column
            var parts = line.Trim('\r').Split(' ', 5, StringSplitOptions.RemoveEmptyEntries);
            // With a limit of five pieces, everything after the fourth token lands in parts[4], so
            // a name containing spaces stays whole; rows whose first token is not an integer, such
            // as headings, are skipped.
            if (parts.Length == 5 && parts[4].Equals(target, StringComparison.OrdinalIgnoreCase) && int.TryParse(parts[0], out var mtu))
            {
                return mtu;
            }
        }

        // Reached only when no row matched; the target is compared case-insensitively with the
        // whole last column.
        throw new ApplierException($"no subinterface named \"{target}\" in netsh's output");
    }

    private async Task SetMtuAsync(string target, int mtu, CancellationToken ct)
    {
        // 'store=persistent'
        var result = await _runner.RunAsync(SystemTools.Netsh,
            new[] { "interface", "ipv4", "set", "subinterface", target, $"mtu={mtu}", "store=persistent" }, ct).ConfigureAwait(false);
        // A failed write throws with the exit code and error text, and ApplyAsync and
        // RollbackAsync pass that exception on to their callers.
        if (!result.Success) throw new ApplierException($"netsh set subinterface failed ({result.ExitCode}): {result.ErrorText}");
    }
}
