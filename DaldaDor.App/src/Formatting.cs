/*
 * Turns nullable measurements into display strings and grade colors, using a dash or placeholder
 * text when a value is missing.
 */
using DaldaDor.Measurement;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;

namespace DaldaDor.App;

/// <summary>Display-only conventions. Mbps stays numeric underneath; this is purely presentation.</summary>
public static class Formatting
{
    public static string Mbps(double? value) => value is { } v ? $"{v:0.0} Mbps" : "—";

    public static string Timestamp(DateTimeOffset value) => value.LocalDateTime.ToString("MMM d, h:mm tt");

    public static string PingLabel(double? pingMs) => pingMs is { } v ? $"{v:0} ms" : "no response";

    public static string PingMs(double value) => $"{value:0} ms";

    public static string JitterMsOrDash(double? value) => value is { } v ? $"{v:0.0} ms" : "–";

    /// <summary>
    /// rpm only decides whether a grade exists; the letter itself comes from the idle and loaded
    /// round-trip times.
    /// </summary>
    public static string HistoryGradeLetter(double? rpm, double idleRttMs, double loadedRttMs)
        => rpm is null ? "–" : ResponsivenessCalculator.BufferbloatGrade(idleRttMs, loadedRttMs);

    public static string HistoryGradeAddedMsText(double? rpm, double idleRttMs, double loadedRttMs)
        => rpm is null ? "" : $"(+{loadedRttMs - idleRttMs:F0}ms)";

    public static Brush HistoryGradeBrush(double? rpm, double idleRttMs, double loadedRttMs)
    {
        var grade = HistoryGradeLetter(rpm, idleRttMs, loadedRttMs);
        // Any other text, including the dash for a missing rpm, falls back to gray.
        return new SolidColorBrush(grade switch
        {
            "A" => AppleSystemColors.Green,
            "B" => AppleSystemColors.Mint,
            "C" => AppleSystemColors.Yellow,
            "D" => AppleSystemColors.Orange,
            "F" => AppleSystemColors.Red,
            _ => AppleSystemColors.Gray,
        });
    }
}
