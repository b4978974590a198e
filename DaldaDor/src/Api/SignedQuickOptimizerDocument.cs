namespace DaldaDor.Api;

/// <summary>
/// All seven properties are required, so an object initializer must set each one. Records compare
/// by value, including the list reference.
/// </summary>
public sealed record SignedQuickOptimizerDocument
{
    public required int SchemaVersion { get; init; }
    public required string DeviceId { get; init; }
    public required DateTimeOffset IssuedAt { get; init; }
    public required QuickOptimizerParameters Parameters { get; init; }
    public required IReadOnlyList<string> SkippedFields { get; init; }
    public required string Encoded { get; init; }
    public required string KeyId { get; init; }
}
