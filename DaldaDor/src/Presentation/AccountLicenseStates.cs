namespace DaldaDor.Presentation;

/// <summary>
/// Picks what the Account window shows about the license (``AccountLicenseState``).
/// Pure and unit-testable.
///
/// Precedence, most specific signal first. The license's fields - not a device flag or the
/// scheduled-task residue - are what the cards answer:
///
///   1. A cached activation whose offline grace has lapsed - "connect to the internet".
///   2. A cached activation - "license active", with the type name and, when the license
///      expires, its expiry date.
///   3. A check already in flight (a sign-in, a window reopen racing its own initial check) - the
///      neutral checking state (the Checking card: spinner, no text).
///   4. The last known-state check failed - an error line with a "Check Again" button.
///   5. A prior license ended (the "License ended" badge) - "your license has ended", plus the
///      buttons that apply right now (checkout and/or an eligible trial).
///   6. The account has no license at all - the ready state: a plain answer - "No license on this
///      computer yet" - with the checkout choice.
/// </summary>
public static class AccountLicenseStates
{
    /// <summary>The lapsed state's title - never an install blocker.</summary>
    public const string OfflineTitle = "Connect to the internet";

    /// <summary>The active views' shared title, in both of their shapes.</summary>
    public const string ActiveTitle = "License active";

    /// <summary>The neutral checking state's wording.</summary>
    public const string CheckingTitle = "Checking your license…";

    /// <summary>The last known-state check failed - the servers' wording follows verbatim.</summary>
    public const string CheckFailedTitle = "Couldn't check your license";

    /// <summary>The prior-license terminal state's wording (the license-ended state).</summary>
    public const string EndedTitle = "Your license has ended";

    /// <summary>The prior-license terminal state's second line, verbatim from the spec.</summary>
    public const string EndedText = "It expired or was revoked. Your original network settings have been restored.";

    /// <summary>The account-has-no-license state's title, paired with ``AccountWording``'s answer.</summary>
    public const string NoLicenseTitle = "No license on this computer yet";

    /// <summary>The no-license state's second line when the account holds a license usable here.</summary>
    public const string CanChooseText = "Your account has a license you can use here.";

    /// <summary>The no-license state's second line when the account holds nothing usable here.</summary>
    public const string NothingAvailableText = "Your account has no license available for this computer.";

    /// <summary>
    /// Checks run in the precedence order listed on the class; moving one changes which card wins
    /// when several flags are set together.
    /// </summary>
    public static AccountLicenseState Create(
        bool activated,
        string? licenseType,
        DateTimeOffset? validUntil,
        bool offlineLapsed,
        bool isChecking,
        string? checkError,
        bool licenseEnded,
        bool hasEligibleLicenses,
        bool canStartTrial)
    {
        // The lone retry button shared by the lapsed and check-failed cards.
        IReadOnlyList<AccountAction> retryButtons = [AccountAction.CheckAgain];

        // A lapsed activation must not keep showing the last success-era "active" card.
        if (activated && offlineLapsed)
        {
            // Checked before the plain activated branch, otherwise a lapsed activation would still
            // show the green active card.
            return new AccountLicenseState(
                AccountTone.Warning,
                OfflineTitle,
                "Can't verify your trial. Connect to the internet to continue.",
                retryButtons);
        }

        // An activated license wins over an in-flight check or an earlier error, so a background
        // refresh never hides a working license.
        if (activated)
        {
            // A license with an end date shows its "valid until" date; one without shows the
            // type name alone.
            var typeName = AccountWording.TypeName(licenseType);
            // With type "trial" and an expiry this reads "Free trial · valid until Oct 8, 2026";
            // without an expiry it is just "Free trial", and an empty type gives an empty line.
            var dateline = validUntil is { } expiry ? $"{typeName} · valid until {AccountWording.Date(expiry)}" : typeName;

            // The active card offers no buttons.
            return new AccountLicenseState(AccountTone.Success, ActiveTitle, dateline, []);
        }

        // Null text and no buttons are what the window takes as its spinner cue, since the tone is
        // Neutral.
        if (isChecking)
        {
            return new AccountLicenseState(AccountTone.Neutral, CheckingTitle, null, []);
        }

        // An empty error string counts as no error and falls through to the ended or no-license
        // cards.
        if (!string.IsNullOrEmpty(checkError))
        {
            // A failed refresh must never read as a license ended, and the window says what
            // happened rather than staying on "Checking…" forever.
            return new AccountLicenseState(AccountTone.Error, CheckFailedTitle, checkError, retryButtons);
        }

        // Reached only with no activation, no check running and no error, so a failed refresh can
        // never show as ended.
        if (licenseEnded)
        {
            return new AccountLicenseState(AccountTone.Warning, EndedTitle, EndedText, ChoiceButtons(hasEligibleLicenses, canStartTrial));
        }

        // The account-has-no-license state: the same plain answer the installer shows, with the
        // buttons that make sense right now.
        return new AccountLicenseState(
            AccountTone.Info,
            NoLicenseTitle,
            hasEligibleLicenses ? CanChooseText : NothingAvailableText,
            ChoiceButtons(hasEligibleLicenses, canStartTrial));
    }

    /// <summary>The terminal states' chooser: use a license already on the account, else get one
    /// (or start a trial where allowed) or check again.</summary>
    static IReadOnlyList<AccountAction> ChoiceButtons(bool hasEligibleLicenses, bool canStartTrial)
    {
        // An eligible license on the account hides checkout and trial entirely; the trial button
        // appears only between Get License and Check Again.
        return hasEligibleLicenses
            ? [AccountAction.ChooseLicense]
            : canStartTrial
                ? [AccountAction.GetLicense, AccountAction.StartTrial, AccountAction.CheckAgain]
                : [AccountAction.GetLicense, AccountAction.CheckAgain];
    }
}
