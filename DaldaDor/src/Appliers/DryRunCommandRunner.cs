using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace DaldaDor.Appliers;

/// <summary>
/// A command that succeeds and produces nothing, so a dry run never launches a process and a probe
/// that parses output never mistakes a simulation for a reading.
/// </summary>
public sealed class DryRunCommandRunner : ICommandRunner
{
    /// <summary>
    /// Exit code zero with empty output looks like a successful command that printed nothing.
    /// </summary>
    public Task<CommandResult> RunAsync(
        string path, IReadOnlyList<string> arguments, CancellationToken ct = default) =>
        Task.FromResult(new CommandResult(ExitCode: 0, Stdout: string.Empty, ErrorText: string.Empty));
}

/// <summary>
/// A registry that records intent and holds nothing. Reads return <c>null</c>, exactly like reading a
/// value that does not exist, so the appliers take their create-from-defaults path and the plan shows
/// what "Apply" would do instead of a failure. Nothing is retained between calls: a dry run that wrote
/// would change what the next command's read-back sees, and the machine it runs on.
/// </summary>
public sealed class DryRunRegistry : IWindowsRegistry
{
    public uint? GetDword(string path, string valueName) => null;

    public void SetDword(string path, string valueName, uint value)
    {
    }

    // The absent key would be created. A dry run describes what the write would do; it cannot do it.
    public bool SetDwordIfKeyExists(string path, string valueName, uint value) => true;

    public void DeleteValue(string path, string valueName)
    {
    }
}
