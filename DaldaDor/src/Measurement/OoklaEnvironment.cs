/*
 * A DNS latency benchmark contract, plus enums naming throughput phases and server error codes.
 */
namespace DaldaDor.Measurement;

/// <summary>Measures DNS lookup latencies in milliseconds.</summary>
public interface IDnsBenchmark
{
    Task<IReadOnlyDictionary<string, double>> MeasureLatenciesMsAsync(CancellationToken ct = default);
}

public enum OoklaErrorCode { InvalidServerUrl, NoServersAvailable, ServerUnreachable }

public enum ThroughputPhase { Download, Upload }
