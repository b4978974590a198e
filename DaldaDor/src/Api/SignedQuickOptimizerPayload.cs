namespace DaldaDor.Api;

/// <summary>
/// The signed payload.
/// </summary>
public sealed record SignedQuickOptimizerPayload
{
    /// <summary>
    /// Bumped when the payload shape changes, so a reader can reject a version it does not
    /// understand.
    /// </summary>
    public required int SchemaVersion { get; init; }

    /// <summary>
    /// Names the single device these settings were issued for.
    /// </summary>
    public required string DeviceId { get; init; }

    public required DateTimeOffset IssuedAt { get; init; }

    public required QuickOptimizerParameters Parameters { get; init; }

    /// <summary>
    /// Parameters field names the server could not represent.
    /// </summary>
    public required IReadOnlyList<string> SkippedFields { get; init; }
}
