using System.Security.Principal;

namespace DaldaDor.Elevation;

/// <summary>Runs the elevated restore of the original settings.</summary>
public interface IElevatedRestoreLauncher
{
    /// <summary>Runs the restore and returns its result.</summary>
    Task<DaldaDor.Appliers.RestoreOriginalResult> RunAsync(CancellationToken ct = default);
}
