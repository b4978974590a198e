/*
 * Sets the single Tcp1323Opts DWORD under the TCP parameters key from two on/off parameters, using
 * the same snapshot, apply, verify and rollback cycle as the registry value-set mechanisms.
 * ComputeBits is the only place the value is derived. Apply, verify and RequestedState all call
 * it, so they agree on the number written.
 */
namespace DaldaDor.Appliers;

/// <summary>Tcp1323Opts bitmask: bit 0 = window scaling, bit 1 = timestamps.
/// The value is composed from whichever toggles are present; if neither toggle appears the
/// mechanism touches nothing.</summary>
public sealed class WindowsTcp1323Mechanism : IMechanism
{
    private const string Path = @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters";
    private const string ValueName = "Tcp1323Opts";
    private readonly IWindowsRegistry _registry;

    public WindowsTcp1323Mechanism(IWindowsRegistry registry) => _registry = registry;

    public string MechanismId => "windows.tcp1323";

    public bool RequiresRestart => true;

    public Task<MechanismSnapshot> SnapshotAsync(string target, CancellationToken ct = default)
    {
        var state = new Dictionary<string, string>
        {
            [ValueName] = _registry.GetDword(Path, ValueName)?.ToString() ?? "",
        };
        return Task.FromResult(new MechanismSnapshot(MechanismId, target, DateTimeOffset.UtcNow, state));
    }

    public Task ApplyAsync(QuickOptimizerAppliedSetting setting, CancellationToken ct = default)
    {
        if (ComputeBits(setting.Params) is { } bits)
        {
            _registry.SetDword(Path, ValueName, bits);
        }
        return Task.CompletedTask;
    }

    public Task<bool> VerifyAsync(QuickOptimizerAppliedSetting setting, CancellationToken ct = default)
    {
        var expected = ComputeBits(setting.Params);
        // With neither toggle present there is nothing to compare, so verification passes.
        return Task.FromResult(expected is null || _registry.GetDword(Path, ValueName) == expected);
    }

    public IReadOnlyDictionary<string, string>? RequestedState(QuickOptimizerAppliedSetting setting)
    {
        if (ComputeBits(setting.Params) is not { } bits)
        {
            return null;
        }
        return new Dictionary<string, string> { [ValueName] = bits.ToString() };
    }

    public Task RollbackAsync(MechanismSnapshot snapshot, CancellationToken ct = default)
    {
        // A snapshot without this value name leaves the registry untouched.
        if (!snapshot.State.TryGetValue(ValueName, out var text))
        {
            return Task.CompletedTask;
        }
        var value = BaselineValidation.ParseRestoreValue(MechanismId, ValueName, text);
        if (value is null)
        {
            // A null restore value deletes Tcp1323Opts rather than writing a number.
            _registry.DeleteValue(Path, ValueName);
        }
        else if (!_registry.SetDwordIfKeyExists(Path, ValueName, value.Value))
        {
            throw new ApplierException("the registry key no longer exists; it is not recreated");
        }
        return Task.CompletedTask;
    }

    private static uint? ComputeBits(IReadOnlyDictionary<string, string> parameters)
    {
        var scaling = parameters.TryGetValue("tcp1323windowscaling", out var scalingText);
        var timestamps = parameters.TryGetValue("tcp1323timestamps", out var timestampsText);
        if (!scaling && !timestamps)
        {
            return null;
        }
        uint bits = 0;
        // Only the exact text "1" sets a bit; "0", "true" or " 1" leave it clear. Both toggles at
        // "1" give 3, scaling alone gives 1, and timestamps alone gives 2. An absent toggle
        // contributes 0, so sending only timestamps "1" writes 2 and clears scaling even if it was
        // on before.
        if (scaling && scalingText == "1") bits |= 1;
        if (timestamps && timestampsText == "1") bits |= 2;
        return bits;
    }
}
