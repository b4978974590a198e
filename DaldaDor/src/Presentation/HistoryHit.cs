/*
 * Maps pointer x positions to bucket indices and timestamps and back, using the same linear spread
 * as the chart, with the first bucket at 0 and the last at width.
 */
namespace DaldaDor.Presentation;

public static class HistoryHit
{
    /// <summary>
    /// Rounds to the nearest bucket, so x = 130 over width 400 with 5 buckets gives 1.3, which
    /// rounds to 1; it returns -1 for unusable input and clamps x outside the chart.
    /// </summary>
    public static int SlotAt(
        double x, double width, int count)
    {
        if (count <= 0
            || width <= 0
            || double.IsNaN(x))
            return -1;

        if (count == 1)
            return 0;

        return Math.Clamp(
            (int) Math.Round(x / width * (count - 1),
                MidpointRounding.AwayFromZero),
            0, count - 1);
    }

    /// <summary>
    /// Interpolates linearly between the first and last bucket times, clamping x to the chart
    /// first.
    /// </summary>
    public static long TimeAt(
        double x, double width,
        IReadOnlyList<DaldaDor.Monitor.ChartBucket> buckets)
    {
        if (buckets.Count == 0)
            return 0;

        long first = buckets[0].T;
        long last = buckets[^1].T;

        if (buckets.Count == 1 || width <= 0)
            return first;

        return first + (long) Math.Round(
            Math.Clamp(x / width, 0, 1)
                * (last - first),
            MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Inverts TimeAt without clamping, so times outside the buckets map outside 0..width.
    /// </summary>
    public static double XAt(long seconds, double width,
        IReadOnlyList<DaldaDor.Monitor.ChartBucket> buckets)
    {
        if (buckets.Count < 2 || width <= 0)
            return 0;

        long first = buckets[0].T;
        long last = buckets[^1].T;

        return (seconds - first) / (double) (last - first)
            * width;
    }

    /// <summary>
    /// Returns the range in start-then-end order whatever the drag direction, or null with fewer
    /// than two buckets.
    /// </summary>
    public static (long Start, long End)? Selection(double x1, double x2,
        double width,
        IReadOnlyList<DaldaDor.Monitor.ChartBucket> buckets)
    {
        if (buckets.Count < 2 || width <= 0)
            return null;

        long t1 = TimeAt(x1, width, buckets);
        long t2 = TimeAt(x2, width, buckets);

        return (Math.Min(t1, t2), Math.Max(t1, t2));
    }
}
