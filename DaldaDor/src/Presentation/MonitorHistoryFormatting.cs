using DaldaDor.Monitor;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace DaldaDor.Presentation;

/// <summary>
/// The presenter layer for the Monitor tab. Every value the page draws arrives pre-formatted
/// as text, so the page itself carries no logic.
/// </summary>
public static class MonitorHistoryFormatting
{
    /// <summary>What the outage panel says when no license is active.</summary>
    public const string LockedText = "Health check and outage history need an active license.";

    /// <summary>The licensed tier with the health check turned off.</summary>
    public const string HealthCheckOffText = "Turn on the health check to record outages.";

    /// <summary>The enabled tier whose window holds no outage.</summary>
    public const string NoOutagesText = "No outages in the last 30 days while monitoring was on.";

    /// <summary>
    /// The chart has nothing real to draw until a sample writes a bucket, so the page shows
    /// this rather than a row of grey cells that look like a broken feature.
    /// </summary>
    public const string NoSpeedHistoryText =
        "History builds while DaldaDor is running. Keep it running in the tray to record more.";

    /// <summary>The page legend for an untaken sample, so grey on the chart reads as true absence, not a fault.</summary>
    public const string NoDataLegend = "No data: DaldaDor was not running or the computer was asleep";

    /// <summary>
    /// Licensed gates ahead of enabled, which gates ahead of "the window is empty", so the
    /// panel names the cause: the feature is locked, off, or simply quiet. Free users never
    /// see <see cref="OutageListState.Empty"/>.
    /// </summary>
    public static OutageListState OutageState(bool licensed, bool healthCheckEnabled, int outageCount)
    {
        if (!licensed)
        {
            return OutageListState.Locked;
        }

        if (!healthCheckEnabled)
        {
            return OutageListState.HealthCheckOff;
        }

        return outageCount == 0 ? OutageListState.Empty : OutageListState.List;
    }

    /// <summary>The slim health strip renders only while a licensed user has the check on.</summary>
    public static bool ShowHealthStrip(bool licensed, bool healthCheckEnabled) => licensed && healthCheckEnabled;

    /// <summary>
    /// True when every bucket is a gap, whichever reason made it one. The caption then shows
    /// the empty-state sentence.
    /// </summary>
    public static bool HasNoSpeedHistory(IReadOnlyList<ChartBucket> buckets) => buckets.All(b => b.IsGap);

    /// <summary>
    /// "47 s", "12 min", or "2 h 05 min". Negative input is treated as zero rather than thrown,
    /// because outage rows arrive from disk and a clock that stepped between the two ends must
    /// not crash the page. Minutes after an hour are always two digits wide.
    /// </summary>
    public static string Duration(long seconds)
    {
        // Clamping first means a negative span falls through to the seconds branch and reads "0
        // s".
        seconds = Math.Max(0, seconds);
        if (seconds < 60)
        {
            return $"{seconds} s";
        }

        // Integer division drops the leftover seconds, so 119 s reads "1 min", not "2 min".
        long totalMinutes = seconds / 60;
        if (totalMinutes < 60)
        {
            return $"{totalMinutes} min";
        }

        // Past an hour the minutes are zero-padded, so 7,500 s is 125 min and reads "2 h 05 min";
        // the invariant culture keeps the digits fixed whatever the user's culture.
        return string.Create(CultureInfo.InvariantCulture, $"{totalMinutes / 60} h {totalMinutes % 60:00} min");
    }

    /// <summary>
    /// An open outage is measured up to <paramref name="now"/> and gets the word "ongoing" in
    /// front. An outage whose end reason is "stopped" ended with monitoring, not on its own,
    /// so its duration earns "at least".
    /// </summary>
    public static string DurationText(OutageRecord outage, DateTimeOffset now)
    {
        if (outage.End is not { } end)
        {
            // An open outage has no end yet, so its length is measured against the caller's clock;
            // a start later than now clamps to "0 s".
            return "ongoing, " + Duration(now.ToUnixTimeSeconds() - outage.Start);
        }

        string duration = Duration(end - outage.Start);
        // Only the exact end reason "stopped" earns the qualifier; any other reason, or none,
        // shows the plain duration.
        return outage.EndReason == OutageRecord.Stopped
            ? "at least " + duration + " (monitoring stopped)"
            : duration;
    }

