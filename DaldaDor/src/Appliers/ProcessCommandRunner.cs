using System.Diagnostics;

namespace DaldaDor.Appliers;

/// <summary>
/// Runs a real process with a structured argument list (never through a shell) and collects its exit
/// code and output.
/// </summary>
public sealed class ProcessCommandRunner : ICommandRunner
{
    /// <summary>A netsh or PowerShell call that has not finished by then is stuck, not slow.</summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(60);

    public async Task<CommandResult> RunAsync(string path, IReadOnlyList<string> arguments, CancellationToken ct = default)
    {
        var startInfo = new ProcessStartInfo(path)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // Each argument is quoted by the runtime on its own, so an adapter name with spaces stays one
        // argument.
        foreach (var argument in arguments) startInfo.ArgumentList.Add(argument);

        using var process = Process.Start(startInfo) ?? throw new ApplierException($"could not start {path}");
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(Timeout);
        try
        {
            // Both streams are drained while waiting, so a full pipe can't stall the process.
            var stdout = process.StandardOutput.ReadToEndAsync(limit.Token);
            var stderr = process.StandardError.ReadToEndAsync(limit.Token);
            await process.WaitForExitAsync(limit.Token).ConfigureAwait(false);
            return new CommandResult(process.ExitCode, await stdout.ConfigureAwait(false), await stderr.ConfigureAwait(false));
        }
        catch (OperationCanceledException)
        {
            try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            // The caller's own cancellation stays a cancellation; the time limit is a failure.
            ct.ThrowIfCancellationRequested();
            throw new ApplierException($"{Path.GetFileName(path)} did not finish within {Timeout.TotalSeconds} s");
        }
    }
}
