using DaldaDor.Measurement;

namespace DaldaDor.Presentation;

/// <summary>
/// The Connection test indicator's four states: before the test (0), while downloading
/// (1), while uploading (2), and back at rest with a finished or interrupted test (3).
/// </summary>
public static class ProgressStepMath
{
    public const int StepCount = 4;

    /// <summary>
    /// Which state the indicator shows. Without a fixed fill, this is the progress
    /// cue: the current phase names what is running at the moment, and before the
    /// upload phase is first reported the already visible download line marks it.
    /// </summary>
    public static int StepIndex(bool isRunning, ThroughputPhase? phase, bool hasDownloadValue)
    {
        // Not running is always the final state, whether the test finished or was interrupted.
        if (!isRunning)
        {
            return 3;
        }

        // With no phase yet, a visible download value means download already ran, so the indicator
        // jumps to uploading.
        return phase switch
        {
            ThroughputPhase.Download => 1,
            ThroughputPhase.Upload => 2,
            _ => hasDownloadValue ? 2 : 0,
        };
    }
}
