using Microsoft.Win32.TaskScheduler;

namespace DaldaDor.Elevation;

/// <summary>
/// Registers, checks and removes the two on-demand tasks that run the Agent elevated: one for the
/// apply operation (with the request path as its argument) and one for the restore operation
/// (without an argument).
/// </summary>
public sealed class ScheduledTaskElevationSetup
{
    public const string ApplyTaskName = "DaldaDorApply";
    public const string RestoreTaskName = "DaldaDorRestore";

    /// <summary>The logon type both tasks are registered with.</summary>
    public const TaskLogonType HiddenLogonType = TaskLogonType.S4U;

    /// <summary>The Agent binary these tasks launch.</summary>
    public static string CurrentAgentPath =>
        Path.Combine(AppContext.BaseDirectory, "DaldaDor.Agent.exe");

    /// <summary>True when both tasks exist with the expected logon type and run level and point
    /// at our Agent through the launcher.</summary>
    public bool IsConfigured() => IsConfigured(CurrentAgentPath);

    /// <summary>
    /// Only S4U with the Highest run level counts as running in the background; any other
    /// combination means the tasks need to be registered again.
    /// </summary>
    public static bool IsRunInBackground(TaskLogonType logonType, TaskRunLevel runLevel)
        => logonType == HiddenLogonType && runLevel == TaskRunLevel.Highest;

    /// <summary>Consistency against a <i>specific</i> executable path.</summary>
    public bool IsConfigured(string agentExecutablePath)
    {
        using var service = TaskService.Instance;
        var definitions = new[] { ApplyTaskName, RestoreTaskName }
            .Select(name => service.FindTask(name, searchAllFolders: true)?.Definition)
            .ToList();
        var actions = definitions
            .Select(definition => definition?.Actions.OfType<ExecAction>().FirstOrDefault())
            .ToList();

        // Both tasks must exist. If only one does, the whole setup reports as not configured.
        if (definitions.Any(definition => definition is null
            || !IsRunInBackground(definition.Principal.LogonType, definition.Principal.RunLevel)))
            return false;

        // A folder that is not admin-only fails the check, because a writable Agent folder would
        // let its launcher be swapped.
        if (TrustedFolder.FindProblems(agentExecutablePath, false).Count > 0)
            return false;
        if (!File.Exists(ElevationTaskAction.LauncherPath(agentExecutablePath)))
            return false;

        // Each task's first ExecAction must be cmd.exe running our launcher. Only the prefix is
        // compared, so the apply task's request argument is allowed.
        return actions.All(action => action is not null
            && ElevationTaskAction.Matches(action.Path, action.Arguments, agentExecutablePath, Environment.SystemDirectory));
    }

    /// <remarks>
    /// Must run with administrator rights. Refuses when the launcher is missing next to the Agent
    /// and, unless <paramref name="requireTrustedFolder"/> is false, first has the Agent's folder
    /// made admin-only. With <paramref name="startup"/>, the apply task also reruns the last request
    /// when the machine starts.
    /// </remarks>
    public void Register(string agentExecutablePath, bool requireTrustedFolder = true, bool startup = false)
    {
        if (!File.Exists(ElevationTaskAction.LauncherPath(agentExecutablePath)))
            throw new FileNotFoundException(
                "DaldaDor.Agent.Launcher.cmd is missing next to the Agent; the elevated helper cannot be set up safely without it.",
                ElevationTaskAction.LauncherPath(agentExecutablePath));

        // This runs before registering, so the tasks never point into a folder that others can
        // write.
        if (requireTrustedFolder)
            TrustedFolder.EnsureAdminOnly(agentExecutablePath, true);

        using var service = TaskService.Instance;
        // Registering under an existing name replaces that task, so running this again updates
        // both tasks.
        RegisterOne(service, ApplyTaskName, agentExecutablePath, "apply", ElevatedPaths.ApplyRequestPath, startup);
        RegisterOne(service, RestoreTaskName, agentExecutablePath, "restore", null, false);
    }

    private static void RegisterOne(
        TaskService taskService,
        string taskName,
        string agentExecutablePath,
        string command,
        string requestPath,
        bool startup)
    {
        var definition = taskService.NewTask();
        definition.RegistrationInfo.Description =
            "DaldaDor elevated helper — " + command + (startup ? " (run on demand and when the machine starts)" : " (run on demand only, never scheduled)");
        // The delay lets the adapters come up before the request's MTU is applied to one of them.
        if (startup)
            definition.Triggers.Add(new BootTrigger { Delay = TimeSpan.FromMinutes(1) });
        definition.Principal.RunLevel = TaskRunLevel.Highest;
        // S4U runs the task as this account without a stored password and without a visible
        // window, so the account that registers the tasks is the one that runs them.
        definition.Principal.UserId = System.Security.Principal.WindowsIdentity.GetCurrent().Name;
        definition.Principal.LogonType = HiddenLogonType;
        // A new run stops one that is still going, so a stuck helper never blocks the next
        // request.
        definition.Settings.MultipleInstances = TaskInstancesPolicy.StopExisting;
        // The 5 min limit is well above the launcher's 60 s wait; a run that outlasts the wait is
        // still cut off here.
        definition.Settings.ExecutionTimeLimit = TimeSpan.FromMinutes(5);
        definition.Settings.DisallowStartIfOnBatteries = false;
        definition.Settings.StopIfGoingOnBatteries = false;
        var (program, arguments) = ElevationTaskAction.Build(agentExecutablePath, Environment.SystemDirectory, command, requestPath);
        // The working directory is the Agent's folder, where the launcher lives.
        definition.Actions.Add(new ExecAction(program, arguments, Path.GetDirectoryName(agentExecutablePath)));
        taskService.RootFolder.RegisterTaskDefinition(taskName, definition);
    }

    /// <summary>Remove the tasks (uninstall). Idempotent.</summary>
    public void Unregister()
    {
        using var service = TaskService.Instance;
        service.RootFolder.DeleteTask(ApplyTaskName, exceptionOnNotExists: false);
        service.RootFolder.DeleteTask(RestoreTaskName, exceptionOnNotExists: false);
    }
}
