using System.ComponentModel;
using System.Diagnostics;

namespace DaldaDor.Appliers;

/// <summary>Starts a program through the UAC prompt and waits for it to finish.</summary>
public sealed class UacProcessRunner : IElevatedProcessRunner
{
    /// <summary>ERROR_CANCELLED: the prompt was declined.</summary>
    private const int ErrorCancelled = 1223;

    public async Task<int?> RunAsync(string executablePath, IReadOnlyList<string> arguments, CancellationToken ct = default)
    {
        var startInfo = new ProcessStartInfo(executablePath)
        {
            UseShellExecute = true,
            Verb = "runas",
            WorkingDirectory = Path.GetDirectoryName(executablePath) ?? string.Empty,
        };
        foreach (var argument in arguments) startInfo.ArgumentList.Add(argument);

        Process? process;
        try
        {
            process = Process.Start(startInfo);
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == ErrorCancelled)
        {
            return null;
        }
        // No process object means the shell handed the start to something else; its result is unknown.
        if (process is null) return null;
        using (process)
        {
            await process.WaitForExitAsync(ct).ConfigureAwait(false);
            return process.ExitCode;
        }
    }
}
