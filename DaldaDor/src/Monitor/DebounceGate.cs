namespace DaldaDor.Monitor;

/// <summary>
/// Signals are taken as soon as they come in and are given out once they have stopped
/// coming for the given delay, so a burst of changes is handled in one pass.
/// </summary>
public sealed class DebounceGate(TimeSpan delay)
{
    /// <summary>
    /// Default until the first Signal; _pending guards every read of it.
    /// </summary>
    private DateTimeOffset _lastSignal;
    private bool _pending;

    /// <summary>Whether a signal is waiting to be given out.</summary>
    public bool IsPending => _pending;

    /// <summary>A change is in: take it together with the ones already waiting.</summary>
    public void Signal(DateTimeOffset now)
    {
        _lastSignal = now;
        _pending = true;
    }

    /// <summary>
    /// Whether there is something to give out now. On true, the whole burst is handed
    /// over once and the gate is left empty.
    /// </summary>
    public bool TryTake(DateTimeOffset now)
    {
        // Every new signal moves the wait forward: with a 2 s delay, signals at 0 s and 1.5 s are
        // released no sooner than 3.5 s.
        if (!_pending || now - _lastSignal < delay)
            return false;

        _pending = false;
        return true;
    }
}
