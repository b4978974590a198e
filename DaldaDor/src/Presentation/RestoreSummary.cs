using DaldaDor.Appliers;

namespace DaldaDor.Presentation;

/// <summary>The sentence under the restore button and its severity (pure and testable).</summary>
public sealed record RestoreSummaryText(RestoreSeverity Severity, string Message);

/// <summary>
/// What the result of restoring the originals means in words (pure and unit-testable).
/// A skipped restore counts as failed work, not as done.
/// </summary>
public static class RestoreSummary
{
    /// <summary>
    /// Appended to every outcome when ChangedSinceCount is above zero, including "Nothing needed
    /// restoring".
    /// </summary>
    private const string LeftAloneSentence = "Settings you changed afterwards were left as they are.";

    public static RestoreSummaryText Describe(RestoreOriginalResult result)
    {
        // Failed and skipped mechanisms both count as not restored.
        var notRestored = RestoreNames.Join(
            result.Failed.Select(f => f.Label)
                .Concat((result.Skipped ?? []).Select(k => k.MechanismId)));

        // Settings whose current state could not be checked at all.
        var notChecked = RestoreNames.Join(result.CouldNotCheck ?? []);

        // Trailing clauses that hold regardless of how the main message reads, so the
        // notice is never lost to a severity branch.
        var leftAlone = result.ChangedSinceCount > 0 ? $" {LeftAloneSentence}" : string.Empty;
        // Left out of the "Nothing needed restoring" message, because nothing was changed that
        // would need a restart.
        var restartNotice = result.RestartRecommended
            ? " Restart Windows for the restored changes to take effect."
            : string.Empty;

        // Restored counts only as a flag here; the exact number never reaches the sentence.
        var restored = result.Restored.Count > 0;
        if (notRestored.Length > 0 || notChecked.Length > 0)
        {
            // Something may have been restored despite the problems; name that instead of
            // forgetting it.
            var message = restored ? "Some settings were restored." : string.Empty;

            // Each clause gets a leading space only when text comes before it, so the sentence
            // never starts with a space.
            if (notRestored.Length > 0)
            {
                message += (message.Length > 0 ? " " : string.Empty)
                    + "Could not restore: " + notRestored + ".";
            }

            if (notChecked.Length > 0)
            {
                message += (message.Length > 0 ? " " : string.Empty)
                    + "Could not check: " + notChecked + ". Connect that adapter and try again.";
            }

            // Only failures with nothing restored are an Error; unchecked settings alone, or a
            // partial restore, stay a Warning.
            return new RestoreSummaryText(
                notRestored.Length > 0 && !restored ? RestoreSeverity.Error : RestoreSeverity.Warning,
                message + leftAlone + restartNotice);
        }

        // No problems and nothing restored reads as Info, not Success, so it is never hidden by
        // the success timer.
        if (!restored)
        {
            return new RestoreSummaryText(
                RestoreSeverity.Info,
                "Nothing needed restoring." + leftAlone);
        }

        return new RestoreSummaryText(
            RestoreSeverity.Success,
            "Your original settings have been restored." + leftAlone + restartNotice);
    }

    /// <summary>The description over the restore button, for each baseline state.</summary>
    public static string StateText(bool isSignedIn, RestoreState state)
    {
        // Sign-in takes precedence over every baseline state.
        if (!isSignedIn)
        {
            return "Sign in to restore your original settings.";
        }

        return state switch
        {
            RestoreState.Differs =>
                "Your current settings differ from the saved originals. That's expected after optimizing. Restore only if you want to go back.",
            RestoreState.CouldNotCheck =>
                "DaldaDor couldn't check your settings against the saved originals right now. You can still restore them if you want to go back.",
            _ => "There is nothing to restore right now: your settings match the saved originals, or none have been saved yet.",
        };
    }

    /// <summary>
    /// Any baseline value other than Differs and CouldNotCheck, including future ones, maps to
    /// nothing to restore.
    /// </summary>
    public static RestoreState StateFor(BaselineCheck check)
    {
        return check switch
        {
            BaselineCheck.Differs => RestoreState.Differs,
            BaselineCheck.CouldNotCheck => RestoreState.CouldNotCheck,
            _ => RestoreState.NothingToRestore,
        };
    }
}
