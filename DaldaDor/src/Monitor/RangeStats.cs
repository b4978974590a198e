/*
 * Summarizes link health over a time range, using either hour summaries or minute samples, plus
 * outage records and speed tests. The end of the range is first clipped to now. The code then
 * counts monitored seconds and splits outages by kind into seconds and counts. Availability and
 * the seconds spent in each state follow from those totals. Throughput averages are weighted by
 * how much of each bucket lies in the range. Speed tests inside the range give min, average and
 * max. All times are Unix seconds, clipped to the range through Overlap.
 */
using DaldaDor.Presentation;

namespace DaldaDor.Monitor;

/// <summary>
/// Aggregated history for a range.
/// </summary>
public sealed record RangeStats(
    DateTimeOffset From,
    DateTimeOffset To,
    /// <summary>
    /// When the data was read. A "Today" range spans a whole day but only
    /// runs up to now — walking future seconds would count them all as
    /// monitored when nothing was yet.
    /// </summary>
    DateTimeOffset Now,
    /// <summary>True when reading the hour summaries, not the minute samples.</summary>
    bool Hourly,
    /// <summary>The range's full length in seconds.</summary>
    double LengthSeconds,
    /// <summary>Seconds actually watched.</summary>
    double MonitoredSeconds,
    /// <summary>Null when nothing was watched.</summary>
    double? Availability,
    int UnavailableCount,
    double UnavailableSeconds,
    int PoorCount,
    double PoorSeconds,
    bool AnyAtLeast,
    double? DownAvgMbps,
    double? UpAvgMbps,
    RatePeak? DownPeak,
    RatePeak? UpPeak,
    StateSeconds States,
    ReportSpeedTests? SpeedTests,
    /// <summary>The zone the ranges follow.</summary>
    TimeZoneInfo Zone,
    string AppVersion);

