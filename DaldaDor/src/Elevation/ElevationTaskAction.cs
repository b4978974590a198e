namespace DaldaDor.Elevation;

/// <summary>
/// Builds the scheduled tasks' Program/Arguments and checks them when the tasks are inspected.
/// The program is <c>cmd.exe</c> in the system directory, which runs the launcher script next to
/// the Agent with the Agent's arguments, each of them quoted. Values that could break out of that
/// literal command line are refused.
/// </summary>
public static class ElevationTaskAction
{
    /// <summary>
    /// Name of the launcher wrapper next to the Agent. It is what the scheduled task's <c>/c</c>
    /// line runs.
    /// </summary>
    public const string LauncherFileName = "DaldaDor.Agent.Launcher.cmd";

    /// <summary>The launcher script beside the given Agent executable.</summary>
    public static string LauncherPath(string agentExecutablePath) =>
        Path.Combine(Path.GetDirectoryName(agentExecutablePath) ?? string.Empty, LauncherFileName);

    /// <summary>The one binary the elevated command line runs: <c>cmd.exe</c> in the given system directory.</summary>
    public static string ProgramPath(string systemDirectory) =>
        Path.Combine(systemDirectory, "cmd.exe");

    /// <summary>
    /// The argument string up to the Agent's own arguments:
    /// <c>/d /s /c ""&lt;launcher .cmd&gt;" "&lt;system directory&gt;" </c>. Both paths are
    /// checked with <see cref="EnsureSafe"/> first.
    /// </summary>
    public static string ArgumentsPrefix(string agentExecutablePath, string systemDirectory)
    {
        // The launcher path is checked as built from the Agent path, since that full string is
        // what lands inside the quotes of the /c line.
        EnsureSafe(LauncherPath(agentExecutablePath), "launcher path");
        EnsureSafe(systemDirectory, "system directory");
        // With /s, cmd strips the first and the last quote of everything after /c, so the outer
        // pair opened here and closed in BuildAgentCommand wraps the quoted launcher, directory
        // and arguments intact.
        return $"/d /s /c \"\"{LauncherPath(agentExecutablePath)}\" \"{systemDirectory}\" ";
    }

    /// <summary>
    /// The (Program, Arguments) pair registered in Task Scheduler: every one of
    /// <paramref name="agentArguments"/> is checked and quoted, and a final quote closes the
    /// <c>/c</c> command.
    /// </summary>
    public static (string Program, string Arguments) BuildAgentCommand(
        string agentExecutablePath, string systemDirectory, System.Collections.Generic.IReadOnlyList<string> agentArguments)
    {
        // Every argument is checked before anything is built, so an unsafe one throws and no
        // partial command line is returned.
        foreach (var argument in agentArguments)
            EnsureSafe(argument, "Agent argument");

        // Each argument is quoted on its own; EnsureSafe has already ruled out embedded quotes, so
        // no escaping is needed. An empty list leaves agentPart empty and the result still ends
        // with the closing quote.
        var agentPart = string.Join(' ',
            agentArguments.Select(argument => "\"" + argument + "\""));
        // The trailing quote pairs with the extra opening quote from ArgumentsPrefix.
        return (ProgramPath(systemDirectory), ArgumentsPrefix(agentExecutablePath, systemDirectory) + agentPart + "\"");
    }

    /// <summary>Shape of <see cref="BuildAgentCommand"/> for a command with an optional request path.</summary>
    public static (string Program, string Arguments) Build(
        string agentExecutablePath, string systemDirectory, string command, string requestPath) =>
        BuildAgentCommand(agentExecutablePath, systemDirectory,
            requestPath is null ? new[] { command } : new[] { command, requestPath });

    /// <summary>
    /// Whether an existing task action is ours: our <c>cmd.exe</c> (a path-normalized match)
    /// <i>and</i> arguments that start with the launcher prefix for our Agent.
    /// </summary>
    public static bool Matches(string actionProgram, string actionArguments, string agentExecutablePath, string systemDirectory) =>
        ExecutablePaths.Same(actionProgram, ProgramPath(systemDirectory)) &&
        actionArguments is not null &&
        actionArguments.StartsWith(ArgumentsPrefix(agentExecutablePath, systemDirectory), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Refuses values that would change the meaning of the literal command line: empty ones, those
    /// with a quote, a percent sign or a control character, and those ending in a separator.
    /// </summary>
    public static void EnsureSafe(string value, string what)
    {
        // A trailing separator would sit right before a closing quote, and cmd would read a
        // backslash there as escaping it. A percent sign would be expanded by cmd, and a quote or
        // control character would end or split the literal.
        var unsafeForTaskAction = string.IsNullOrWhiteSpace(value)
            || value.Any(c => c is '"' or '%' || char.IsControl(c))
            || value.EndsWith(Path.DirectorySeparatorChar) || value.EndsWith(Path.AltDirectorySeparatorChar);
        if (unsafeForTaskAction)
            throw new ArgumentException($"The {what} \"{value}\" cannot be used in the elevated command line (it contains a quote, a percent sign, a control character or ends with a backslash).");
    }
}
