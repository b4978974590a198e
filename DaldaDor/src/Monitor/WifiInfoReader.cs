using System.Diagnostics;
using System.IO;

namespace DaldaDor.Monitor;

/// <summary>
/// One point-in-time reading of the wireless link.
/// </summary>
public sealed record WifiDetails
{
    public int? SignalPercent { get; init; }

    public double? RssiDbm { get; init; }

    public int? Channel { get; init; }

    public string? Band { get; init; }

    public string? RadioType { get; init; }

    public double? ReceiveMbps { get; init; }

    public double? TransmitMbps { get; init; }

    /// <summary>
    /// The network name, filled only when it was asked for.
    /// </summary>
    public string? Ssid { get; init; }
}

/// <summary>
/// Runs "netsh wlan show interfaces" from the system directory with a 5 s timeout
/// and returns its output, killing the process on timeout. Null when the process
/// could not be run or timed out.
/// </summary>
public sealed class NetshProcessRunner : INetshRunner
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);

    public async Task<string?> RunAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Using the full system-directory path starts that netsh.exe rather than whichever
            // copy the search path finds first.
            using var process = new Process
            {
                StartInfo = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "netsh.exe"), "wlan show interfaces")
                {
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                },
            };
            process.Start();
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The linked source ends both the read and the wait at whichever comes first: the
            // caller's cancellation or the 5 s limit.
            cts.CancelAfter(Timeout);
            try
            {
                // Reading all output before waiting for exit avoids a stall when the process
                // blocks on a full output pipe.
                string output = await process.StandardOutput.ReadToEndAsync(cts.Token).ConfigureAwait(false);
                await process.WaitForExitAsync(cts.Token).ConfigureAwait(false);
                return output;
            }
            catch (Exception)
            {
                try
                {
                    if (!process.HasExited)
                    {
                        // Killing the process tree ensures a timed-out or cancelled run leaves no
                        // netsh process behind.
                        process.Kill(entireProcessTree: true);
                    }
                }
                catch (Exception)
                {
                    // Already exited, or never started: nothing to kill.
                }
                // Rethrowing after the kill lets the outer handler turn every failure into a null
                // reading.
                throw;
            }
        }
        catch (Exception)
        {
            // Timeout, unreadable output, process could not start, or the caller's
            // cancellation: no reading this round.
            return null;
        }
    }
}

/// <summary>
/// Reads the active wireless link by running netsh and parsing its output.
/// </summary>
public sealed class NetshWifiInfoReader : IWifiInfoReader
{
    private readonly INetshRunner _runner;

    public NetshWifiInfoReader(INetshRunner? runner = null)
    {
        _runner = runner ?? new NetshProcessRunner();
    }

    public async Task<WifiDetails?> ReadAsync(bool includeSsid, CancellationToken cancellationToken)
    {
        string? output = await _runner.RunAsync(cancellationToken).ConfigureAwait(false);
        // A failed or timed-out run returns null and is never parsed, so callers see "no reading"
        // rather than empty details.
        return output is null ? null : NetshWlanParser.Parse(output, includeSsid);
    }
}
