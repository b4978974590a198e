/*
 * Places outages on a chart axis running from the first to the last bucket time, as start
 * fractions and widths of that axis.
 */
using DaldaDor.Monitor;

namespace DaldaDor.Presentation;

public sealed record OutageMarker(
    OutageRecord Outage,
    double Fraction,
    double WidthFraction,
    long Start,
    long End);

public static class OutageMarkers
{
    public static IReadOnlyList<OutageMarker> Build(
        IReadOnlyList<OutageRecord>? outages,
        IReadOnlyList<ChartBucket> buckets,
        DateTimeOffset now)
    {
        var markers = new List<OutageMarker>();
        // Fewer than two buckets give no axis to place markers on.
        if (outages == null || buckets.Count < 2)
        {
            return markers;
        }

        var t0 = buckets[0].T;
        var t1 = buckets[^1].T;
        var axis = t1 - t0;
        var nowSeconds = now.ToUnixTimeSeconds();

        foreach (var outage in outages)
        {
            // Open outages run until now, and an end before the start is raised to the start.
            var end = Math.Max(outage.End ?? nowSeconds, outage.Start);
            if (end < t0 || outage.Start > t1)
            {
                continue;
            }

            // With an axis from 0 to 1000, an outage from 900 to 1500 clamps to 900-1000, giving
            // fraction 0.9 and width 0.1; the marker keeps the unclamped times.
            var start = Math.Max(outage.Start, t0);
            var clampedEnd = Math.Min(end, t1);
            var fraction = (start - t0) / (double)axis;
            var width = Math.Max(0, (clampedEnd - start) / (double)axis);
            markers.Add(new OutageMarker(outage, fraction, width, outage.Start, end));
        }

        return markers;
    }
}
