namespace DaldaDor.Appliers;

/// <summary>
/// One quick-optimizer setting to apply: the target and raw parameters the applier mechanisms consume.
/// </summary>
public sealed record QuickOptimizerAppliedSetting(string Target, IReadOnlyDictionary<string, string> Params);
