/*
 * Builds the text for one selected range's figures. Lines produces an ordered list of label and
 * value pairs, and PlainText writes a header with the app version and time offset, then each pair
 * as "Label: Value", then a fixed method and disclaimer paragraph. Times, durations and
 * percentages are formatted by OutageReportRenderer, and rates by MonitorFormatting. Because
 * PlainText builds its body from Lines, the text lists the same figures in the same order as Lines
 * returns them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DaldaDor.Monitor;

/// <summary>
/// The figures for one selected range, as text: the labelled lines and the plain
/// text summary built from them.
/// </summary>
public static class RangeStatsText
{
    /// <summary>The answer when the range has no monitoring data at all.</summary>
    public const string NoRangeData = "No monitoring data in this range.";

    /// <summary>The answer when the range has no speed test, so speed is unmeasured.</summary>
    public const string NoSpeedTests = "No speed test in this range, so no speed figure.";

    /// <summary>
    /// Whether the range's figures come from the minute history or the hourly one.
    /// </summary>
    public static string Resolution(RangeStats stats) =>
        stats.Hourly ? "Hourly data (7 d / 30 d view)" : "Per-minute data (1 h / 24 h view)";

    /// <summary>
    /// Adds the unit to whatever MonitorFormatting.FormatMbps returns for the value, including a
    /// null value.
    /// </summary>
    private static string Mbps(double? value) => MonitorFormatting.FormatMbps(value) + " Mbps";

    /// <summary>
    /// A missing peak shows as "-"; otherwise the rate is followed by its time in the range's zone.
    /// </summary>
    private static string Peak(RatePeak? peak, RangeStats stats) =>
        peak is null ? "-" : $"{Mbps(peak.Mbps)} at {OutageReportRenderer.Time(stats.Zone, peak.At)}";

    /// <summary>
    /// The figures in a fixed order, used both for display and for the plain text.
    /// </summary>
    public static IReadOnlyList<(string Label, string Value)> Lines(RangeStats stats)
    {
        var zone = stats.Zone;
        var lines = new List<(string Label, string Value)>
        {
            ("Range", $"{OutageReportRenderer.Time(zone, stats.From)} to {OutageReportRenderer.Time(zone, stats.To)} ({OutageReportRenderer.Duration(stats.LengthSeconds, false)})"),
            ("Resolution", Resolution(stats)),
        };
        // Zero or negative monitored time means the range has no data, so the availability, outage
        // and slow lines are skipped and a single Monitored line says so.
        if (stats.MonitoredSeconds <= 0)
        {
            lines.Add(("Monitored", NoRangeData));
        }
        else
        {
            // The monitored share is capped at 1, so 3700 monitored seconds in a 3600-second range
            // shows as 3600/3600 and not more; a zero-length range passes null to Percent.
            lines.Add(("Monitored", OutageReportRenderer.Duration(stats.MonitoredSeconds, false)
                + " (" + OutageReportRenderer.Percent(stats.LengthSeconds > 0
                    ? Math.Min(1, stats.MonitoredSeconds / stats.LengthSeconds)
                    : null) + " of the range)"));
            lines.Add(("Availability", OutageReportRenderer.Percent(stats.Availability)));
            lines.Add(("Outages", $"{stats.UnavailableCount}, down {OutageReportRenderer.Duration(stats.UnavailableSeconds, stats.AnyAtLeast)}"));
            lines.Add(("Slow or unstable", $"{stats.PoorCount}, {OutageReportRenderer.Duration(stats.PoorSeconds, false)} (not counted as down)"));
        }
        // Only the download average decides whether both traffic lines appear, so the upload
        // average may still be null here and is formatted as it is.
        if (stats.DownAvgMbps is not null)
        {
            lines.Add(("Download", "average " + Mbps(stats.DownAvgMbps) + ", peak " + Peak(stats.DownPeak, stats)));
            lines.Add(("Upload", "average " + Mbps(stats.UpAvgMbps) + ", peak " + Peak(stats.UpPeak, stats)));
            lines.Add(("Note", "Traffic used while the computer was online, not line speed."));
        }
        if (stats.SpeedTests is { } tests)
        {
            // Lowest download and upload and best latency are the minimums over the range's tests;
            // latency reuses the Mbps number format but is shown in ms.
            lines.Add(("Speed tests", $"{tests.Count}: lowest download {Mbps(tests.Down.Min)}, lowest upload {Mbps(tests.Up.Min)}, best latency {MonitorFormatting.FormatMbps(tests.Latency.Min)} ms"));
        }
        else
        {
            lines.Add(("Speed tests", NoSpeedTests));
        }
        var states = stats.States;
        var parts = new List<string> { "Good " + OutageReportRenderer.Duration(states.Good, false) };
        // The Fair state is listed only for per-minute data; the hourly view leaves it out.
        if (!stats.Hourly)
        {
            parts.Add("Fair " + OutageReportRenderer.Duration(states.Fair, false));
        }
        parts.Add("Poor " + OutageReportRenderer.Duration(states.Poor, false));
        parts.Add("Offline " + OutageReportRenderer.Duration(states.Offline, false));
        parts.Add("Internet down " + OutageReportRenderer.Duration(states.InternetDown, false));
        parts.Add("No data " + OutageReportRenderer.Duration(states.NoData, false));
        lines.Add(("Time per state", string.Join(", ", parts)));
        return lines;
    }

    /// <summary>The lines as plain text, ending with how the figures were made.</summary>
    public static string PlainText(RangeStats stats)
    {
        var text = new StringBuilder();
        text.AppendLine("DaldaDor selected range");
        text.AppendLine($"Computer: Windows, DaldaDor {stats.AppVersion}");
        text.AppendLine($"Times: {OutageReportRenderer.Offset(stats.Zone, stats.Now)}");
        foreach (var line in Lines(stats))
        {
            text.AppendLine($"{line.Label}: {line.Value}");
        }
        // A blank line separates the figures from the fixed method and disclaimer text.
        text.AppendLine();
        text.AppendLine("Method: while the connection health check is on, DaldaDor sends a few small test pings about once a minute and records whether the connection worked. Outages come from those checks; monitored time is the time the check was running.");
        text.AppendLine("These figures come from this computer only. They are not an official measurement and do not prove a fault or service level of any provider. Times when the computer was off, asleep or not monitored are not included.");
        return text.ToString();
    }
}
