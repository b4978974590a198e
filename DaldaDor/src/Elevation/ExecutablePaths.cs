namespace DaldaDor.Elevation;

/// <summary>
/// Extracts and normalizes executable paths so that two spellings of the same path compare equal.
/// </summary>
public static class ExecutablePaths
{
    /// <summary>
    /// The executable part of a command line. A quoted path is the quoted string; an
    /// <i>unquoted</i> one is cut at the first <c>.exe</c> that ends the string or is followed by
    /// white space. Otherwise the whole trimmed text is returned.
    /// </summary>
    public static string ExtractExecutable(string commandLine)
    {
        var trimmed = commandLine?.Trim();
        if (string.IsNullOrEmpty(trimmed))
            return null;

        // A quoted path may contain spaces, so the closing quote ends it rather than the first
        // .exe. With no closing quote, the rest of the string is taken.
        if (trimmed[0] == '"')
        {
            var close = trimmed.IndexOf('"', 1);
            var quoted = close < 0 ? trimmed[1..] : trimmed.Substring(1, close - 1);
            return string.IsNullOrWhiteSpace(quoted) ? null : quoted.Trim();
        }

        var index = trimmed.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        while (index >= 0)
        {
            var end = index + ".exe".Length;
            // A ".exe" inside a folder name such as "a.exe.d\b.exe" is skipped; only one followed
            // by the end of the string or white space counts.
            if (end == trimmed.Length || char.IsWhiteSpace(trimmed[end]))
                return trimmed[..end];
            index = trimmed.IndexOf(".exe", index + 1, StringComparison.OrdinalIgnoreCase);
        }
        // With no qualifying .exe, for example "cmd" or a .cmd path, the whole trimmed text stands
        // as the executable.
        return trimmed;
    }

    /// <summary>
    /// An executable path in comparable form: environment variables expanded, slashes normalized,
    /// made full where possible and a trailing separator dropped.
    /// </summary>
    public static string Normalize(string commandLineOrPath)
    {
        var path = ExtractExecutable(commandLineOrPath);
        if (path is null) return null;
        var expanded = Environment.ExpandEnvironmentVariables(path).Replace('/', '\\');
        // GetFullPath failing on an odd path is not fatal; the expanded text is compared as it is.
        try { expanded = Path.GetFullPath(expanded); } catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { }
        // This makes "C:\Dir\" and "C:\Dir" compare equal.
        return expanded.TrimEnd('\\');
    }

    public static bool Same(string a, string b)
    {
        var na = Normalize(a);
        var nb = Normalize(b);
        // Two paths that cannot be extracted never compare equal, so a missing path is never taken
        // as a match.
        return na is not null && nb is not null && string.Equals(na, nb, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Every one of <paramref name="taskActionPaths"/> is <paramref name="agentPath"/> — and there
    /// are <i>exactly</i> <paramref name="expectedTasks"/> of them. An action with no path reads as
    /// not ours.
    /// </summary>
    public static bool AllPointAt(IReadOnlyList<string> taskActionPaths, int expectedTasks, string agentPath) =>
        taskActionPaths.Count == expectedTasks && taskActionPaths.All(path => Same(path, agentPath));
}
