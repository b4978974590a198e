using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace DaldaDor.Auth;

/// <summary>
/// Windows implementation of <see cref="IDeviceInfoProvider"/>.  Reads the
/// MachineGuid registry value and hashes it (SHA-256, hex-encoded, lower-case)
/// to form the device fingerprint.  Falls back to a fixed sentinel if the
/// registry key is missing (never seen in practice, but defends against
/// minimal Windows SKUs).
/// </summary>
public sealed class DeviceInfoProvider : IDeviceInfoProvider
{
    public string Os => "windows";

    public string DeviceName => Environment.MachineName;

    public string OsVersion => Environment.OSVersion.Version.ToString();

    public string Fingerprint
    {
        get
        {
            // The device grant needs a stable, opaque identifier for this
            // Windows install.  ``Environment.MachineName`` is too easy to
            // collide (renamed devices, lab fleets), and ``WindowsIdentity``
            // is tied to the user account.  The MachineGuid registry value
            // is the canonical answer that Windows Update and other vendor
            // telemetry uses; we hash it once so the wire format does not
            // carry the raw GUID and so the fingerprint is a stable length.
            string source = MachineGuid() ?? "unknown-machine-guid";
            // Hashing MachineGuid gives a fingerprint that is always 64 lower-case hex characters,
            // whatever the raw value's length; every install missing the value shares one
            // fingerprint, that of the fallback text.
            byte[] bytes = Encoding.UTF8.GetBytes(source);
            byte[] hash  = SHA256.HashData(bytes);
            return Convert.ToHexStringLower(hash);
        }
    }

    /// <summary>
    /// Returns null when the key or value is absent, is not a string, or is blank, so the caller
    /// falls back instead of hashing whitespace.
    /// </summary>
    private static string? MachineGuid()
    {
        // RegistryView.Registry64 reads from the canonical 64-bit hive on both
        // x64 and ARM64 Windows.
        using var hive = RegistryKey.OpenBaseKey(
            RegistryHive.LocalMachine, RegistryView.Registry64);
        // Disposing both keys releases the registry handles even when the value lookup returns
        // early.
        using var key = hive.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        if (key?.GetValue("MachineGuid") is string raw && !string.IsNullOrWhiteSpace(raw))
            return raw;
        return null;
    }
}
