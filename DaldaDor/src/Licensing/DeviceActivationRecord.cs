namespace DaldaDor.Licensing;

/// <summary>
/// Local persisted device binding. This is availability metadata; the signed
/// license document is the authority for entitlement.
/// </summary>
public sealed record DeviceActivationRecord
{
    /// <summary>
    /// Properties are serialized snake_case by DeviceActivationStore; renaming one changes its JSON
    /// key and old files lose the value.
    /// </summary>
    public required string LicenseId { get; init; }
    public required string DeviceId { get; init; }
    public required string LicenseDocumentEncoded { get; init; }
    public required DateTimeOffset ActivatedAt { get; init; }
    public required DateTimeOffset LastHeartbeatAt { get; init; }

    /// <summary>
    /// What licence this device holds, carried on the record so an OFFLINE Trial can time
    /// itself out without a server connection. Both null for records written before this
    /// field existed — the client then learns the pair from the next heartbeat or
    /// activation and persists it then.
    /// </summary>
    public string? LicenseType { get; init; }
    /// <summary>
    /// Set as a pair with LicenseType; OfflineLapse treats a null date as not lapsed.
    /// </summary>
    public DateTimeOffset? LicenseValidUntil { get; init; }
}
