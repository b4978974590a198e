namespace DaldaDor.Presentation;

/// <summary>
/// When the Dashboard and Monitor polling loop re-reads the same data it already has. The poll
/// loop ticks every few seconds, and re-rendering a snapshot that did not change on every tick
/// slows the app down.
/// </summary>
public static class PageRefreshPolicy
{
    /// <summary>How long the pages keep a snapshot without re-reading it.</summary>
    public const int SnapshotSeconds = 30;

    /// <summary>
    /// Whether a snapshot read is due. A change always re-renders. The seconds are whole, so
    /// due means at least <see cref="SnapshotSeconds"/> have passed since the last read.
    /// </summary>
    public static bool SnapshotDue(int secondsSinceLast, bool changed)
    {
        // With a 30-second snapshot, 29 seconds unchanged skips the read and 30 triggers it; a
        // negative count is never due unless something changed.
        return changed || secondsSinceLast >= SnapshotSeconds;
    }
}
