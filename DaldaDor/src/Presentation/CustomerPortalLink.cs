namespace DaldaDor.Presentation;

/// <summary>
/// The customer-portal (subscription account page) link: base-URL resolution, path and query.
/// </summary>
public static class CustomerPortalLink
{
    /// <summary>The customer portal's standing address; DALDADOR_CUSTOMER_PORTAL_URL replaces it (a self-hosted or local portal).</summary>
    public const string DefaultBaseUrl = "https://accounts.fennovel.com";

    /// <summary>The environment variable overriding the portal base URL.</summary>
    public const string OverrideVariable = "DALDADOR_CUSTOMER_PORTAL_URL";

    /// <summary>The effective base URL: the override when it is an http(s) URL, else <see cref="DefaultBaseUrl"/>, without a trailing slash.</summary>
    public static string BaseUrl(string? overrideValue = null)
    {
        // An explicit argument, even an empty one, takes precedence over the environment variable;
        // an empty or invalid value then falls back to the default.
        var raw = overrideValue ?? Environment.GetEnvironmentVariable(OverrideVariable);
        // Only absolute http or https values are accepted, so a bare host name or a file path
        // leaves the default in place.
        if (!string.IsNullOrWhiteSpace(raw) &&
            Uri.TryCreate(raw.Trim(), UriKind.Absolute, out var uri) &&
            uri.Scheme is "http" or "https")
        {
            // Trailing slashes are removed so that appending "/login" never yields a double slash.
            return raw.Trim().TrimEnd('/');
        }
        return DefaultBaseUrl;
    }

    /// <summary>
    /// The account URL, with the signed-in email carried along for a pre-filled login - the
    /// portal's own login form reads ``?email=``. The app holds no portal session.
    /// </summary>
    public static string AccountUrl(string? signedInEmail, string? baseUrl = null)
    {
        // A passed base URL is used as given, without the http(s) check BaseUrl applies.
        var origin = (baseUrl ?? BaseUrl()).TrimEnd('/');
        // The redirect target "/" is escaped to "%2F", giving for example
        // ".../login?redirect=%2F".
        var url = $"{origin}/login?redirect={Uri.EscapeDataString("/")}";
        return string.IsNullOrWhiteSpace(signedInEmail)
            ? url
            : $"{url}&email={Uri.EscapeDataString(signedInEmail.Trim())}";
    }
}
