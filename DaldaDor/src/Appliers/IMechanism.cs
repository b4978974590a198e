namespace DaldaDor.Appliers;

/// <summary>
/// One mechanism that can change something this tool is allowed to change and put it back later.
/// </summary>
public interface IMechanism
{
    /// <summary>
    /// Must be unique across mechanisms: it is the dictionary key in MechanismRegistry.
    /// </summary>
    string MechanismId { get; }
    bool RequiresRestart { get; }

    /// <summary>
    /// Called before ApplyAsync; the snapshot it returns is what RollbackAsync later puts back.
    /// </summary>
    Task<MechanismSnapshot> SnapshotAsync(string target, CancellationToken ct = default);
    Task ApplyAsync(QuickOptimizerAppliedSetting setting, CancellationToken ct = default);
    /// <summary>
    /// Checks whether the target now holds what the setting asked for.
    /// </summary>
    Task<bool> VerifyAsync(QuickOptimizerAppliedSetting setting, CancellationToken ct = default);

    /// <summary>
    /// Puts back what <paramref name="snapshot"/> recorded.
    /// </summary>
    Task RollbackAsync(MechanismSnapshot snapshot, CancellationToken ct = default);

    /// <summary>
    /// What, in the same form as <see cref="MechanismSnapshot.State"/>, this setting asks the target to hold. Null by default.
    /// </summary>
    IReadOnlyDictionary<string, string>? RequestedState(QuickOptimizerAppliedSetting setting) => null;
}