public static class RangeStatsBuilder
{
    public static RangeStats Build(RangeStatsInput input)
    {
        var from = input.From.ToUnixTimeSeconds();
        var to = (input.To < input.Now ? input.To : input.Now).ToUnixTimeSeconds();
        // Length is never negative: a range that starts after now has zero length.
        var length = Math.Max(0, to - from);

        double measured = 0, monFair = 0;
        if (input.Hourly)
        {
            foreach (var h in input.Hours)
            {
                var o = Overlap(h.T, h.T + 3600, from, to);
                // Hm is clamped to 0..3600, then scaled by the share of the hour inside the range.
                // For example, Hm 1800 with 900 seconds of overlap adds 450.
                measured += Math.Clamp(h.Hm, 0, 3600) * o / 3600.0;
            }
        }
        else
        {
            var ordered = input.Health.OrderBy(h => h.T).ToList();
            for (var i = 0; i < ordered.Count; i++)
            {
                // Each sample covers one probe interval (at least 1 second), cut short where the
                // next sample starts. With a 60-second interval and samples at 0 and 30, the first
                // sample covers 0..30. Gaps longer than the interval count as no data.
                var end = ordered[i].T + Math.Max(1, input.ProbeIntervalSeconds);
                if (i + 1 < ordered.Count) end = Math.Min(end, ordered[i + 1].T);
                var o = Overlap(ordered[i].T, end, from, to);
                measured += o;
                if (ordered[i].Status == HealthStatus.Fair) monFair += o;
            }
        }

        double offline = 0, internetDown = 0, monPoor = 0;
        int unavCount = 0, poorCount = 0;
        bool any = false;

        foreach (var o in input.Outages)
        {
            // An outage with no End is treated as still open and runs up to now.
            var end = o.End ?? input.Now.ToUnixTimeSeconds();
            var ov = Overlap(o.Start, end, from, to);
            // Keeps outages that overlap the range, and also zero-length outages that start inside
            // it, so those still add to the counts.
            if (!(ov > 0 || (o.Start >= from && o.Start < to))) continue;
            switch (HistoryNames.Parse(o.Kind))
            {
                case HealthStatus.Poor:
                    monPoor += ov; poorCount++; break;
                case HealthStatus.InternetDown:
                    internetDown += ov; unavCount++; break;
                case HealthStatus.Offline:
                    offline += ov; unavCount++; break;
                // Outages of any other kind are skipped entirely, so they cannot set the stopped
                // flag.
                default: continue;
            }
            // Set when any counted outage ended with the Stopped reason.
            any |= o.EndReason == OutageRecord.Stopped;
        }

        var unav = offline + internetDown;
        // Only offline and internet-down seconds reduce availability; poor seconds still count as
        // available. For example, 3600 measured and 360 unavailable gives 0.9.
        double? availability = measured > 0
            ? Math.Clamp(1 - unav / measured, 0, 1)
            : null;

        // Good is whatever measured time is left over. It is clamped at zero because outage
        // seconds come from separate records and can add up to more than the measured time.
        var good = Math.Max(0, measured - (offline + internetDown + monPoor + monFair));
        var states = new StateSeconds(
            Good: good,
            Fair: monFair,
            Poor: monPoor,
            Offline: offline,
            InternetDown: internetDown,
            NoData: Math.Max(0, length - measured));

        // Volume-weighted across buckets — one short probe cannot mean a whole hour.
        IEnumerable<(long t, int span, int n, long dAvg, long uAvg, long dMax, long uMax)> rows =
            input.Hourly
                ? input.Hours.Select(h => (h.T, 3600, h.N, h.DAvg, h.UAvg, h.DMax, h.UMax))
                : input.MinuteBuckets.Select(b => (b.T, 60, b.N, b.DAvg, b.UAvg, b.DMax, b.UMax));
        double weight = 0, down = 0, up = 0;
        RatePeak? dPeak = null, uPeak = null;
        foreach (var (t, span, n, dAvg, uAvg, dMax, uMax) in rows)
        {
            var o = Overlap(t, t + span, from, to);
            if (o <= 0 || n <= 0) continue;
            // The weight is the sample count scaled by the share of the bucket in the range. For
            // example, n 10 with half an hour of overlap gives 5.
            var w = n * o / span;
            weight += w;
            down += dAvg * w;
            up += uAvg * w;
            // Peaks come only from buckets that pass the check above. Each peak is stamped with
            // its bucket's start time, and on a tie the first bucket seen is kept.
            if (dPeak is null || HistoryChartMath.ToMbps(dMax) > dPeak.Mbps)
                dPeak = new RatePeak(HistoryChartMath.ToMbps(dMax), DateTimeOffset.FromUnixTimeSeconds(t));
            if (uPeak is null || HistoryChartMath.ToMbps(uMax) > uPeak.Mbps)
                uPeak = new RatePeak(HistoryChartMath.ToMbps(uMax), DateTimeOffset.FromUnixTimeSeconds(t));
        }

        // Unlike the buckets, speed tests are kept when they fall on either end of the range.
        var tests = input.SpeedTests
            .Where(t => t.Time.ToUnixTimeSeconds() >= from && t.Time.ToUnixTimeSeconds() <= to)
            .ToList();
        ReportSpeedTests? st = tests.Count == 0
            ? null
            : new ReportSpeedTests(tests.Count,
                new ReportMinMaxAvg(tests.Min(t => t.DownMbps), tests.Average(t => t.DownMbps), tests.Max(t => t.DownMbps)),
                new ReportMinMaxAvg(tests.Min(t => t.UpMbps), tests.Average(t => t.UpMbps), tests.Max(t => t.UpMbps)),
                new ReportMinMaxAvg(tests.Min(t => t.LatencyMs), tests.Average(t => t.LatencyMs), tests.Max(t => t.LatencyMs)));

        return new RangeStats(
            From: DateTimeOffset.FromUnixTimeSeconds(from),
            To: DateTimeOffset.FromUnixTimeSeconds(to),
            Now: input.Now,
            Hourly: input.Hourly,
            LengthSeconds: length,
            MonitoredSeconds: measured,
            Availability: availability,
            UnavailableCount: unavCount,
            UnavailableSeconds: unav,
            PoorCount: poorCount,
            PoorSeconds: monPoor,
            AnyAtLeast: any,
            DownAvgMbps: weight > 0 ? HistoryChartMath.ToMbps((long)Math.Round(down / weight)) : null,
            UpAvgMbps: weight > 0 ? HistoryChartMath.ToMbps((long)Math.Round(up / weight)) : null,
            DownPeak: dPeak,
            UpPeak: uPeak,
            States: states,
            SpeedTests: st,
            Zone: input.Zone,
            AppVersion: input.AppVersion);
    }

    /// <summary>
    /// Gives the length of the intersection of two spans, or zero when they do not meet.
    /// </summary>
    private static double Overlap(long aStart, long aEnd, long bStart, long bEnd)
        => Math.Max(0, Math.Min(aEnd, bEnd) - Math.Max(aStart, bStart));
}
