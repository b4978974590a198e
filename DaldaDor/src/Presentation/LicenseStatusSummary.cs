using System;
using System.Globalization;

namespace DaldaDor.Presentation;

/// <summary>
/// The license status folded into a summary row. The two policy verdicts (blocked device,
/// disabled account) outrank the sign-in and license state.
/// </summary>
/// <remarks>
/// Pure arithmetic over values the caller reads once, which is why the clock is an
/// argument rather than a read.
/// </remarks>
public sealed record LicenseStatusSummary(string Title, string Detail, LicenseCta Cta, StatusTone Tone)
{
    /// <summary>
    /// The inclusive boundary between the relative phrasing and the absolute date
    /// (30 days reads as "30 days left", 31 as "Expires Jul 9, 2026").
    /// </summary>
    public const int DaysLeftThreshold = 30;

    /// <summary>
    /// The detail shown when the trial cannot be verified offline and no other issue is known.
    /// </summary>
    public const string OfflineLapsedText = "Can't verify your trial. Connect to the internet to continue.";

    /// <summary>The label of the call-to-action button.</summary>
    public string CtaTitle => Cta switch
    {
        LicenseCta.SignIn => "Sign in",
        LicenseCta.StartTrial => "Start Trial",
        LicenseCta.GetLicense => "Get a license",
        LicenseCta.ManageAccount => "Manage account",
        _ => "",
    };

    /// <summary>The persistent footer's bar copy: "&lt;title&gt; · &lt;detail&gt;".</summary>
    public string FooterText => Title + " · " + Detail;

    /// <summary>
    /// The footer's right segment: the copyright line, preceded by the account's e-mail when
    /// the user is signed in and one is known.
    /// </summary>
    public static string FooterRightText(bool isSignedIn, string email) =>
        !isSignedIn || string.IsNullOrWhiteSpace(email) ? "© GARNOVO Software" : email + " · © GARNOVO Software";

    /// <param name="licenseType">The customer license's type; empty when no license is cached. Capitalized for display.</param>
    /// <param name="validUntil">The customer license's expiry, if it has one.</param>
    /// <param name="licenseIssue">A license issue to show as the detail; empty when there is none.</param>
    /// <param name="canStartTrial">Whether the call-to-action offers a trial rather than a license.</param>
    /// <param name="blocked">The device has been blocked.</param>
    /// <param name="disabled">The account has been disabled.</param>
    /// <param name="isSignedIn">Whether a user is signed in.</param>
    /// <param name="now">The instant the expiry is measured against.</param>
    /// <param name="offlineLapsed">
    /// The trial could not be verified offline; when no license issue is given, the detail
    /// becomes <see cref="OfflineLapsedText"/>.
    /// </param>
    public static LicenseStatusSummary Create(
        bool isSignedIn,
        string licenseType,
        DateTimeOffset? validUntil,
        string licenseIssue,
        bool canStartTrial,
        bool blocked,
        bool disabled,
        DateTimeOffset now,
        bool offlineLapsed = false) =>
        (blocked, disabled, isSignedIn, offlineLapsed, licenseIssueIsEmpty: string.IsNullOrEmpty(licenseIssue), licenseTypeIsEmpty: string.IsNullOrEmpty(licenseType)) switch
        {
            (blocked: true, _, _, _, _, _) => new(
                "Device blocked",
                "This device has been blocked.",
                LicenseCta.SignIn,
                StatusTone.Red),
            (_, disabled: true, _, _, _, _) => new(
                "Account disabled",
                "This account has been disabled.",
                LicenseCta.SignIn,
                StatusTone.Red),
            (_, _, isSignedIn: false, _, _, _) => new(
                "Signed out",
                "Sign in to use DaldaDor.",
                LicenseCta.SignIn,
                StatusTone.Neutral),
            (_, _, _, offlineLapsed: true, true, _) => new(
                "No active license",
                OfflineLapsedText,
                canStartTrial ? LicenseCta.StartTrial : LicenseCta.GetLicense,
                StatusTone.Amber),
            (_, _, _, _, licenseIssueIsEmpty: false, _) => new(
                "No active license",
                licenseIssue,
                canStartTrial ? LicenseCta.StartTrial : LicenseCta.GetLicense,
                StatusTone.Amber),
            (_, _, _, _, _, licenseTypeIsEmpty: false) => new(
                Capitalize(licenseType),
                ValidityText(validUntil, now),
                LicenseCta.ManageAccount,
                validUntil is { } u && u <= now ? StatusTone.Red : StatusTone.Green),
            _ => new(
                "No active license",
                "Start a trial or get a license.",
                canStartTrial ? LicenseCta.StartTrial : LicenseCta.GetLicense,
                StatusTone.Amber),
        };

    /// <summary>
    /// A license type of one character works, since its slice is empty; callers reach this only
    /// after the license type is known to be non-empty, as an empty string would throw here.
    /// </summary>
    private static string Capitalize(string s) => char.ToUpperInvariant(s[0]) + s[1..].ToLowerInvariant();

    /// <summary>
    /// Three branches: no expiry date, expired, or a phrased valid-until ("12 days left" up to
    /// <see cref="DaysLeftThreshold"/>, then "Expires Jul 9, 2026").
    /// </summary>
    private static string ValidityText(DateTimeOffset? validUntil, DateTimeOffset now)
    {
        // A license with no expiry never turns red; the tone in the summary checks expiry only
        // when it is set.
        if (validUntil is not { } until)
        {
            return "No expiry";
        }

        double secondsLeft = (until - now).TotalSeconds;
        // Zero left counts as expired, matching the red tone in the summary, which also uses
        // "until <= now".
        if (secondsLeft <= 0)
        {
            return "Expired";
        }

        // Part days round up, so 25 hours left reads "2 days left" and any positive remainder
        // under a day reads "1 day left".
        int daysLeft = (int)Math.Ceiling(secondsLeft / 86400);

        // The boundary counts whole rounded days: exactly 30 still reads "30 days left", and 31
        // switches to the date.
        return daysLeft <= DaysLeftThreshold
            ? daysLeft == 1 ? "1 day left" : daysLeft + " days left"
            : "Expires " + until.ToString("MMM d, yyyy", CultureInfo.InvariantCulture);
    }
}
