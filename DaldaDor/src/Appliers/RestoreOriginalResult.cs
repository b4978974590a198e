namespace DaldaDor.Appliers;

/// <param name="ChangedSinceCount">number of entries whose live value no longer matches what the optimizer set.</param>
/// <param name="CouldNotCheck">labels whose live value could not be read this run.</param>
/// <param name="NotRun">true when the revert was not attempted this run.</param>
/// <param name="PostTransaction">true when the failure was reported by the launcher around the elevated run (it could not
/// be started, did not answer in time, or its answer could not be trusted), not by the restore itself.</param>
public sealed record RestoreOriginalResult(IReadOnlyList<string> Restored, IReadOnlyList<FailedRestore> Failed,
    bool RestartRecommended = false, IReadOnlyList<SkippedRestore>? Skipped = null,
    int ChangedSinceCount = 0, IReadOnlyList<string>? CouldNotCheck = null, bool NotRun = false, bool PostTransaction = false)
{
    /// <summary>Nothing was restored, failed, skipped, changed or left unchecked.</summary>
    public bool NothingSaved => Restored.Count == 0 && Failed.Count == 0 && (Skipped?.Count ?? 0) == 0 && ChangedSinceCount == 0
        && (CouldNotCheck?.Count ?? 0) == 0;
}

/// <summary>
/// Label is the same kind of text as the entries in Restored and CouldNotCheck.
/// </summary>
public sealed record FailedRestore(string Label, string Reason);
/// <summary>
/// Keyed by mechanism rather than label, since a skip covers the whole mechanism.
/// </summary>
public sealed record SkippedRestore(string MechanismId, string Reason);
