using System.Globalization;
using System.Net;
using System.Text;
using DaldaDor.Presentation;

namespace DaldaDor.Monitor;

/// <summary>
/// An outage report as a preview, plain text, an HTML page and CSV files, plus the time,
/// duration and percentage wording the range statistics share with it.
/// </summary>
public static class OutageReportRenderer
{
    public const string Title = "DaldaDor outage report";

    public const string Method = "Method: while the connection health check is on, DaldaDor sends a few small test pings about once a minute and records whether the connection worked. Outages come from those checks; monitored time is the time the check was running.";

    public const string Disclaimer = "These figures come from this computer only. They are not an official measurement and do not prove a fault or service level of any provider. Times when the computer was off, asleep or not monitored are not included.";

    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    /// <summary>A moment in the report's zone, e.g. "2026-08-01 13:05".</summary>
    public static string Time(TimeZoneInfo zone, DateTimeOffset time) =>
        TimeZoneInfo.ConvertTime(time, zone).ToString("yyyy-MM-dd HH:mm", Invariant);

    /// <summary>
    /// "47 s", "12 min", "2 h 05 min", and from a day on "3 d 4 h". An outage that ended with
    /// monitoring reads "at least".
    /// </summary>
    public static string Duration(double seconds, bool atLeast)
    {
        var whole = (long)Math.Round(Math.Max(0, seconds));
        var text = whole < 86400 ? MonitorHistoryFormatting.Duration(whole) : $"{whole / 86400} d {whole % 86400 / 3600} h";
        return atLeast ? "at least " + text : text;
    }

    /// <summary>
    /// A fraction as a percentage with up to two decimals, "-" when unknown. Rounded down, so an
    /// availability short of 100 % never reads as 100 %. The product is first rounded to nine
    /// decimals, so a binary fraction's error ((1 - 0.32) * 10000 is 6799.999…) takes no hundredth off.
    /// </summary>
    public static string Percent(double? fraction) =>
        fraction is { } f ? (Math.Floor(Math.Round(f * 10000, 9)) / 100).ToString("0.##", Invariant) + "%" : "-";

    /// <summary>Which clock the times follow, e.g. "local time (UTC+02:00)".</summary>
    public static string Offset(TimeZoneInfo zone, DateTimeOffset now)
    {
        var offset = zone.GetUtcOffset(now);
        return $"local time (UTC{(offset < TimeSpan.Zero ? "-" : "+")}{offset:hh\\:mm})";
    }

    /// <summary>The figures in a fixed order, shared by every form of the report.</summary>
    private static IReadOnlyList<(string Label, string Value)> Lines(OutageReport report)
    {
        var zone = report.Zone;
        var lines = new List<(string Label, string Value)>
        {
            ("Period", $"{Time(zone, report.PeriodStart)} to {Time(zone, report.PeriodEnd)} ({Duration(report.PeriodSeconds, false)})"),
        };
        if (report.MonitoredSeconds <= 0)
        {
            lines.Add(("Monitored", "No monitoring data in this period."));
        }
        else
        {
            lines.Add(("Monitored", $"{Duration(report.MonitoredSeconds, false)} ({Percent(report.Coverage)} of the period)"));
            lines.Add(("Availability", Percent(report.Availability)));
            lines.Add(("Outages", $"{report.UnavailableCount}, down {Duration(report.UnavailableSeconds, report.AnyAtLeast)}"));
            lines.Add(("Slow or unstable", $"{report.PoorCount}, {Duration(report.PoorSeconds, false)} (not counted as down)"));
        }
        // Traffic is only told when some hour recorded it.
        if (report.HoursInPeriod.Any(h => h.N > 0))
        {
            var t = report.Traffic;
            lines.Add(("Download", $"average {Mbps(t.DownAvgMbps)}, peak {Mbps(t.DownPeakMbps)}"));
            lines.Add(("Upload", $"average {Mbps(t.UpAvgMbps)}, peak {Mbps(t.UpPeakMbps)}"));
        }
        var tests = report.SpeedTests;
        lines.Add(("Speed tests", tests.Count == 0
            ? "None in this period."
            : $"{tests.Count}: download {Mbps(tests.Down.Min)} to {Mbps(tests.Down.Max)}, upload {Mbps(tests.Up.Min)} to {Mbps(tests.Up.Max)}, latency {MonitorFormatting.FormatMbps(tests.Latency.Min)} to {MonitorFormatting.FormatMbps(tests.Latency.Max)} ms"));
        return lines;
    }

