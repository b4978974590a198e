namespace DaldaDor.Signing;

/// <summary>
/// A signed envelope or signing key that must not be trusted; the caller applies nothing.
/// </summary>
public sealed class SignatureVerificationException : Exception
{
    /// <summary>
    /// Carries only a message; the caller reads it as reject-and-apply-nothing.
    /// </summary>
    public SignatureVerificationException(string message)
        : base(message)
    {
    }
}
