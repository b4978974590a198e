namespace DaldaDor.Elevation;

/// <summary>Triggers an already-registered Scheduled Task by name.</summary>
public interface IScheduledTaskRunner
{
    /// <summary>
    /// The task has to be registered already; this method only starts it.
    /// </summary>
    void Run(string taskName);
}
