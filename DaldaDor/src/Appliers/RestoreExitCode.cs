namespace DaldaDor.Appliers;

/// <summary>
/// The Agent's exit code for a finished restore, for Task Scheduler's last-run result: 0 when
/// everything saved was handled, 1 when nothing could be restored because of failed or invalid
/// entries, 3 when it was only partly done. (2 is the Agent's usage error.)
/// </summary>
public static class RestoreExitCode
{
    public const int Success = 0;
    public const int Failed = 1;
    public const int Partial = 3;

    public static int For(RestoreOriginalResult result) =>
        result.Failed.Count > 0 || (result.Skipped?.Count ?? 0) > 0
            ? result.Restored.Count > 0 ? Partial : Failed
            : (result.CouldNotCheck?.Count ?? 0) > 0 ? Partial : Success;
}
