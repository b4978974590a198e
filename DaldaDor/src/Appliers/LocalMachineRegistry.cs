using Microsoft.Win32;

namespace DaldaDor.Appliers;

/// <summary>
/// <see cref="IWindowsRegistry"/> over the real registry. DWORD only: the network tuning this touches is all DWORD, and
/// keeping the reachable types down to that keeps the reversal surface small.
/// </summary>
public sealed class LocalMachineRegistry : IWindowsRegistry
{
    /// <summary>Returns what is there, or null when the path or value is missing.</summary>
    public uint? GetDword(string path, string valueName)
    {
        using RegistryKey? key = Registry.LocalMachine.OpenSubKey(path);
        // The registry returns a DWORD as a signed int, so the cast back keeps the bit pattern: a
        // stored -1 reads as 4294967295. Any other value kind counts as missing.
        return key?.GetValue(valueName) is int value ? (uint)value : null;
    }

    /// <summary>Writes a DWORD, creating the key when it is not there.</summary>
    public void SetDword(string path, string valueName, uint value)
    {
        using RegistryKey key = Registry.LocalMachine.CreateSubKey(path, writable: true) ?? throw new ApplierException($"could not open or create HKLM\\{path}");
        // The unchecked cast stores values above int.MaxValue by their bit pattern, e.g.
        // 4294967295 is written as -1, which GetDword turns back into the same uint.
        key.SetValue(valueName, unchecked((int)value), RegistryValueKind.DWord);
    }

    /// <summary>Writes the value if the key is there. False when it is not; a key that has gone is skipped rather than
    /// re-created.</summary>
    public bool SetDwordIfKeyExists(string path, string valueName, uint value)
    {
        using RegistryKey? key = Registry.LocalMachine.OpenSubKey(path, writable: true);
        // Opened, not created, so a key that has gone stays gone and the caller learns it from
        // false.
        if (key is null)
            return false;

        key.SetValue(valueName, unchecked((int)value), RegistryValueKind.DWord);
        return true;
    }

    /// <summary>
    /// Removes one value and nothing else; a missing key or missing value is a no-op rather than an
    /// error.
    /// </summary>
    public void DeleteValue(string path, string valueName)
    {
        using RegistryKey? key = Registry.LocalMachine.OpenSubKey(path, writable: true);
        if (key is null)
            return;

        // false: no exception when the value was never there.
        key.DeleteValue(valueName, throwOnMissingValue: false);
    }
}
