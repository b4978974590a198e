namespace DaldaDor.Monitor;

/// <summary>
/// A device switches on at boot, so the staggered start launches
/// <c>DaldaDor.exe --background</c> and keeps the window out of the
/// way. The window still opens for anyone who clicks the icon.
/// </summary>
public static class StartupArguments
{
    public const string Background = "--background";

    public static bool IsBackground(IEnumerable<string>? args)
    {
        // Matching ignores case and surrounding whitespace; null args or null entries never match.
        return args?.Any(a => string.Equals(a?.Trim(), Background, StringComparison.OrdinalIgnoreCase)) == true;
    }

    public static bool IsBackground(string? commandLine)
    {
        // Splits on spaces and tabs only, so a quoted path containing spaces still yields the flag
        // as its own token.
        return !string.IsNullOrWhiteSpace(commandLine)
            && IsBackground(commandLine.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>
    /// Hiding without a tray icon would be a window the person cannot get
    /// back. No tray icon means the window shows as usual.
    /// </summary>
    public static bool ShouldStartHidden(bool background, bool trayIconShown)
    {
        return background && trayIconShown;
    }
}
