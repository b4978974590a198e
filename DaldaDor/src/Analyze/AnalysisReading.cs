using System.Collections.Generic;

namespace DaldaDor.Analyze;

/// <summary>
/// A setting reading is one record, exactly one of three things, with no Unknown.
///
/// A setting that reads as the empty string, a setting that is not there, and a read that failed
/// mean different things to every caller, so each has its own case and the three states are
/// exhaustively matchable.
/// </summary>
public abstract record SettingReading
{
    /// <summary>
    /// The private constructor means only the nested records can derive from this type, so Value,
    /// NotSet and Unreadable are the only cases and a switch over them needs no fallback.
    /// </summary>
    private SettingReading() { }

    /// <summary>The setting reads as exactly this string.</summary>
    public sealed record Value(string Raw) : SettingReading;

    /// <summary>The setting is not set.</summary>
    public sealed record NotSet : SettingReading;

    /// <summary>The read failed outright, so nothing in either direction is known. Never collapse this into a Value or a NotSet.</summary>
    public sealed record Unreadable : SettingReading;
}

/// <summary>
/// What comparing the settings reported.
/// </summary>
public abstract record SettingsOutcome
{
    /// <summary>
    /// The private constructor keeps Compared, Unlicensed and Failed as the only possible outcomes,
    /// so a caller that matches all three has handled every case.
    /// </summary>
    private SettingsOutcome() { }

    /// <summary>Every row, agreed or not, ready to paint.</summary>
    public sealed record Compared(IReadOnlyList<AnalysisItem> Items) : SettingsOutcome;

    /// <summary>Not licensed, so nothing can be reported.</summary>
    public sealed record Unlicensed : SettingsOutcome;

    /// <summary>Something failed before the comparison could be reported at all.</summary>
    public sealed record Failed(string Reason) : SettingsOutcome;
}

/// <summary>
/// The headline text, its notes, and whether the review button shows.
/// </summary>
public sealed record AnalysisHeadlineText(string Text, IReadOnlyList<string> Notes, bool ShowReviewButton);
