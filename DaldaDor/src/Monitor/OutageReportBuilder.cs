namespace DaldaDor.Monitor;

/// <summary>
/// A report for a past period, figured from the hour rows the same way a selected range of the
/// hourly chart is, so the report and the range statistics never disagree.
/// </summary>
public static class OutageReportBuilder
{
    private static readonly ReportMinMaxAvg None = new(0, 0, 0);

    public static OutageReport Build(OutageReportInput input)
    {
        var stats = RangeStatsBuilder.Build(new RangeStatsInput(
            input.PeriodStart, input.PeriodEnd, input.Now, Hourly: true,
            MinuteBuckets: [], Health: [], ProbeIntervalSeconds: 60,
            input.Hours, input.Outages, input.SpeedTests, input.Zone, input.AppVersion));
        var from = stats.From.ToUnixTimeSeconds();
        var to = stats.To.ToUnixTimeSeconds();

        // The same outages the statistics count: a known bad kind that overlaps the period or
        // starts inside it; an open one runs until now.
        var outages = new List<ReportOutage>();
        foreach (var o in input.Outages.OrderBy(o => o.Start))
        {
            if (HistoryNames.Parse(o.Kind) is not (HealthStatus.Poor or HealthStatus.InternetDown or HealthStatus.Offline)) continue;
            var end = o.End ?? input.Now.ToUnixTimeSeconds();
            var seconds = Math.Max(0, Math.Min(end, to) - Math.Max(o.Start, from));
            if (seconds <= 0 && (o.Start < from || o.Start >= to)) continue;
            outages.Add(new ReportOutage(
                DateTimeOffset.FromUnixTimeSeconds(o.Start),
                o.End is { } e ? DateTimeOffset.FromUnixTimeSeconds(e) : null,
                o.Kind, o.End is null, o.EndReason == OutageRecord.Stopped, seconds));
        }

        return new OutageReport(
            stats.From, stats.To, input.Now, input.Zone, input.AppVersion,
            PeriodSeconds: stats.LengthSeconds,
            MonitoredSeconds: stats.MonitoredSeconds,
            Coverage: stats.LengthSeconds > 0 ? Math.Min(1, stats.MonitoredSeconds / stats.LengthSeconds) : null,
            stats.Availability, stats.UnavailableSeconds, stats.UnavailableCount, stats.PoorSeconds, stats.PoorCount,
            stats.AnyAtLeast, outages,
            new ReportTraffic(stats.DownAvgMbps ?? 0, stats.UpAvgMbps ?? 0, stats.DownPeak?.Mbps ?? 0, stats.UpPeak?.Mbps ?? 0),
            stats.SpeedTests ?? new ReportSpeedTests(0, None, None, None),
            input.Hours.Where(h => h.T + 3600 > from && h.T < to).OrderBy(h => h.T).ToList());
    }
}
