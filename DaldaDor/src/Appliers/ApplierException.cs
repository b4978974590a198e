namespace DaldaDor.Appliers;

/// <summary>
/// A failure an applier raises. The message is safe to surface.
/// </summary>
public sealed class ApplierException(string message) : Exception(message);
