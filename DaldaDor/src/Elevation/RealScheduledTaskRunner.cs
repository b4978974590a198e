using Microsoft.Win32.TaskScheduler;

namespace DaldaDor.Elevation;

/// <summary>Starts a registered scheduled task through Task Scheduler.</summary>
public sealed class RealScheduledTaskRunner : IScheduledTaskRunner
{
    public void Run(string taskName)
    {
        // The second FindTask argument searches every task folder, the same way the setup checks
        // for it.
        using var service = TaskService.Instance;
        var task = service.FindTask(taskName, true)
            ?? throw new InvalidOperationException("scheduled task \"" + taskName + "\" is not registered yet — elevation setup hasn't run");
        // Run is given no arguments; the task's registered action line supplies everything.
        task.Run(Array.Empty<string>());
    }
}
