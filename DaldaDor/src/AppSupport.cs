/*
 * Builds the app's per-user folder path under local application data.
 */
using System.IO;

namespace DaldaDor;

public static class AppSupport
{
    /// <summary>
    /// Computed on each read; the folder itself is not created here.
    /// </summary>
    public static string Directory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DaldaDor");
}
