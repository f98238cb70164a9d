using System.Runtime.InteropServices;

namespace NoteRoost.Services;

/// <summary>
/// Tells how this copy was installed. A Microsoft Store (MSIX) install has a package identity and gets its
/// updates from the Store, so the direct updater stays out of its way.
/// </summary>
public sealed class InstallationChannelService(Func<bool> isStoreManaged)
{
    /// <summary>
    /// GetCurrentPackageFullName returns 15700 (no package) when the process has no package
    /// identity. Any other result, including buffer-too-small, means packaged.
    /// </summary>
    private const int AppModelErrorNoPackage = 15700;
    /// <summary>
    /// Detection runs once and its result is reused.
    /// </summary>
    private readonly Lazy<bool> _isStoreManaged = new(isStoreManaged);

    /// <summary>Detects the channel from the process's MSIX package identity.</summary>
    public InstallationChannelService() : this(HasPackageIdentity) { }

    public bool IsStoreManaged => _isStoreManaged.Value;

    private static bool HasPackageIdentity()
    {
        // The API exists from Windows 8 (6.2); earlier versions have no packaged apps.
        if (!OperatingSystem.IsWindowsVersionAtLeast(6, 2)) return false;
        var length = 0;
        // Zero length and no buffer only ask whether a package exists; the name itself is not
        // read.
        return GetCurrentPackageFullName(ref length, IntPtr.Zero) != AppModelErrorNoPackage;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetCurrentPackageFullName(ref int packageFullNameLength, IntPtr packageFullName);
}