    /// <summary>The few lines shown under the period buttons before anything is saved.</summary>
    public static string Preview(OutageReport report, string periodName)
    {
        var text = new StringBuilder(periodName).AppendLine();
        foreach (var (label, value) in Lines(report)) text.AppendLine($"{label}: {value}");
        return text.ToString().TrimEnd();
    }

    public static string Text(OutageReport report)
    {
        var text = new StringBuilder();
        text.AppendLine(Title);
        text.AppendLine($"Computer: Windows, DaldaDor {report.AppVersion}");
        text.AppendLine($"Times: {Offset(report.Zone, report.Now)}");
        foreach (var (label, value) in Lines(report)) text.AppendLine($"{label}: {value}");
        text.AppendLine();
        text.AppendLine("Outages and slow periods:");
        if (report.Outages.Count == 0) text.AppendLine("None.");
        foreach (var o in report.Outages)
            text.AppendLine($"{Time(report.Zone, o.Start)}  {MonitorHistoryFormatting.KindLabel(o.Kind)}  {OutageDuration(o)}");
        text.AppendLine();
        text.AppendLine(Method);
        text.AppendLine(Disclaimer);
        return text.ToString();
    }

    public static string Html(OutageReport report)
    {
        static string E(string s) => WebUtility.HtmlEncode(s);
        var html = new StringBuilder();
        html.Append($"<!DOCTYPE html>\n<html lang=\"en\">\n<head><meta charset=\"utf-8\"><title>{Title}</title></head>\n<body>\n<h1>{Title}</h1>\n");
        html.Append($"<p>Computer: Windows, DaldaDor {E(report.AppVersion)}<br>Times: {E(Offset(report.Zone, report.Now))}</p>\n<table>\n");
        foreach (var (label, value) in Lines(report)) html.Append($"<tr><th>{E(label)}</th><td>{E(value)}</td></tr>\n");
        html.Append("</table>\n<h2>Outages and slow periods</h2>\n");
        if (report.Outages.Count == 0) html.Append("<p>None.</p>\n");
        else
        {
            html.Append("<table>\n<tr><th>Start</th><th>Kind</th><th>Duration</th></tr>\n");
            foreach (var o in report.Outages)
                html.Append($"<tr><td>{E(Time(report.Zone, o.Start))}</td><td>{E(MonitorHistoryFormatting.KindLabel(o.Kind))}</td><td>{E(OutageDuration(o))}</td></tr>\n");
            html.Append("</table>\n");
        }
        html.Append($"<p>{E(Method)}</p>\n<p>{E(Disclaimer)}</p>\n</body>\n</html>\n");
        return html.ToString();
    }

    /// <summary>One row per outage, times with their offset, seconds counted inside the period.</summary>
    public static string OutagesCsv(OutageReport report)
    {
        var csv = new StringBuilder("start,end,kind,seconds_in_period,ongoing,at_least\n");
        foreach (var o in report.Outages)
            csv.Append(Invariant, $"{CsvTime(report.Zone, o.Start)},{(o.End is { } end ? CsvTime(report.Zone, end) : "")},{MonitorHistoryFormatting.KindLabel(o.Kind)},{o.SecondsInPeriod:0},{(o.Ongoing ? "true" : "false")},{(o.AtLeast ? "true" : "false")}\n");
        return csv.ToString();
    }

    /// <summary>The hour rows as recorded: monitored seconds, samples and rates in Mbps, hours in UTC.</summary>
    public static string HoursCsv(IReadOnlyList<HourRow> hours)
    {
        var csv = new StringBuilder("hour_start_utc,monitored_seconds,samples,download_avg_mbps,upload_avg_mbps,download_peak_mbps,upload_peak_mbps\n");
        foreach (var h in hours)
            csv.Append(Invariant, $"{DateTimeOffset.FromUnixTimeSeconds(h.T):yyyy-MM-ddTHH:mm:ssZ},{h.Hm},{h.N},{HistoryChartMath.ToMbps(h.DAvg):0.###},{HistoryChartMath.ToMbps(h.UAvg):0.###},{HistoryChartMath.ToMbps(h.DMax):0.###},{HistoryChartMath.ToMbps(h.UMax):0.###}\n");
        return csv.ToString();
    }

    private static string Mbps(double value) => MonitorFormatting.FormatMbps(value) + " Mbps";

    private static string OutageDuration(ReportOutage o) =>
        (o.Ongoing ? "ongoing, " : "") + Duration(o.SecondsInPeriod, o.AtLeast);

    private static string CsvTime(TimeZoneInfo zone, DateTimeOffset time) =>
        TimeZoneInfo.ConvertTime(time, zone).ToString("yyyy-MM-ddTHH:mm:sszzz", Invariant);
}
