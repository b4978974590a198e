namespace DaldaDor.Monitor;

/// <summary>What the tray popup says about keeping DaldaDor's icon in view.</summary>
public static class TrayLifecycle
{
    /// <summary>The first Windows 11 build; its taskbar settings name the tray icons differently.</summary>
    public const int Windows11Build = 22000;

    public static string PinTipText(int windowsBuild) => windowsBuild >= Windows11Build
        ? "Keep DaldaDor in view: open taskbar settings, expand Other system tray icons and turn DaldaDor on."
        : "Keep DaldaDor in view: open taskbar settings, choose Select which icons appear on the taskbar and turn DaldaDor on.";
}
