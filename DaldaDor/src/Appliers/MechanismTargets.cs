namespace DaldaDor.Appliers;

/// <summary>
/// What a setting is applied to. A setting applies either to the whole machine (registry writes, whole commands) or to one
/// named network adapter (netsh -i), and the two are not interchangeable: a per-adapter setting given the wrong target would
/// be applied to an adapter that does not exist, or to none at all.
/// </summary>
public static class MechanismTargets
{
    public const string Global = "global";

    /// <summary>
    /// A target is an adapter name passed as an argument to an external tool, so it has to be bounded before it gets there,
    /// so an empty or garbled value cannot reach it.
    /// </summary>
    public const int MaxTargetLength = 256;

    /// <summary>
    /// Why this target cannot apply this setting, for the preview and the apply path to share. Null when it can.
    /// </summary>
    public static string? Problem(string mechanismId, string target, IAdapterCatalog adapters)
    {
        // Checked first, so the per-adapter and global rules below only ever see a non-empty,
        // bounded target with no control characters.
        if (string.IsNullOrEmpty(target) || target.Length > MaxTargetLength || target.Any(char.IsControl))
            return "the target is empty, too long or has control characters";

        // Matching is ordinal and case-sensitive, so an id or adapter name that differs only in
        // case is treated as unknown.
        if (PerAdapterMechanisms.Contains(mechanismId, StringComparer.Ordinal))
        {
            return adapters.Names.Contains(target, StringComparer.Ordinal) ? null :
                "the target is not a network adapter on this PC";
        }

        // Every mechanism not listed as per-adapter is machine-wide and accepts only the exact
        // lowercase "global".
        return string.Equals(target, Global, StringComparison.Ordinal) ? null :
            "this setting applies to the whole machine, its target must be \"global\"";
    }

    /// <summary>Mechanism ids whose plan is per network adapter rather than per machine.</summary>
    public static readonly IReadOnlyList<string> PerAdapterMechanisms =
    [
        "windows.netipinterface",
    ];
}
