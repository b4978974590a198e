namespace DaldaDor.Appliers;

/// <summary>Runs a command with its arguments and returns its result.</summary>
public interface ICommandRunner
{
    /// <summary>
    /// Running with no arguments is allowed through an empty list.
    /// </summary>
    Task<CommandResult> RunAsync(string path, IReadOnlyList<string> arguments, CancellationToken ct = default);
}
