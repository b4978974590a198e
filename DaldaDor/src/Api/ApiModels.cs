using System.Text.Json;
using System.Text.Json.Serialization;

namespace DaldaDor.Api;

/// <summary>License record issued for a device.</summary>
public sealed record LicenseDocument
{
    /// <summary>
    /// Every property marked required must be set in an object initializer; when deserialized with
    /// System.Text.Json, a missing required property fails the read instead of leaving a default.
    /// </summary>
    public required int V { get; init; }
    public required string LicenseId { get; init; }
    public required string DeviceId { get; init; }
    public required string User { get; init; }
    public required string Plan { get; init; }
    public required int Seats { get; init; }
    public required IReadOnlyList<string> Entitlements { get; init; }
    public required DateTimeOffset IssuedAt { get; init; }
    public required DateTimeOffset ExpiresAt { get; init; }
    public required DateTimeOffset LicenseValidUntil { get; init; }
    public required string Encoded { get; init; }
    /// <summary>
    /// Optional, so a response without it still deserializes and this stays null.
    /// </summary>
    public string? KeyId { get; init; }
}

/// <summary>Trial eligibility check result.</summary>
public sealed record TrialEligibility
{
    public required bool EverHadTrialOrLite { get; init; }
    public string? OtherAccountNotice { get; init; }
}

/// <summary>Quick Optimizer top-level options response.</summary>
public sealed record QuickOptimizerOptions
{
    public required IReadOnlyList<QuickOptimizerConnectionTypeOption> ConnectionTypes { get; init; }
    public required IReadOnlyList<QuickOptimizerModeOption> OptimizationModes { get; init; }
    public string? SuggestedConnectionType { get; init; }
    /// <summary>
    /// Nullable so that "no suggestion" stays distinct from a suggestion of false.
    /// </summary>
    public bool? SuggestedPppoe { get; init; }
}

/// <summary>Connection type (ISP) option for Quick Optimizer.</summary>
public sealed record QuickOptimizerConnectionTypeOption
{
    /// <summary>
    /// Value is what goes into QuickOptimizerRequest.ConnectionType; Label and Description are
    /// display text.
    /// </summary>
    public required string Value { get; init; }
    public required string Label { get; init; }
    public required string Description { get; init; }
    public required int Mtu { get; init; }
}

/// <summary>Optimization mode option for Quick Optimizer.</summary>
public sealed record QuickOptimizerModeOption
{
    /// <summary>
    /// This int is what goes into QuickOptimizerRequest.Mode.
    /// </summary>
    public required int Value { get; init; }
    public required string Label { get; init; }
}

/// <summary>Request structure for applying Quick Optimizer settings.</summary>
public sealed record QuickOptimizerRequest
{
    public required string ConnectionType { get; init; }
    public required bool Pppoe { get; init; }
    public required int Mode { get; init; }
    public required string DeviceId { get; init; }
    /// <summary>
    /// Left null when no MTU was detected; the property is then left out of the request.
    /// </summary>
    public int? DetectedMtu { get; init; }
}
