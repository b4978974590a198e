/*
 * Turns a settings outcome and the connection checks into the analysis view's result. Make derives
 * flags from both lists, picks the headline text, its notes and whether to show the review button
 * by the first matching case, and returns that with both lists put in display order by Sorted.
 * Sorted orders items by their State enum value and keeps the incoming order among equal states,
 * since the index is the tie-breaker.
 */
namespace DaldaDor.Analyze;

/// <summary>The headline and note sentences of the analysis view.</summary>
public static class AnalysisHeadline
{
    public const string Differs = "Some things differ from DaldaDor's recommendation for this connection.";
    public const string NothingToFix = "Nothing to fix. Your settings already match DaldaDor's recommendations for this connection.";
    public const string NothingToFixConnection = "Nothing to fix on your connection.";
    public const string ConnectionWorthALook = "Something about your connection is worth a look.";
    public const string SignInNote = "Sign in and activate to compare your settings with Quick Optimizer's recommendations.";
    public const string CouldntCheck = "Couldn't check your settings right now.";
    public const string SomeUnreadable = "Some settings couldn't be read and are listed below.";
    public const string NoneReadable = "None of the settings could be read.";
    public const string ConnectionAlsoFailed = "Your connection couldn't be checked either.";

    /// <summary>The UI's display order by state; stable otherwise.</summary>
    public static IReadOnlyList<AnalysisItem> Sorted(IEnumerable<AnalysisItem> items) =>
        items
            .Select((item, index) => (item, index))
            .OrderBy(x => x.item.State)
            .ThenBy(x => x.index)
            .Select(x => x.item)
            .ToList();

    /// <summary>The headline decision, first match wins.</summary>
    public static AnalysisResult Make(SettingsOutcome settings, IReadOnlyList<AnalysisItem> checks)
    {
        // Only a Compared outcome brings items; Failed or Unlicensed gives an empty list, so every
        // flag derived from it starts false or zero.
        var compared = settings is SettingsOutcome.Compared c ? c.Items : [];
        var differs = compared.Any(i => i.State == AnalysisState.Different);
        var connectionWorth = checks.Any(i => i.State == AnalysisState.WorthALook);
        // Counts Different, Matches and WindowsDefault items; CantRead and other states do not
        // count.
        var comparedCount = compared.Count(i => i.State.WasCompared());
        var settingsUnreadable = compared.Any(i => i.State == AnalysisState.CantRead);
        // True if any check has a readable state; an empty checks list gives false.
        var connectionReadable = checks.Any(i => i.State != AnalysisState.CantRead);

        // Example: no Different settings, two Matches and one WorthALook check give (false, 2), so
        // the second arm shows Differs without notes or the review button, which appears only when
        // a setting itself differs.
        var headline = (differs, comparedCount) switch
        {
            (true, _) => new AnalysisHeadlineText(Differs, [], ShowReviewButton: true),
            (_, > 0) => new AnalysisHeadlineText(
                connectionWorth ? Differs : NothingToFix,
                !connectionWorth && settingsUnreadable ? [SomeUnreadable] : [],
                ShowReviewButton: false),
            _ when connectionWorth => new AnalysisHeadlineText(
                ConnectionWorthALook, [NotComparedNote(settings)], ShowReviewButton: false),
            // Signed out, nothing read, connection readable: only the connection's
            // own statement, so the heading doesn't contradict it.
            _ when settings is SettingsOutcome.Unlicensed && connectionReadable =>
                new AnalysisHeadlineText(NothingToFixConnection, [SignInNote], ShowReviewButton: false),
            _ => new AnalysisHeadlineText(
                CouldntCheck, [settings is SettingsOutcome.Failed f ? f.Reason
                    : settings is SettingsOutcome.Unlicensed ? ConnectionAlsoFailed : NoneReadable], false),
        };
        return new AnalysisResult(headline, Sorted(compared), Sorted(checks));
    }

    /// <summary>
    /// Only reached when comparedCount is zero, so the note says why nothing was compared.
    /// </summary>
    private static string NotComparedNote(SettingsOutcome settings) =>
        settings is SettingsOutcome.Failed f ? f.Reason
            : settings is SettingsOutcome.Unlicensed ? SignInNote
            : NoneReadable;
}
