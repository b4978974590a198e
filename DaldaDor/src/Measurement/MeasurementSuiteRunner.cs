using DaldaDor.Api;

namespace DaldaDor.Measurement;

/// <summary>
/// One speed run: the server, idle latency, download with the latency under load, then upload,
/// reported live through the callbacks and returned as a <see cref="MeasurementReport"/>.
/// </summary>
public sealed class MeasurementSuiteRunner
{
    /// <summary>Pause between the round trips timed while the download runs.</summary>
    private static readonly TimeSpan LoadedProbeInterval = TimeSpan.FromMilliseconds(250);

    private readonly IThroughputMeasuring _tester;
    private readonly LatencyProbe _latencyProbe;

    public MeasurementSuiteRunner(IThroughputMeasuring tester, LatencyProbe latencyProbe)
    {
        _tester = tester;
        _latencyProbe = latencyProbe;
    }

    public async Task<MeasurementReport> RunAsync(string deviceId, string? os, string? osVersion, string appVersion,
        Action<string> progress, Action<string> serverInfoProgress,
        Action<ThroughputPhase, ThroughputSample> onSample,
        Action<double?, double?> liveRttProgress,
        Action<double?, double?> liveRpmProgress,
        Action<double?> liveUploadMbps, CancellationToken ct)
    {
        progress("Finding a server...");
        serverInfoProgress(await _tester.DescribeServerAsync().ConfigureAwait(false));
        ct.ThrowIfCancellationRequested();

        progress("Measuring latency...");
        // The tester's own server is timed first. When it has no probe or nothing answered, the
        // fallback probe stands in, and the same source then times the latency under load, so
        // idle and loaded figures are comparable.
        var idle = await _tester.MeasureServerLatencyAsync(ct: ct).ConfigureAwait(false);
        var testerProbes = idle is not null;
        idle ??= await _latencyProbe.MeasureAsync(ct: ct).ConfigureAwait(false);
        liveRttProgress(idle?.MedianMs, idle?.JitterMs);

        progress("Measuring download...");
        var loadedSamples = new List<double>();
        var download = await UnderLoadAsync(
            _tester.MeasureDownloadMbpsAsync(s => onSample(ThroughputPhase.Download, s), ct),
            testerProbes, loadedSamples, ct).ConfigureAwait(false);
        var loaded = LatencyStatistics.Summarize(loadedSamples);
        liveRpmProgress(download, loaded?.MedianMs);

        progress("Measuring upload...");
        var upload = await _tester.MeasureUploadMbpsAsync(s => onSample(ThroughputPhase.Upload, s), ct).ConfigureAwait(false);
        liveUploadMbps(upload);

        return new MeasurementReport
        {
            DeviceId = deviceId,
            Os = os ?? "windows",
            OsVersion = osVersion,
            AppVersion = appVersion,
            Metrics = new MeasurementMetrics
            {
                DownloadMbps = download,
                UploadMbps = upload,
                IdleRttMs = idle?.MedianMs ?? 0,
                // Without samples under load there is no responsiveness result (Rpm stays null)
                // and the idle figure stands in for the loaded one.
                LoadedRttMs = loaded?.MedianMs ?? idle?.MedianMs ?? 0,
                Rpm = loaded is null ? null : ResponsivenessCalculator.Rpm(loaded.MedianMs),
                JitterMs = idle?.JitterMs,
            },
        };
    }

    /// <summary>
    /// Awaits <paramref name="phase"/> while timing round trips into <paramref name="samples"/>;
    /// the probing stops with the phase, and a round trip cut off then is dropped.
    /// </summary>
    private async Task<double> UnderLoadAsync(Task<double> phase, bool testerProbes, List<double> samples, CancellationToken ct)
    {
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var probing = Task.Run(async () =>
        {
            try
            {
                while (!stop.IsCancellationRequested)
                {
                    var ms = testerProbes
                        ? (await _tester.MeasureServerLatencyAsync(1, stop.Token).ConfigureAwait(false))?.MedianMs
                        : await _latencyProbe.MeasureOnceAsync(stop.Token).ConfigureAwait(false);
                    if (ms is double value) samples.Add(value);
                    await Task.Delay(LoadedProbeInterval, stop.Token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
                // The phase ended.
            }
        });
        try
        {
            return await phase.ConfigureAwait(false);
        }
        finally
        {
            // The list is read only after the probing task has finished with it.
            stop.Cancel();
            await probing.ConfigureAwait(false);
        }
    }
}
