namespace DaldaDor.Api;

/// <summary>An RFC 7807 problem document, the body of an API error.</summary>
public sealed record ProblemDetails
{
    public string? Type { get; init; }
    public string? Title { get; init; }
    public int? Status { get; init; }
    public string? Detail { get; init; }
    public string? Instance { get; init; }
}

/// <summary>Public server metadata (no auth) — drives update prompts.</summary>
public sealed record ServerMeta
{
    public required string Version { get; init; }
    /// <summary>
    /// Clients older than this version fall below the supported minimum, which is what the update
    /// prompt keys off.
    /// </summary>
    public required string MinSupportedClientVersion { get; init; }
    public string? Build { get; init; }
}

/// <summary>The signed-in user together with their licences.</summary>
public sealed record AccountSummary
{
    public required User User { get; init; }
    /// <summary>
    /// The licences come inline with the user, so a single call fills the account view.
    /// </summary>
    public required IReadOnlyList<License> Licenses { get; init; }
}

/// <summary>A license item (mirrors the web app's Key shape).</summary>
public sealed record License
{
    public required string Id { get; init; }
    public required string Type { get; init; }
    public required int Seats { get; init; }
    /// <summary>
    /// Counts the seats already taken out of Seats.
    /// </summary>
    public required int SeatsUsed { get; init; }
    public required string Status { get; init; }
    public required DateTimeOffset ValidFrom { get; init; }
    public required DateTimeOffset ValidUntil { get; init; }
    /// <summary>True if THIS device is in the key's activated set (drives the offline-streak UI).</summary>
    public required bool ActivatedByThisDevice { get; init; }
}

/// <summary>Paginated licence list from <c>GET /me/licenses?cursor=</c>.</summary>
public sealed record LicensePage
{
    public required IReadOnlyList<License> Items { get; init; }
    /// <summary>
    /// Null when there are no further pages; otherwise pass it back as the cursor query value to
    /// fetch the next page.
    /// </summary>
    public string? NextCursor { get; init; }
}

public sealed record GrantTrialRequest
{
    public required string DeviceFingerprint { get; init; }
}

public sealed record ActivateRequest
{
    public required string DeviceFingerprint { get; init; }
    public required string Name { get; init; }
    public required string Os { get; init; }
    /// <summary>
    /// Optional, unlike Os; may be left null.
    /// </summary>
    public string? OsVersion { get; init; }
    public string? AppVersion { get; init; }
}

public sealed record ActivateResponse
{
    public required string DeviceId { get; init; }
    /// <summary>
    /// The licence document arrives signed, so it has to stay unaltered after it is received.
    /// </summary>
    public required LicenseDocument LicenseDocument { get; init; }
}
