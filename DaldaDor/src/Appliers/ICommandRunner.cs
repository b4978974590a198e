namespace DaldaDor.Appliers;

/// <summary>A finished command: its exit code and what it printed.</summary>
public sealed record CommandResult(int ExitCode, string Stdout, string ErrorText)
{
    /// <summary>Exit code zero is success.</summary>
    public bool Success => ExitCode == 0;
}

/// <summary>Runs a command with its arguments and returns its result.</summary>
public interface ICommandRunner
{
    /// <summary>
    /// Running with no arguments is allowed through an empty list.
    /// </summary>
    Task<CommandResult> RunAsync(string path, IReadOnlyList<string> arguments, CancellationToken ct = default);

    /// <summary>
    /// Runs a script in the system's Windows PowerShell with the networking modules loaded from the
    /// system directory first, so no cmdlet resolves through the user's module path.
    /// </summary>
    Task<CommandResult> RunPowerShellAsync(string script, CancellationToken ct = default) =>
        RunAsync(SystemTools.PowerShell,
            ["-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-Command", SystemTools.ImportSystemModules + script], ct);
}
