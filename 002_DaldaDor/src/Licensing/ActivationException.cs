namespace DaldaDor.Licensing;

/// <summary>
/// Activation failure carrying an ActivationErrorKind.
/// </summary>
public sealed class ActivationException : Exception
{
    public ActivationErrorKind Kind { get; }
}
