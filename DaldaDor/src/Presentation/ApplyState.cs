using DaldaDor.Api;
using DaldaDor.Appliers;

namespace DaldaDor.Presentation;

/// <summary>
/// Whether the optimizer has unapplied changes, when Apply is enabled, and when an apply
/// counts as applied.
///
/// Safety rule owned here: the dashboard's "optimized" state and the automatic
/// re-apply both follow *applied*, which only ever moves after an elevated apply
/// genuinely succeeded - never when one is denied or switched off.
/// </summary>
public static class ApplyState
{
    // ---- QuickOptimizer ("Apply these tweaks") ----

    /// <summary>
    /// True when the optimizer part of <paramref name="parameters"/> differs from <paramref name="applied"/>. Null parameters never count as pending - there is nothing to apply - so a failed load leaves Apply disabled.
    /// </summary>
    public static bool HasPendingChange(QuickOptimizerParameters? parameters, QuickOptimizerParameters? applied) =>
        parameters is not null && !SameParameters(parameters, applied);

    /// <summary>
    /// The change check is value equality of the parameters - one comparison instead of hand-listing every field.
    /// </summary>
    public static bool SameParameters(QuickOptimizerParameters? a, QuickOptimizerParameters? b) => object.Equals(a, b);

    /// <summary>
    /// True when the tweaks OR the adapter selection differ from what was applied. Accepted trade-off: a re-selected adapter counts as pending, so the very first open adopts the detected adapter as a pending change - but nothing is *applied* until Apply is clicked.
    /// </summary>
    public static bool HasPendingChange(
        QuickOptimizerParameters? parameters,
        QuickOptimizerParameters? applied,
        string? selectedAdapter,
        string? appliedAdapter) =>
        HasPendingChange(parameters, applied) ||
        (parameters is not null && !string.Equals(selectedAdapter, appliedAdapter, StringComparison.Ordinal));

    /// <summary>
    /// The single Apply-button enable rule shared by the Optimizer page: global gates (license state, loaded parameters, no in-flight apply) plus pending changes, defined in one place.
    /// </summary>
    public static bool IsApplyEnabled(bool canUseFeatures, bool hasParameters, bool isApplying, bool hasPendingChange) =>
        canUseFeatures && hasParameters && !isApplying && hasPendingChange;

    /// <summary>
    /// Records success only when a new result object arrived, it reports success, and every setting
    /// says Applied; a stale, denied or partial result leaves the applied state where it was. An
    /// empty Settings list passes the All check.
    /// </summary>
    public static bool ShouldRecordApplied(ElevatedApplyResult? resultBefore, ElevatedApplyResult? resultAfter) =>
        resultAfter is not null &&
        !ReferenceEquals(resultBefore, resultAfter) &&
        resultAfter.Success &&
        resultAfter.Settings.All(s => s.Applied);
}