    /// <summary>
    /// A start in the user's own zone: "Today 13:05" on the same day, "Mon 13:05" within the
    /// last six days, then "Mon 8 Jun 13:05", which carries the day of month as well.
    /// </summary>
    public static string StartText(long epochSeconds, DateTimeOffset now, TimeZoneInfo zone)
    {
        // Both instants go into the same zone before their dates are compared, so "Today" follows
        // the user's midnight, not UTC's.
        DateTimeOffset start = TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeSeconds(epochSeconds), zone);
        DateTimeOffset today = TimeZoneInfo.ConvertTime(now, zone);
        // Days are counted between local calendar dates, not elapsed hours, so 23:50 yesterday
        // seen at 00:10 today is one day ago.
        int daysAgo = (today.Date - start.Date).Days;
        string time = start.ToString("HH:mm", CultureInfo.InvariantCulture);
        if (daysAgo == 0)
        {
            return "Today " + time;
        }

        // Days one to five show only the weekday; from six days on the date is added, because the
        // same weekday name would then point to more than one day.
        return daysAgo < 6
            ? start.ToString("ddd ", CultureInfo.InvariantCulture) + time
            : start.ToString("ddd d MMM ", CultureInfo.InvariantCulture) + time;
    }

    /// <summary>
    /// The chart's axis time: "13:05" on the same local day as <paramref name="now"/>,
    /// "Mon 13:05" otherwise, in the given zone.
    /// </summary>
    public static string AxisTimeText(long epochSeconds, DateTimeOffset now, TimeZoneInfo zone)
    {
        DateTimeOffset moment = TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeSeconds(epochSeconds), zone);
        DateTimeOffset today = TimeZoneInfo.ConvertTime(now, zone);
        // Only the local date is compared, so any earlier day, even one a month back, shows a bare
        // weekday.
        return moment.Date == today.Date
            ? moment.ToString("HH:mm", CultureInfo.InvariantCulture)
            : moment.ToString("ddd HH:mm", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The outage kind's display name; a stored kind that is not recognised reads as "Unknown".
    /// </summary>
    public static string KindLabel(string? kind) => HistoryNames.Parse(kind) switch
    {
        HealthStatus.Offline => "Offline",
        HealthStatus.InternetDown => "Internet down",
        HealthStatus.Poor => "Slow or unstable",
        HealthStatus.Fair => "Fair",
        HealthStatus.Good => "Good",
        _ => "Unknown",
    };

    /// <summary>
    /// How a health status colours itself, as a token rather than a brush.
    /// </summary>
    public static StatusColour ColourFor(HealthStatus status) => status switch
    {
        HealthStatus.Good => StatusColour.Green,
        HealthStatus.Fair => StatusColour.Amber,
        _ => StatusColour.Red,
    };

    /// <summary>
    /// <see cref="ColourFor"/> from the kept-on-disk name, for the strip. An unknown name
    /// takes the worst colour rather than reading as healthy.
    /// </summary>
    public static StatusColour ColourForKind(string? kind) =>
        HistoryNames.Parse(kind) is { } status ? ColourFor(status) : StatusColour.Red;

    /// <summary>
    /// The row's dot tone: Offline and Internet down read as a warning, Good and Fair keep
    /// their own colours, and Poor or an unrecognised kind reads as red.
    /// </summary>
    public static HealthDotTone OutageTone(string? kind) => HistoryNames.Parse(kind) switch
    {
        HealthStatus.InternetDown => HealthDotTone.Warning,
        HealthStatus.Offline => HealthDotTone.Warning,
        HealthStatus.Good => HealthDotTone.Green,
        HealthStatus.Fair => HealthDotTone.Amber,
        _ => HealthDotTone.Red,
    };

    /// <summary>The range's own label: "1 h", "24 h", "7 d", "30 d".</summary>
    public static string RangeLabel(MonitorHistoryRange range) => range switch
    {
        MonitorHistoryRange.Hour => "1 h",
        MonitorHistoryRange.Day => "24 h",
        MonitorHistoryRange.Week => "7 d",
        _ => "30 d",
    };

    /// <summary>
    /// The window's beginning: relative for the week and month ranges, and the first slot's
    /// own time for the others.
    /// </summary>
    public static string RangeStartText(MonitorHistoryRange range, long firstSlotSeconds, DateTimeOffset now, TimeZoneInfo zone) =>
        range switch
        {
            MonitorHistoryRange.Week => "7 d ago",
            MonitorHistoryRange.Month => "30 d ago",
            _ => AxisTimeText(firstSlotSeconds, now, zone),
        };

    /// <summary>
    /// The hourly chart's x-axis dates: the user's local midnights every five days (week: every
    /// day), as fractions of the bucket span, labelled "8 Jun" (week: "Mon"). Ticks too close to
    /// either end are left out. Empty for ranges that are not hourly or hold fewer than two buckets.
    /// </summary>
    public static IReadOnlyList<TimeTick> TimeTicks(
        MonitorHistoryRange range, IReadOnlyList<ChartBucket> buckets, TimeZoneInfo zone)
    {
        var ticks = new List<TimeTick>();
        if (!MonitorHistoryRanges.IsHourly(range) || buckets.Count < 2)
        {
            return ticks;
        }

        long first = buckets[0].T;
        long last = buckets[^1].T;
        DateTimeOffset firstLocal = TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeSeconds(first), zone);
        DateTimeOffset lastLocal = TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeSeconds(last), zone);
        // The month range labels every fifth midnight so its thirty dates don't crowd the axis;
        // the week range has room for all seven.
        int stride = range == MonitorHistoryRange.Week ? 1 : 5;

        // Walking back from the last day anchors the stride on the newest midnight, so the most
        // recent date always gets a tick when it clears the margin.
        for (DateTime day = lastLocal.Date; day >= firstLocal.Date; day = day.AddDays(-stride))
        {
            // The span is always positive when at least two buckets are in time order; with equal
            // first and last times this divides by zero and every fraction falls outside the
            // margin.
            double fraction = (double)(LocalMidnightSeconds(day, zone) - first) / (last - first);
            // Ticks within 4% of either end are dropped so a label doesn't clip against the
            // chart's edge or sit over the range's end labels.
            if (fraction is > 0.04 and < 0.96)
            {
                string label = range == MonitorHistoryRange.Week
                    ? day.ToString("ddd", CultureInfo.InvariantCulture)
                    : day.ToString("d MMM", CultureInfo.InvariantCulture);
                ticks.Add(new TimeTick(fraction, label));
            }
        }

        // The loop runs newest to oldest, so the list is flipped to read left to right.
        ticks.Reverse();
        return ticks;
    }

    /// <summary>
    /// The user's local midnight as epoch seconds, tolerating a wall time the zone never had:
    /// during a spring-forward gap midnight does not exist, so the time one hour later stands in.
    /// </summary>
    private static long LocalMidnightSeconds(DateTime localDate, TimeZoneInfo zone)
    {
        // The Unspecified kind makes the zone read the value as its own wall time rather than as
        // local or UTC.
        DateTime wall = DateTime.SpecifyKind(localDate.Date, DateTimeKind.Unspecified);
        // A spring-forward gap is taken as one hour long; the offset is read at the time that
        // stands in, so the conversion never meets a wall time the zone lacks.
        DateTime usable = zone.IsInvalidTime(wall) ? wall.AddHours(1) : wall;
        return new DateTimeOffset(usable, zone.GetUtcOffset(usable)).ToUnixTimeSeconds();
    }

    /// <summary>
    /// The outage list's rows, newest start first.
    /// </summary>
    public static IReadOnlyList<OutageRowText> OutageRows(
        IReadOnlyList<OutageRecord> outages, DateTimeOffset now, TimeZoneInfo zone) =>
        NewestFirst(outages).Select(o =>
            new OutageRowText(StartText(o.Start, now, zone), KindLabel(o.Kind), DurationText(o, now), OutageTone(o.Kind)))
            .ToList();

    /// <summary>
    /// The outage list's reading order: newest start first.
    /// </summary>
    public static IReadOnlyList<OutageRecord> NewestFirst(IReadOnlyList<OutageRecord> outages) =>
        outages.OrderByDescending(o => o.Start).ToList();

    /// <summary>One x-axis label's fraction and caption.</summary>
    public sealed record TimeTick(double Fraction, string Label);

    /// <summary>One outage row, already rendered: start, kind and duration as text, plus the dot tone the page binds.</summary>
    public sealed record OutageRowText(string Start, string Kind, string Duration, HealthDotTone Tone);
}
