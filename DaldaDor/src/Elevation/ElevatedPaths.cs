namespace DaldaDor.Elevation;

/// <summary>
/// Fixed locations where the Agent and the elevated task exchange the request and the results.
/// </summary>
public static class ElevatedPaths
{
    public static string ApplyRequestPath =>
        Path.Combine(AppSupport.Directory, "elevated-apply-request.json");

    /// <summary>
    /// The default data folder is used here, which may differ from a folder passed to the launcher.
    /// </summary>
    public static string ApplyResultPath => ElevatedDataFolder.Default.ApplyResultFile();

    public static string RestoreResultPath => ElevatedDataFolder.Default.RestoreResultFile();
}

/// <summary>
/// A file that could not be read safely.
/// </summary>
public sealed class UnsafeFileException : IOException
{
    public UnsafeFileException(string message) : base(message) { }
}
