using System.Globalization;

namespace DaldaDor.Presentation;

/// <summary>
/// Pure, testable helpers behind the thermometer gauges and the speed test's split reading.
/// </summary>
public static class GaugeMath
{
    /// <summary>
    /// `fraction` the thermometer's red fill rises to, clamped into 0...1. Non-finite inputs clamp to 0 like non-positive ones, so `NaN` never propagates into the fill.
    ///</summary>
    public static double Fraction(double value, double max) => max <= 0 || !double.IsFinite(value) || !double.IsFinite(max)
            ? 0
            : Math.Min(Math.Max(value / max, 0), 1);

    /// <summary>
    /// The scale's three tick labels - bottom, middle, top - for `max`.
    /// </summary>
    public static IReadOnlyList<string> TickLabels(double max) => ["0", Format(max / 2), Format(max)];

    /// <summary>
    /// A scale label: whole values lose the decimal point (100 not 100.0), fractional ones keep one place
    /// and lose it again when that rounds to a whole (16 not 16.0).
    /// </summary>
    public static string Format(double v)
    {
        // Whole values, including 0 and negative whole numbers, print without a decimal point.
        if (v == Math.Round(v))
        {
            // The cast assumes the value fits a long; NaN does not follow this path.
            return ((long)v).ToString(CultureInfo.InvariantCulture);
        }

        // For example 16.04 formats as "16.0" and is trimmed to "16", while 2.5 stays "2.5".
        var oneDecimal = v.ToString("F1", CultureInfo.InvariantCulture);
        return oneDecimal.EndsWith(".0", StringComparison.Ordinal) ? oneDecimal[..^2] : oneDecimal;
    }

    /// <summary>
    /// `(whole, fraction)` for the speed test's two-digit numbers, with one decimal fixed - 34.0 stays
    /// "34.0" - unless `overrideText` is given, which is split as it stands (a text without '.' shows
    /// the whole value alone, so no ".0" flashes in first).
    /// </summary>
    public static (string, string) SplitFixed(double v, string? overrideText = null)
    {
        // Rounds half away from zero to one decimal and clamps negatives and non-finite values to
        // 0; 34 gives ("34", "0") and 12.35 gives ("12", "4").
        var source = overrideText ?? (double.IsFinite(v) ? Math.Max(Math.Round(v * 10, MidpointRounding.AwayFromZero) / 10, 0) : 0).ToString("F1", CultureInfo.InvariantCulture);
        // Override text is split as given: "34" yields ("34", "") and is never padded with a
        // fraction.
        var dot = source.IndexOf('.', StringComparison.Ordinal);
        return dot >= 0
            ? (source[..dot], source[(dot + 1)..])
            : (source, "");
    }
}
