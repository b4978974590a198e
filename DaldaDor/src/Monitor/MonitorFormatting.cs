using System.Globalization;

namespace DaldaDor.Monitor;

/// <summary>
/// Pure presentation helpers shared between the window and the tray,
/// so tray, taskbar and window show one language.
/// </summary>
public static class MonitorFormatting
{
    public static string ReplySummary(PingStats stats)
    {
        // Without a median, or with no replies, only the count is shown, e.g. "0/4 replies".
        if (stats.MedianMs is not { } median || stats.Received <= 0)
        {
            return $"{stats.Received}/{stats.Sent} replies";
        }

        return $"{stats.Received}/{stats.Sent} replies, {Math.Round(median):0} ms median";
    }

    /// <summary>
    /// Mbps as a string. Two decimals is false precision on a link that
    /// fluctuates at 1 Hz, and at gigabit a value reads as "930.4341". One
    /// decimal below 100 Mbps, whole numbers from 100 up, and "-" when there
    /// is no usable reading.
    /// </summary>
    public static string FormatMbps(double? mbps)
    {
        if (mbps is not { } value || double.IsNaN(value) || double.IsInfinity(value))
        {
            return "-";
        }

        // Negatives clamp to 0. Rounding to one decimal before the 100 test means 99.96 becomes
        // 100.0 and is shown as "100" rather than "100.0".
        var rounded = Math.Round(Math.Max(0, value), 1, MidpointRounding.AwayFromZero);
        return rounded >= 100
            ? Math.Round(rounded, 0, MidpointRounding.AwayFromZero).ToString("0", CultureInfo.InvariantCulture)
            : rounded.ToString("0.0", CultureInfo.InvariantCulture);
    }

    public static string HealthLabel(HealthStatus status) => status switch
    {
        HealthStatus.Good => "Good",
        HealthStatus.Fair => "Fair",
        HealthStatus.Poor => "Poor",
        HealthStatus.InternetDown => "Internet down",
        HealthStatus.Offline => "Offline",
        _ => "Unknown"
    };
}
