namespace DaldaDor.Monitor;

/// <summary>Which problems are worth an alert, and after how long.</summary>
public readonly record struct AlertOptions(bool Enabled, bool OnPoor, bool OnRecovery, int ThresholdMinutes)
{
    /// <summary>
    /// Used whenever the stored threshold is not one of the allowed values, so a corrupted or
    /// outdated setting still waits two minutes.
    /// </summary>
    public const int DefaultThresholdMinutes = 2;

    /// <summary>The length of outage that counts as a problem, however the number got stored.</summary>
    public int EffectiveThresholdMinutes => AllowedThresholds.Contains(ThresholdMinutes) ? ThresholdMinutes : DefaultThresholdMinutes;

    public static AlertOptions From(MonitorSettings settings) => new(
        settings.AlertsEnabled,
        settings.AlertsOnPoor,
        settings.AlertsOnRecovery,
        settings.AlertThresholdMinutes);

    /// <summary>
    /// The only thresholds honoured; any other stored number falls back to the default.
    /// </summary>
    public static readonly int[] AllowedThresholds = [1, 2, 5, 10];
}
