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
}
