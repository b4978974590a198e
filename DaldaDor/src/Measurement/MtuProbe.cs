using System.Net.NetworkInformation;

namespace DaldaDor.Measurement;

/// <summary>What a path-MTU probe found: the path MTU when <see cref="Available"/>, otherwise the reason.</summary>
public sealed record MtuProbeResult(bool Available, int? PathMtu, string? Reason);

/// <summary>
/// Finds the largest packet that reaches a host unfragmented: ICMP echoes with Don't Fragment set,
/// halving the payload range until the largest size that still answers is known. The path MTU is
/// that payload plus the IP and ICMP header bytes.
/// </summary>
public sealed class MtuProbe
{
    /// <summary>The IPv4 minimum MTU; a path that can't carry it is not measured.</summary>
    private const int MinMtu = 576;

    private readonly Func<string, int, CancellationToken, Task<bool>> _sendEcho;

    /// <param name="sendEcho">Sends one Don't-Fragment echo with the given payload size and says
    /// whether it came back; a real ICMP echo when null.</param>
    public MtuProbe(Func<string, int, CancellationToken, Task<bool>>? sendEcho = null) =>
        _sendEcho = sendEcho ?? SendEchoAsync;

    public async Task<MtuProbeResult> ProbeAsync(string host, int headerBytes, int maxPayload, CancellationToken ct)
    {
        try
        {
            // The smallest payload must answer first, otherwise the host is unreachable and a
            // silence would read as a tiny MTU.
            int low = MinMtu - headerBytes;
            if (!await PassesAsync(host, low, ct).ConfigureAwait(false))
                return new MtuProbeResult(false, null, "no reply from " + host);
            if (await PassesAsync(host, maxPayload, ct).ConfigureAwait(false))
                return new MtuProbeResult(true, maxPayload + headerBytes, null);

            // low always answers and high never does, so the search ends on the largest answering size.
            int high = maxPayload;
            while (high - low > 1)
            {
                int mid = low + (high - low) / 2;
                if (await PassesAsync(host, mid, ct).ConfigureAwait(false)) low = mid;
                else high = mid;
            }
            return new MtuProbeResult(true, low + headerBytes, null);
        }
        catch (Exception ex) when (ex is PingException or InvalidOperationException)
        {
            return new MtuProbeResult(false, null, ex.InnerException?.Message ?? ex.Message);
        }
    }

    /// <summary>A lost echo is tried once more, so one dropped packet doesn't shrink the result.</summary>
    private async Task<bool> PassesAsync(string host, int payload, CancellationToken ct) =>
        await _sendEcho(host, payload, ct).ConfigureAwait(false)
        || await _sendEcho(host, payload, ct).ConfigureAwait(false);

    private static async Task<bool> SendEchoAsync(string host, int payload, CancellationToken ct)
    {
        using var ping = new Ping();
        var reply = await ping.SendPingAsync(host, TimeSpan.FromSeconds(1), new byte[payload],
            new PingOptions(64, dontFragment: true), ct).ConfigureAwait(false);
        return reply.Status == IPStatus.Success;
    }
}
