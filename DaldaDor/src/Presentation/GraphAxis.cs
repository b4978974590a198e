using System.Globalization;

namespace DaldaDor.Presentation;

/// <summary>
/// One labelled number on a chart's value axis.
/// </summary>
public sealed record AxisTick(double Value, string Label);

/// <summary>
/// A chart's value axis this screen draws: its full top and the labels along it, every time comparable.
/// </summary>
public sealed record AxisScale(double AxisMax, IReadOnlyList<AxisTick> Ticks)
{
    /// <summary>
    /// The axis unit printed under the axis labels (the API's "Mbps") - one definition for both charts.
    /// </summary>
    public const string Unit = "Mbps";

    /// <summary>
    /// The rounded axis top as one short string with its unit, for accessibility readings.
    /// </summary>
    public string TopLabel => $"{Ticks[^1].Label} {Unit}";
}

/// <summary>
/// The Speed tab's value axis rule (niceMax / axisLabel / axisTicks), so the website and this chart show the same axis for the same readings.
///
/// The axis tops out at the next "nice" round Mbps figure - 1, 2, 5, or 10 times a power of ten - above a fixed headroom over the largest reading, never below a 1 Mbps floor.
/// </summary>
public static class GraphAxis
{
    /// <summary>
    /// Floor of the axis top in Mbps, so a very slow connection still shows readable spacing between labels.
    /// </summary>
    public const double MinAxisMbps = 1;

    /// <summary>
    /// Space afforded above the largest reading inside the axis, so a result never sits flush with the chart's top edge.
    /// </summary>
    public const double Headroom = 1.1;

    /// <summary>Smallest "nice" Mbps axis top at least as high as the measured maximum times the headroom, never below `minAxisMbps`.</summary>
    public static double NiceMax(double dataMaxMbps, double minAxisMbps = MinAxisMbps)
    {
        // Negative or non-finite readings count as 0, so the floor alone sets the axis.
        var data = double.IsFinite(dataMaxMbps) ? Math.Max(0, dataMaxMbps) : 0;
        // For example a 43 Mbps maximum targets 47.3, magnitude is 10, and the axis tops out at
        // 50.
        var target = Math.Max(minAxisMbps, data * Headroom);
        // The floor keeps the target positive as long as minAxisMbps is positive, so Log10 gets a
        // usable input.
        var magnitude = Math.Pow(10, Math.Floor(Math.Log10(target)));
        foreach (var multiplier in (double[])[1, 2, 5, 10])
        {
            var candidate = multiplier * magnitude;
            // A relative tolerance, so floating-point error never skips a candidate equal to the target.
            if (candidate >= target - 1e-9 * target)
            {
                return candidate;
            }
        }

        // Reached only if rounding skipped every candidate; 10 times the magnitude always covers
        // the target.
        return 10 * magnitude;
    }

    /// <summary>Short decimal label for one axis value: plain zero, whole numbers at 10 Mbps and up, one decimal below that, extra places only where the value needs them.</summary>
    public static string Label(double mbps)
    {
        // Values within 1e-9 of zero print as a plain "0", not "0.0".
        if (Math.Abs(mbps) < 1e-9)
        {
            return "0";
        }

        // For example 25 prints "25" and 12.5 prints "12.5".
        if (mbps >= 10)
        {
            return Math.Abs(mbps - Math.Round(mbps)) < 1e-9
                ? Math.Round(mbps).ToString("0", CultureInfo.InvariantCulture)
                : mbps.ToString("0.0", CultureInfo.InvariantCulture);
        }

        // Below 10, 2.5 prints "2.50" is avoided: exact tenths give "2.5", while 0.25 keeps
        // "0.25".
        var tenths = mbps * 10;
        return Math.Abs(tenths - Math.Round(tenths)) < 1e-9
            ? mbps.ToString("0.0", CultureInfo.InvariantCulture)
            : mbps.ToString("0.00", CultureInfo.InvariantCulture);
    }

    /// <summary>Evenly spaced ticks across [0, axisMax], bottom to top.</summary>
    public static IReadOnlyList<AxisTick> Ticks(double axisMax, int tickCount)
    {
        // At least two ticks so the divisor is never zero; five ticks on a 50 axis give 0, 12.5,
        // 25, 37.5, 50.
        var count = Math.Max(2, tickCount);
        var ticks = new List<AxisTick>(count);
        for (var i = 0; i < count; i++)
        {
            var value = axisMax * i / (count - 1);
            ticks.Add(new AxisTick(value, Label(value)));
        }

        return ticks;
    }

    /// <summary>Axis top and evenly spaced ticks for a data maximum in one step.</summary>
    public static AxisScale Scale(double dataMaxMbps, int tickCount, double minAxisMbps = MinAxisMbps)
    {
        var axisMax = NiceMax(dataMaxMbps, minAxisMbps);
        return new AxisScale(axisMax, Ticks(axisMax, tickCount));
    }

    /// <summary>Ticks for an already chosen axis top.</summary>
    public static AxisScale ScaleFor(double axisMax, int tickCount) => new(axisMax, Ticks(axisMax, tickCount));
}
