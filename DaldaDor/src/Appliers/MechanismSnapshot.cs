namespace DaldaDor.Appliers;

/// <summary>
/// What a mechanism recorded about a target before changing it.
/// </summary>
public sealed record MechanismSnapshot(string MechanismId, string Target,
    DateTimeOffset CapturedAt, IReadOnlyDictionary<string, string> State)
{
    /// <summary>The values this optimizer set, recorded alongside the originals; null when they were not recorded.</summary>
    public IReadOnlyDictionary<string, string>? WrittenState { get; init; }
}
