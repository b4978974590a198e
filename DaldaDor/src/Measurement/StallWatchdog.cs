using System.Diagnostics;

namespace DaldaDor.Measurement;

/// <summary>
/// Per-request watchdog used by <see cref="ThroughputTester"/>.
/// </summary>
internal static class StallWatchdog
{
    /// <summary>Internal poll cadence, hard-coded at 500 ms.</summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// Watchdog loop: polls every <see cref="PollInterval"/>; cancels <paramref name="requestCts"/>
    /// when EITHER <c>maxDuration</c> is exceeded OR <c>clock.SinceLastActivity</c> exceeds
    /// <c>stallTimeout</c>. Returns without cancelling when <paramref name="stop"/> is signalled.
    /// </summary>
    public static async Task RunAsync(ActivityClock clock, long phaseStartTimestamp,
        TimeSpan maxDuration, TimeSpan stallTimeout,
        CancellationTokenSource requestCts, CancellationToken stop)
    {
        // Runs until the stop signal arrives or one of the two limits fires; each limit cancels
        // the request at most once.
        while (true)
        {
            // A cancelled stop token ends the loop quietly; the request token is left untouched.
            try { await Task.Delay(PollInterval, stop).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }

            // maxDuration is measured from phase start, not request start, so later requests get
            // less time; stall time is measured per request.
            if (Stopwatch.GetElapsedTime(phaseStartTimestamp) >= maxDuration
                || clock.SinceLastActivity > stallTimeout)
            {
                // Cancels only this request's source, and the request code treats that as a normal
                // end.
                requestCts.Cancel();
                return;
            }
        }
    }

    /// <summary>
    /// Cooperative watchdog shutdown: signal + await the watchdog's poll-loop completion.
    /// </summary>
    public static async Task StopAsync(CancellationTokenSource stopSignal, Task watchdog)
    {
        // Signal first, then await, so the loop is gone before the caller disposes its token
        // sources.
        stopSignal.Cancel();
        await watchdog.ConfigureAwait(false);
    }
}
