namespace DaldaDor.Licensing;

/// <summary>Machine-local store of the device's activation record.</summary>
public interface IDeviceActivationStore
{
    /// <summary>
    /// Null when the device has not been activated.
    /// </summary>
    DeviceActivationRecord? Load();
    void Save(DeviceActivationRecord record);
    void Clear();
}

/// <summary>Why an activation could not be completed.</summary>
public enum ActivationErrorKind { NeedsLicenseSelection, LicenseExpired, DeviceBlocked }
