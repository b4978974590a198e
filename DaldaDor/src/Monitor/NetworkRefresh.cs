namespace DaldaDor.Monitor;

/// Pure decisions for the event-driven network observation. Callers pass in the clock values;
/// nothing here reads a clock of its own.
///
/// Freshness: an event-triggered refresh fires once the last event has settled for Debounce.
/// The fallbacks below are the backstop for events the monitor cannot see.
public static class NetworkRefreshPolicy {
    public static readonly TimeSpan Debounce = TimeSpan.FromSeconds(1);
    public static readonly TimeSpan ObservedFallback = TimeSpan.FromSeconds(10);
    public static readonly TimeSpan IdleFallback = TimeSpan.FromSeconds(60);

    public static bool IsDue(DateTimeOffset now, DateTimeOffset? lastRefresh,
                             DateTimeOffset? lastChangeEvent, bool observed) {
        if (lastRefresh is not { } last) return true; // Never refreshed.

        var fallback = observed ? ObservedFallback : IdleFallback;
        // With observed set, the fallback is 10 seconds; without it, 60 seconds. Either one forces
        // a refresh even when no event arrived.
        if (now - last >= fallback) return true;

        // An event since the last refresh, settled for the debounce window: this is the trigger.
        return lastChangeEvent is { } change
               && change >= last
               && now - change >= Debounce;
    }

    /// While unobserved, the Wi-Fi read is limited to this interval. An observer needs a live
    /// reading, and a fresh driver (no read yet, or null = unknown adapter state) does too.
    public static readonly TimeSpan WifiIdleInterval = TimeSpan.FromSeconds(60);

    public static bool WifiReadDue(bool? hasWifiAdapter, bool observed,
                                   DateTimeOffset? lastRead, DateTimeOffset now) {
        // Only a known absent adapter skips the read; null (unknown) still reads.
        if (hasWifiAdapter is false) return false; // No Wi-Fi adapter: nothing to read.
        // An observer always gets a read, on every call, regardless of the interval.
        if (lastRead is not { } read || observed) return true;
        return now - read >= WifiIdleInterval;
    }

    /// The adapter list is rebuilt when never built, when flagged, or after this fallback.
    public static readonly TimeSpan AdapterListFallback = TimeSpan.FromSeconds(60);

    public static bool AdapterListStale(DateTimeOffset now, DateTimeOffset? builtAt, bool flagged) =>
        builtAt is not { } built || flagged || now - built >= AdapterListFallback;
}

/// The observation refcount: Begin reports the first observer, End the last one leaving.
/// An unmatched End at zero returns false and never goes negative.
public sealed class ObservationCounter {
    private int _count;

    public int Count => Volatile.Read(ref _count);
    public bool IsObserved => Count > 0;

    /// True on the 0 to 1 edge.
    public bool Begin() => Interlocked.Increment(ref _count) == 1;

    /// True on the 1 to 0 edge; false at 0.
    public bool End() {
        for (;;) {
            var count = Volatile.Read(ref _count);
            // Checking before the swap keeps an extra End from pushing the count below zero.
            if (count <= 0) return false;
            // If another thread changed the count between the read and the swap, the loop retries
            // with the new value.
            if (Interlocked.CompareExchange(ref _count, count - 1, count) == count) return count == 1;
        }
    }
}
