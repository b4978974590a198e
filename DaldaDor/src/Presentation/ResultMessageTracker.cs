namespace DaldaDor.Presentation;

/// <summary>
/// How long a result message shows itself, and which message the app is still allowed
/// to take back. Applying an optimization and restoring the original settings each
/// leave a message on screen, but a completed action's message would otherwise just
/// sit there forever. The app clears a success after a short interval; anything else
/// stays, because the user still needs to read it. Pure, so the hiding rule is tested
/// without a timer or a window.
/// </summary>
public sealed class ResultMessageTracker
{
    /// <summary>How long a success stays on screen. Other messages never expire.</summary>
    public static readonly TimeSpan SuccessLifetime = TimeSpan.FromSeconds(6);

    /// <summary>
    /// Starts at 0 and only grows; each Show or Clear makes every earlier id stale.
    /// </summary>
    private int _current;

    /// <summary>
    /// A message is about to be shown: returns the change ID that will clear it when
    /// its lifetime runs out, and retires any clear that was still pending for an
    /// earlier message.
    /// </summary>
    public int Show()
    {
        // Show and Clear both advance the counter, so a timer holding id 3 stops matching after
        // either one runs.
        return ++_current;
    }

    /// <summary>A message was replaced by something that never expires: retire any pending clear.</summary>
    public void Clear()
    {
        _current++;
    }

    /// <summary>
    /// Whether a scheduled clear still applies to the message on screen. A newer
    /// message or a manual Clear retires it, so a fresh message is never hidden by an
    /// older timer.
    /// </summary>
    public bool IsCurrent(int id)
    {
        return id == _current;
    }

    /// <summary>
    /// How soon a just-shown message may take itself back, or null when it must wait
    /// for a newer message or a manual clear.
    /// </summary>
    public static TimeSpan? Lifetime(RestoreSeverity severity)
    {
        // Only Success expires; Warning, Error and Info stay until replaced or cleared.
        return severity == RestoreSeverity.Success ? SuccessLifetime : null;
    }
}
