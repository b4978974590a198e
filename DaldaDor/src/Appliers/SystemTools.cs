using System;
using System.IO;

namespace DaldaDor.Appliers;

/// <summary>
/// Absolute paths to the system tools the appliers launch, so a command never resolves through PATH.
/// </summary>
public static class SystemTools
{
    public static string PowerShell =>
        Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe");

    public static string Netsh => Path.Combine(Environment.SystemDirectory, "netsh.exe");

    public static string PowerShellModulePath =>
        Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "Modules");

    /// <summary>Script prefix that loads the networking modules from the system directory.</summary>
    public static string ImportSystemModules =>
        "Import-Module -Name '" + Quote(Path.Combine(PowerShellModulePath, "NetTCPIP", "NetTCPIP.psd1")) +
        "','" + Quote(Path.Combine(PowerShellModulePath, "DnsClient", "DnsClient.psd1")) +
        "' -ErrorAction Stop; ";

    /// <summary>
    /// Doubles single quotes, the only escape inside a PowerShell single-quoted string, so a path
    /// containing an apostrophe cannot end the literal.
    /// </summary>
    private static string Quote(string path) => path.Replace("'", "''");

    public static string Shutdown => Path.Combine(Environment.SystemDirectory, "shutdown.exe");
}
