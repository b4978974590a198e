namespace DaldaDor.Elevation;

/// <summary>
/// Runtime and diagnostics variables (DOTNET_/COMPLUS_/CORECLR_/COREHOST_/COR_) that the process
/// may have inherited and that should not be passed on.
/// </summary>
public static class HostEnvironment
{
    /// <summary>
    /// Prefixes are matched without regard to case, so "dotnet_x" is removed too. "COR_" also
    /// covers names like COR_PROFILER.
    /// </summary>
    private static readonly string[] Prefixes = ["DOTNET_", "COMPLUS_", "CORECLR_", "COREHOST_", "COR_"];

    /// <summary>Whether <paramref name="name"/> is a runtime/diagnostics variable.</summary>
    public static bool IsRuntimeVariable(string name) =>
        !string.IsNullOrEmpty(name) && Prefixes.Any(prefix => name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Remove every runtime/diagnostics variable from this process's environment block. Returns the
    /// names removed.
    /// </summary>
    public static IReadOnlyList<string> ClearRuntimeVariablesFromThisProcess()
    {
        var removed = new List<string>();
        // The names are copied with ToList before any is cleared, because the environment is
        // changed inside the loop.
        foreach (var name in Environment.GetEnvironmentVariables().Keys.Cast<string>().Where(IsRuntimeVariable).ToList())
        {
            Environment.SetEnvironmentVariable(name, null);
            removed.Add(name);
        }
        return removed;
    }
}
