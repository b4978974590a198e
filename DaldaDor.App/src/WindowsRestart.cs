/*
 * Starts the shutdown tool with restart and zero delay, without opening a console window.
 */
using System.Diagnostics;
using DaldaDor.Appliers;

namespace DaldaDor.App;

/// <summary>Restarts Windows immediately.</summary>
public static class WindowsRestart
{
    public static void Now() => Process.Start(new ProcessStartInfo(SystemTools.Shutdown, "/r /t 0") { UseShellExecute = false, CreateNoWindow = true });
}
