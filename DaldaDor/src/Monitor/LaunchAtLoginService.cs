using DaldaDor.Elevation;

namespace DaldaDor.Monitor;

/// <summary>
/// "Start with Windows": the stored start command (the app's store is the
/// current user's Run value named <see cref="ValueName"/>), written only
/// for an installed copy.
/// </summary>
public sealed class LaunchAtLoginService
{
    public const string ValueName = "DaldaDor";
    public const string UnavailableText = "Available in the installed version of DaldaDor only.";

    private readonly ILaunchAtLoginStore _store;
    private readonly string? _processPath;

    public LaunchAtLoginService(ILaunchAtLoginStore store, string? processPath)
    {
        _store = store;
        _processPath = processPath;
    }

    public bool IsAvailable => IsInstalledPath(_processPath);

    /// <summary>
    /// The path is quoted so that a path containing spaces stays one argument, e.g. "C:\Program
    /// Files\DaldaDor\DaldaDor.exe" --background.
    /// </summary>
    public string? Command => IsAvailable ? $"\"{_processPath}\" {StartupArguments.Background}" : null;

    public bool IsEnabled
    {
        get
        {
            try
            {
                // Enabled only when the stored command matches this copy's exact command, ignoring
                // case; a command naming another path reads as disabled.
                return Command is { } command
                    && string.Equals(_store.Read(), command, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
            {
                // Reports a store that cannot be read as not enabled, rather than throwing into
                // the settings UI.
                return false;
            }
        }
    }

    /// <summary>
    /// Moving DaldaDor.exe (a portable copy, a rebuilt folder) leaves the
    /// command pointing at a path that no longer exists, and it silently never
    /// starts again. Rewrite the command when it still names another copy.
    /// </summary>
    public bool RepairIfStale()
    {
        var command = Command;
        if (command is null)
        {
            return false;
        }

        try
        {
            var existing = _store.Read();
            // Leaves it alone when nothing is registered (the person never opted in) or when the
            // command already names this executable.
            if (string.IsNullOrWhiteSpace(existing) || ExecutablePaths.Same(existing, _processPath))
            {
                return false;
            }

            _store.Write(command);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return false;
        }
    }

    /// <returns>The text to show on the checkbox, or null when the setting worked.</returns>
    public string? TrySet(bool enabled)
    {
        if (enabled && Command is null)
        {
            return UnavailableText;
        }

        try
        {
            if (enabled)
            {
                // Command is non-null here: the enabled-with-no-command case returned above.
                _store.Write(Command!);
            }
            else
            {
                _store.Delete();
            }

            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return "Windows would not let DaldaDor change this setting.";
        }
    }

    /// <summary>
    /// Debug and Release builds live in bin/ or obj/ of the source tree and
    /// disappear on clean or rebuild, so Start with Windows must refuse to
    /// register them. Registering bin\Debug from a development machine onto a
    /// shared PC would orphan the command after the next rebuild.
    /// </summary>
    public static bool IsInstalledPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;

        var normalised = path.Replace('/', '\\');
        // Surrounding backslashes match whole folder names only, so a folder named "binary" or
        // "robj" does not match.
        return !new[] { @"\bin\Debug\", @"\bin\Release\", @"\obj\" }.Any(part =>
            normalised.Contains(part, StringComparison.OrdinalIgnoreCase));
    }
}
