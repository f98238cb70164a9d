using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace NoteRoost.Licensing;

/// <summary>Identifies the device towards the trial service, so one device gets one trial.</summary>
public interface ITrialDeviceIdentity
{
    /// <summary>A stable hash of the device, or null when the device can't be identified.</summary>
    string? GetDeviceHash();
}

/// <summary>
/// The device hash on Windows: SHA-256 (hex) of the machine's <c>MachineGuid</c>
/// (HKLM\SOFTWARE\Microsoft\Cryptography) with a product prefix, so the raw id never leaves the device.
/// Null on other systems or when the value can't be read.
/// </summary>
public sealed class WindowsTrialDeviceIdentity : ITrialDeviceIdentity
{
    private const string CryptographyKeyPath = @"SOFTWARE\Microsoft\Cryptography";
    private const string HashPrefix = "clingnote-trial-v1:";

    public string? GetDeviceHash()
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        try
        {
            // The 64-bit registry view makes a 32-bit process read the same MachineGuid instead of
            // the redirected 32-bit view.
            using var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = hive.OpenSubKey(CryptographyKeyPath);
            if (key?.GetValue("MachineGuid") is not string machineGuid || string.IsNullOrWhiteSpace(machineGuid))
            {
                return null;
            }

            // Trimming and lower-casing keep the hash stable across casing and whitespace of the
            // stored value. The prefix ties the hash to this use.
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(HashPrefix + machineGuid.Trim().ToLowerInvariant()));
            return Convert.ToHexString(hash).ToLowerInvariant();
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return null;
        }
    }
}
