namespace DaldaDor.Auth;

/// <summary>The device's fingerprint and operating-system facts.</summary>
public interface IDeviceInfoProvider
{
    /// <summary>
    /// Identifies this device to the licensing side.
    /// </summary>
    string Fingerprint { get; }
    string Os { get; }
    string DeviceName { get; }
    string OsVersion { get; }
}
