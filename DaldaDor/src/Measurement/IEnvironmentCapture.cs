namespace DaldaDor.Measurement;

/// <summary>Captures the adapters and Wi-Fi facts for a speed run.</summary>
public interface IEnvironmentCapture
{
    /// <summary>
    /// Null when the adapters couldn't be captured.
    /// </summary>
    IReadOnlyList<DaldaDor.Api.AdapterInfo>? CaptureAdapters();
    DaldaDor.Api.WifiInfo? CaptureWifi();
}
