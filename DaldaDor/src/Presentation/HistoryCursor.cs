/*
 * Turns a chart slot index into the readout shown at the cursor. Describe formats the slot's local
 * time, its download and upload speeds, a health label and the most severe overlapping outage. The
 * range decides whether hourly or point-in-time rules apply. HealthAt and OutageAt do the lookups
 * and are also public; Rank orders outage kinds for OutageAt.
 */
using System.Globalization;
using DaldaDor.Monitor;

namespace DaldaDor.Presentation;

public static class HistoryCursor
{
    public const string NoData = "No data";

    public static CursorInfo? Describe(CursorInput input, int slot)
    {
        var buckets = input.Buckets;
        // An index outside the bucket list yields null rather than throwing.
        if (slot < 0 || slot >= buckets.Count)
        {
            return null;
        }

        var bucket = buckets[slot];
        var hourly = MonitorHistoryRanges.IsHourly(input.Range);
        var local = TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeSeconds(bucket.T), input.Zone);
        // Hourly ranges show the slot as a one-hour span, so a bucket at local Mon 14:00 reads
        // "Mon 14:00-15:00"; other ranges show only the start.
        var time = hourly
            ? local.ToString("ddd HH:mm", CultureInfo.InvariantCulture) + "-" +
              local.AddHours(1).ToString("HH:mm", CultureInfo.InvariantCulture)
            : local.ToString("ddd HH:mm", CultureInfo.InvariantCulture);

        string download;
        string upload;
        double? downPeak = null;
        double? upPeak = null;
        // Gap buckets get fixed text and leave both peak values null.
        if (bucket.IsGap)
        {
            download = "Download: no speed data";
            upload = "Upload: no speed data";
        }
        else
        {
            downPeak = HistoryChartMath.ToMbps(bucket.DMax);
            upPeak = HistoryChartMath.ToMbps(bucket.UMax);
            var downAvg = HistoryChartMath.ToMbps(bucket.DAvg);
            var upAvg = HistoryChartMath.ToMbps(bucket.UAvg);
            download = $"Download: peak {MonitorFormatting.FormatMbps(downPeak)} Mbps, avg {MonitorFormatting.FormatMbps(downAvg)} Mbps";
            upload = $"Upload: peak {MonitorFormatting.FormatMbps(upPeak)} Mbps, avg {MonitorFormatting.FormatMbps(upAvg)} Mbps";
        }

        var now = input.Now.ToUnixTimeSeconds();
        HealthStatus? health;
        if (hourly)
        {
            // Hourly health comes from the matching hour row and the outages. A missing row is
            // still passed on, but with no hour rows at all the health is null.
            var row = input.Hours?.FirstOrDefault(h => h.T == bucket.T);
            health = input.Hours != null
                ? HistoryChartMath.HourlySlotStatus(bucket.T, row, input.Outages, now)
                : null;
        }
        else
        {
            // Other ranges take the latest health sample at or before the slot start.
            health = HealthAt(input.Health, input.ProbeIntervalSeconds, bucket.T);
        }
        var healthText = health.HasValue ? MonitorFormatting.HealthLabel(health.Value) : NoData;

        // Hourly slots look for outages overlapping the whole hour; other ranges check only the
        // slot's start instant.
        var outage = OutageAt(input.Outages, bucket.T, hourly ? 3600 : 0, input.Now);

        return new CursorInfo(
            slot,
            bucket.T,
            time,
            download,
            upload,
            healthText,
            outage,
            downPeak,
            upPeak);
    }

    /// <summary>
    /// Returns the status of the latest point at or before t, held for max(1, intervalSeconds)
    /// seconds. A point at 100 with interval 60 covers t from 100 to 159, so t=160 gives null.
    /// Among points with equal times, the first in the list wins.
    /// </summary>
    public static HealthStatus? HealthAt(IReadOnlyList<HealthPoint>? points, int intervalSeconds, long t)
    {
        if (points == null || points.Count == 0)
        {
            return null;
        }

        HealthPoint? last = null;
        foreach (var point in points)
        {
            if (point.T <= t && (last == null || point.T > last.T))
            {
                last = point;
            }
        }

        if (last == null)
        {
            return null;
        }

        var end = last.T + Math.Max(1, intervalSeconds);
        return t < end ? last.Status : null;
    }

    /// <summary>
    /// Picks the highest-ranked outage touching the slot and formats its kind label and duration;
    /// an outage with no End counts as running until now.
    /// </summary>
    public static string? OutageAt(
        IReadOnlyList<OutageRecord>? outages,
        long t,
        int slotSeconds,
        DateTimeOffset now)
    {
        if (outages == null)
        {
            return null;
        }

        var nowSeconds = now.ToUnixTimeSeconds();
        OutageRecord? worst = null;
        foreach (var outage in outages)
        {
            var end = outage.End ?? nowSeconds;
            // With a slot width, the half-open ranges [t, t+slotSeconds) and [Start, end) must
            // intersect; with width zero, t itself must lie in [Start, end).
            var overlaps = slotSeconds > 0
                ? outage.Start < t + slotSeconds && end > t
                : outage.Start <= t && t < end;
            if (!overlaps)
            {
                continue;
            }

            // The strict comparison keeps the earlier of equally ranked outages.
            if (worst == null || Rank(outage.Kind) > Rank(worst.Kind))
            {
                worst = outage;
            }
        }

        return worst == null
            ? null
            : $"{MonitorHistoryFormatting.KindLabel(worst.Kind)}, {MonitorHistoryFormatting.DurationText(worst, now)}";
    }

    /// <summary>
    /// Ranks by the parsed status's numeric value; kinds that fail to parse rank 0.
    /// </summary>
    private static int Rank(string kind)
    {
        var status = HistoryNames.Parse(kind);
        return status.HasValue ? (int)status.Value : 0;
    }
}
