using Roost.Core.FileIdentity;

namespace Roost.Windows.FileIdentity;

/// <summary>
/// Finds a moved or renamed file again by its native id: first by opening the id on its volume
/// (NTFS, ReFS), then by a bounded search of its old folder and the folders around it. A file
/// that is only found in the Recycle Bin, or not at all, is gone.
/// </summary>
public sealed class WindowsFileContinuityRecovery(IFileIdentityAcquisitionService? acquisition = null) : IFileContinuityRecovery
{
    private readonly IFileIdentityAcquisitionService _acquisition = acquisition ?? new WindowsFileIdentityAcquisitionService();

    public FileIdentitySnapshot? TryRecover(FileIdentitySnapshot storedEvidence)
    {
        ArgumentNullException.ThrowIfNull(storedEvidence);
        if (!storedEvidence.Identity.NativeFileId.TryGetValue(out var nativeId))
            return null;

        if (OperatingSystem.IsWindows()
            && storedEvidence.Identity.VolumeRootPath.TryGetValue(out var volumeRoot)
            && NativeMethods.PathOfFileId(volumeRoot, nativeId.FileId) is { } currentPath
            && Verified(storedEvidence, _acquisition.Acquire(currentPath)) is { } byId)
            return byId;

        return Verified(storedEvidence, FileContinuitySearch.Find(storedEvidence, _acquisition));
    }

    private static FileIdentitySnapshot? Verified(FileIdentitySnapshot stored, FileIdentitySnapshot? found) =>
        found is not null
        && FileContinuitySearch.IsSameFile(stored, found)
        && found.Identity.NormalizedPath.TryGetValue(out var path)
        && !path.Contains(@"\$Recycle.Bin\", StringComparison.OrdinalIgnoreCase)
            ? found
            : null;
}
