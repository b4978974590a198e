namespace DaldaDor.Monitor;

/// <summary>The monitor's user settings: the tray, connection alerts and the pin tip.</summary>
public sealed record MonitorSettings
{
    public bool ShowInTray { get; init; } = true;

    /// <summary>Closing the window leaves the app running in the tray.</summary>
    public bool KeepRunningInTray { get; init; } = true;

    public bool AlertsEnabled { get; init; }

    public bool AlertsOnPoor { get; init; }

    public bool AlertsOnRecovery { get; init; } = true;

    public int AlertThresholdMinutes { get; init; } = AlertOptions.DefaultThresholdMinutes;

    public bool PinTipDismissed { get; init; }
}
