/*
 * Deletes four legacy DWORD values under the Tcpip Parameters key and can restore them.
 * SnapshotAsync records each value as its number, or an empty string when GetDword returns null,
 * keyed by path and name. ApplyAsync deletes all four, and VerifyAsync passes only when all four
 * read null. RollbackAsync writes back the recorded numbers and deletes the values recorded empty,
 * so it can restore only what a snapshot taken before apply stored.
 */
namespace DaldaDor.Appliers;

// removes the legacy TCP/IP registry values (delete-only, no restore-to-zero); rollback
// restores the recorded values.
public sealed class WindowsCleanupLegacyMechanism : IMechanism
{
    private readonly IWindowsRegistry _registry;

    public WindowsCleanupLegacyMechanism(IWindowsRegistry registry) => _registry = registry;

    /// <summary>
    /// Every method walks this fixed list, so adding a pair here extends snapshot, apply, verify,
    /// requested state and rollback together.
    /// </summary>
    private static readonly (string Path, string Name)[] LegacyValues =
    {
        (@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "TcpWindowSize"),
        (@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "Tcp1323Opts"),
        (@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "SackOpts"),
        (@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "GlobalMaxTcpWindowSize"),
    };

    public string MechanismId => "windows.cleanup.legacy";
    public bool RequiresRestart => true;

    public Task<MechanismSnapshot> SnapshotAsync(string target, CancellationToken ct = default)
    {
        var state = new Dictionary<string, string>();
        foreach (var value in LegacyValues)
        {
            // An absent value is stored as an empty string and a present one as its decimal text,
            // e.g. GetDword returning 64240 stores "64240"; rollback treats the empty form as
            // absent and deletes the value.
            state[StateKey(value.Path, value.Name)] = _registry.GetDword(value.Path, value.Name)?.ToString() ?? "";
        }

        return Task.FromResult(new MechanismSnapshot(MechanismId, target, DateTimeOffset.UtcNow, state));
    }

    public Task ApplyAsync(QuickOptimizerAppliedSetting setting, CancellationToken ct = default)
    {
        foreach (var value in LegacyValues) _registry.DeleteValue(value.Path, value.Name);
        return Task.CompletedTask;
    }

    public Task<bool> VerifyAsync(QuickOptimizerAppliedSetting setting, CancellationToken ct = default)
        => Task.FromResult(LegacyValues.All(v => _registry.GetDword(v.Path, v.Name) is null));

    public IReadOnlyDictionary<string, string> RequestedState(QuickOptimizerAppliedSetting setting)
    {
        // every legacy value is requested absent
        return LegacyValues.ToDictionary(v => StateKey(v.Path, v.Name), _ => string.Empty);
    }

    public Task RollbackAsync(MechanismSnapshot snapshot, CancellationToken ct = default)
    {
        // every recorded value is parsed before any write; a value recorded as absent is
        // deleted, and a missing key is never recreated
        foreach (var (path, name, restored) in LegacyValues
                     .Where(v => snapshot.State.ContainsKey(StateKey(v.Path, v.Name)))
                     .Select(v => (v.Path, v.Name, BaselineValidation.ParseRestoreValue(
                         MechanismId,
                         v.Name,
                         snapshot.State.GetValueOrDefault(StateKey(v.Path, v.Name), ""))))
                     .ToList())
        {
            // A null parse result means delete; otherwise the write happens only if the key still
            // exists, and a false return throws out of the loop, so pairs handled before it stay
            // written.
            if (restored is null) _registry.DeleteValue(path, name);
            else if (!_registry.SetDwordIfKeyExists(path, name, restored.Value))
                throw new ApplierException("the registry key no longer exists; it is not recreated");
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// The "::" join of path and name is the one key form shared by snapshot state, requested state
    /// and rollback lookups, so it must not differ between them.
    /// </summary>
    private static string StateKey(string path, string name) => path + "::" + name;
}
