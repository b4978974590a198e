using DaldaDor.Monitor;

namespace DaldaDor.Presentation;

/// <summary>
/// The popup footer's health row: which dot and what it says. Off is the grey "Off"
/// row, which is a different thing from the grey "checking", so the type tells them
/// apart.
/// </summary>
public sealed record PopupHealthRow(HealthDotTone Tone, string Text)
{
    public const string OffText = "Off. Turn it on to check your connection every minute.";

    public const string CheckingText = "Health: Checking...";

    /// <summary>
    /// The row's content for the current setting and status: null is still checking
    /// (the grey dot), and turning the check off moves it to its own Off row.
    /// </summary>
    public static PopupHealthRow Make(bool healthCheckEnabled, HealthStatus? current)
    {
        // The setting is checked before the status, so a stale status is never shown once the
        // check is turned off.
        if (!healthCheckEnabled)
        {
            return new PopupHealthRow(HealthDotTone.Grey, OffText);
        }

        if (current is not { } status)
        {
            return new PopupHealthRow(HealthDotTone.Grey, CheckingText);
        }

        // Any status other than Good, Fair or Poor gets the Warning tone instead of falling back
        // to grey.
        var tone = status switch
        {
            HealthStatus.Good => HealthDotTone.Green,
            HealthStatus.Fair => HealthDotTone.Amber,
            HealthStatus.Poor => HealthDotTone.Red,
            _ => HealthDotTone.Warning,
        };

        return new PopupHealthRow(tone, "Health: " + MonitorFormatting.HealthLabel(status));
    }
}
