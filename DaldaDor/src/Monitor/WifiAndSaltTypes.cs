namespace DaldaDor.Monitor;

/// <summary>Runs netsh and returns its output.</summary>
public interface INetshRunner
{
    /// <summary>
    /// Returns the whole output as one string for the caller to parse.
    /// </summary>
    Task<string> RunAsync(CancellationToken cancellationToken);
}

/// <summary>Reads the currently associated Wi-Fi's details, with or without its SSID.</summary>
public interface IWifiInfoReader
{
    /// <summary>
    /// Passing false leaves the SSID out of the result; null means no Wi-Fi is associated.
    /// </summary>
    Task<WifiDetails?> ReadAsync(bool includeSsid, CancellationToken cancellationToken);
}

/// <summary>Returns this installation's salt, creating it on first use.</summary>
public interface IInstallSaltStore
{
    /// <summary>
    /// Returns the same salt on later calls once it has been created.
    /// </summary>
    byte[] GetOrCreate();
}

public enum SignalQuality { Weak, Fair, Good, Excellent }
