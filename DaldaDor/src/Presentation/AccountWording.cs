namespace DaldaDor.Presentation;

/// <summary>
/// How specific failures read in the Account window, plus the formatting the license summary uses.
/// Display strings only - none of these are API fields.
/// </summary>
public static class AccountWording
{
    /// <summary>
    /// The window's current answer when the account is known but carries no license at all.
    /// Plain and neutral - the same status the install flows show for this (an account with no
    /// sellable trial yet sees this ready state instead of a blocking checking screen).
    /// </summary>
    public const string NoLicense = "No license on this computer yet.";

    /// <summary>The terminal expiry/revocation state (the license-ended state).</summary>
    public const string LicenseEnded = "Your license has ended. Your original network settings have been restored.";

    /// <summary>
    /// A license type's display name: the stored wire string capitalized - "Free trial",
    /// "Subscription", "One-time license" - so a new type renders sensibly without a code change
    /// here. An empty type passes through empty (the card then shows no type line).
    /// </summary>
    public static string TypeName(string? type) => type switch
    {
        "trial" => "Free trial",
        "subscription" => "Subscription",
        "perpetual" => "One-time license",
        null or "" => string.Empty,
        _ => char.ToUpperInvariant(type[0]) + type[1..],
    };

    /// <summary>
    /// The backend's date fields as a person reads them - "Oct 8, 2026" - in the machine's own
    /// time zone. The date itself travels and is stored unchanged; only this display converts.
    /// </summary>
    public static string Date(DateTimeOffset date) =>
        date.ToLocalTime().ToString("MMM d, yyyy", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>"3 of 5 seats free" - the summary's seat count, singular when the total is 1.</summary>
    public static string Seats(int free, int total) =>
        $"{free} of {total} seat{(total == 1 ? string.Empty : "s")} free";
}
