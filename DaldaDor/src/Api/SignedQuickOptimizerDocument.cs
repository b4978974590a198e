/*
 * Immutable record that pairs a parameter set with its device, issue time, schema version, key
 * identifier, skipped field names and encoded form; every member is required.
 */
namespace DaldaDor.Api;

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
