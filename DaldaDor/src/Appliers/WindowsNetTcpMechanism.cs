/*
 * Reads and sets the local receive auto-tuning level of the "Internet" TCP setting through
 * PowerShell. CurrentAutoTuningLevelAsync reads AutoTuningLevelLocal from Get-NetTCPSetting, and
 * SetAutoTuningLevelAsync hands a level to Set-NetTCPSetting. The target given to SnapshotAsync is
 * only recorded and plays no part in what is read or written. Apply, verify and rollback all carry
 * the level as text, and every write passes it through BaselineValidation.ParseAutoTuningLevel
 * first.
 */
namespace DaldaDor.Appliers;

// TCP receive auto-tuning: internal PowerShell (not user-facing).
public sealed class WindowsNetTcpMechanism : IMechanism
{
    private readonly ICommandRunner _runner;
    /// <summary>
    /// Interpolated into both the read and the write command, so both always address the same
    /// setting.
    /// </summary>
    private const string SettingName = "Internet";

    public WindowsNetTcpMechanism(ICommandRunner runner) => _runner = runner;

    public string MechanismId => "windows.nettcp";
    public bool RequiresRestart => false;

    public async Task<MechanismSnapshot> SnapshotAsync(string target, CancellationToken ct = default)
    {
        var level = await CurrentAutoTuningLevelAsync(ct).ConfigureAwait(false);
        return new MechanismSnapshot(MechanismId, target, DateTimeOffset.UtcNow,
            new Dictionary<string, string> { ["autotuninglevel"] = level });
    }

    public Task ApplyAsync(QuickOptimizerAppliedSetting setting, CancellationToken ct = default) => SetAutoTuningLevelAsync(ExtractLevel(setting), ct);

    public async Task<bool> VerifyAsync(QuickOptimizerAppliedSetting setting, CancellationToken ct = default)
    {
        var expected = ExtractLevel(setting);
        var live = await CurrentAutoTuningLevelAsync(ct).ConfigureAwait(false);
        // Case is ignored, so a requested "normal" matches a live "Normal".
        return string.Equals(expected, live, StringComparison.OrdinalIgnoreCase);
    }

    public IReadOnlyDictionary<string, string>? RequestedState(QuickOptimizerAppliedSetting setting)
    {
        // A missing or empty param gives null here instead of the exception ExtractLevel throws
        // for the same input.
        return setting.Params.TryGetValue("autotuninglevel", out var level) && level.Length > 0
            ? new Dictionary<string, string> { ["autotuninglevel"] = level } : null;
    }

    public Task RollbackAsync(MechanismSnapshot snapshot, CancellationToken ct = default)
    {
        // A snapshot without an autotuninglevel entry leaves the setting untouched.
        if (!snapshot.State.ContainsKey("autotuninglevel")) return Task.CompletedTask;
        // The stored level is validated once here and again inside SetAutoTuningLevelAsync.
        var level = BaselineValidation.ParseAutoTuningLevel(MechanismId, snapshot.State.GetValueOrDefault("autotuninglevel"));
        return SetAutoTuningLevelAsync(level, ct);
    }

    private static string ExtractLevel(QuickOptimizerAppliedSetting setting) =>
        setting.Params.TryGetValue("autotuninglevel", out var level) && level.Length > 0
            ? level
            : throw new ApplierException("setting has no autotuninglevel param");

    private async Task<string> CurrentAutoTuningLevelAsync(CancellationToken ct)
    {
        var result = await _runner.RunPowerShellAsync($"(Get-NetTCPSetting -SettingName {SettingName}).AutoTuningLevelLocal", ct).ConfigureAwait(false);
        if (!result.Success) throw new ApplierException($"Get-NetTCPSetting failed ({result.ExitCode}): {result.ErrorText}");
        // Trimming drops surrounding whitespace such as the trailing line break, so the level
        // compares and stores without it.
        var level = result.Stdout.Trim();
        // Empty output throws rather than being recorded as an empty level.
        return level.Length > 0 ? level : throw new ApplierException("Get-NetTCPSetting returned no output");
    }

    private async Task SetAutoTuningLevelAsync(string requestedLevel, CancellationToken ct)
    {
        // no enum cast, no fallback
        var level = BaselineValidation.ParseAutoTuningLevel(MechanismId, requestedLevel);
        // Only the value returned by ParseAutoTuningLevel is spliced into the script text, on both
        // apply and rollback.
        var result = await _runner.RunPowerShellAsync($"Set-NetTCPSetting -SettingName {SettingName} -AutoTuningLevelLocal {level}", ct).ConfigureAwait(false);
        if (!result.Success) throw new ApplierException($"Set-NetTCPSetting failed ({result.ExitCode}): {result.ErrorText}");
    }
}
