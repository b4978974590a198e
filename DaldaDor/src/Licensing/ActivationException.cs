/*
 * Exception carrying an ActivationErrorKind, with that kind also named in its message.
 */
namespace DaldaDor.Licensing;

public sealed class ActivationException : Exception
{
    public ActivationException(ActivationErrorKind kind) : base($"Device activation failed: {kind}.") => Kind = kind;

    public ActivationErrorKind Kind { get; }
}
