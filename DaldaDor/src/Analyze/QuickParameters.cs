using DaldaDor.Api;

namespace DaldaDor.Analyze;

/// <summary>
/// Where a setting's value lives. Registry sources carry the key path and value name.
/// </summary>
public sealed record SettingSource(SettingSourceKind Kind, string? Path = null, string? ValueName = null)
{
    /// <summary>
    /// Shorthand for a registry-backed source, so Path and ValueName are always set for this kind.
    /// </summary>
    public static SettingSource Reg(string path, string name) =>
        new(SettingSourceKind.Registry, path, name);
}

/// <summary>
/// One optimizable parameter: what the reader shows, how to pick the recommended value out of
/// the server's parameters, and where Windows stores it.
/// </summary>
public sealed record SettingField(
    string Id,
    string Label,
    string Why,
    ValueKind Kind,
    Func<QuickOptimizerParameters, string?> Recommended,
    SettingSource Source);
