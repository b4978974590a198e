using System.Reflection;

namespace DaldaDor;

/// <summary>
/// The running app's semver, read from the assembly's informational version (falling back to the
/// assembly version).
/// </summary>
public static class AppInfo
{
    public static string Version { get; } = Read();

    private static string Read()
    {
        Assembly assembly = typeof(AppInfo).Assembly;
        string? informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informational))
        {
            // Strip the "+<sourcehash>" build-identity suffix.
            int plus = informational.IndexOf('+');
            // For example, "2.1.0-beta+abc123" becomes "2.1.0-beta"; a value with no '+' is
            // returned whole.
            return plus < 0 ? informational : informational[..plus];
        }

        return assembly.GetName().Version?.ToString(3) ?? "0.0.0";
    }
}
