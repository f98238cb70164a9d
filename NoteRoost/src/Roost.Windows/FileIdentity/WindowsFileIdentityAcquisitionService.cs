using Roost.Core.FileIdentity;

namespace Roost.Windows.FileIdentity;

/// <summary>
/// Acquires a file's identity evidence: path, size and write time through System.IO, and on
/// Windows the volume serial, the 128-bit file id, the final normalized path and the volume's
/// capabilities through the file's handle. File ids count only on file systems that can open a
/// file by id (NTFS, ReFS); elsewhere they are reported unavailable.
/// </summary>
public sealed class WindowsFileIdentityAcquisitionService : IFileIdentityAcquisitionService
{
    public FileIdentitySnapshot? Acquire(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return null;
        string fullPath;
        try
        {
            fullPath = Path.GetFullPath(path.Trim());
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return null;
        }

        var now = DateTimeOffset.UtcNow;
        var info = new FileInfo(fullPath);
        try
        {
            if (!info.Exists)
                return Missing(path, fullPath, now);
            _ = info.Length;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return Unreadable(path, fullPath, exception.Message, now);
        }

        var native = OperatingSystem.IsWindows()
            ? NativeMethods.Read(fullPath)
            : new NativeFileFacts(null, null, null, null, null, 0, FileLocationKind.Unknown, null);
        return Build(path, fullPath, info, native, now);
    }

    private static FileIdentitySnapshot Build(string requestedPath, string fullPath, FileInfo info, NativeFileFacts native, DateTimeOffset now)
    {
        var normalizedPath = native.FinalPath ?? fullPath;
        var failed = native.Failure is not null && native.FileId is null && native.FinalPath is null;
        var fileIds = native.FileId is null
            ? failed ? FileCapabilityState.Failed : FileCapabilityState.Unsupported
            : native.HasStableFileIds ? FileCapabilityState.Supported : FileCapabilityState.Unsupported;
        var nativeId = native.FileId is { } id && native.VolumeSerialNumber is { } serial && native.HasStableFileIds
            ? FileEvidence<NativeFileId>.Present(new NativeFileId(serial, id))
            : failed ? FileEvidence<NativeFileId>.Failed(native.Failure!)
            : FileEvidence<NativeFileId>.Unavailable(native.Failure ?? "No stable native file id is available here.");
        return new FileIdentitySnapshot(
            new FileLocatorEvidence(
                FileEvidence<string>.Present(normalizedPath),
                native.VolumeRoot is { } root ? FileEvidence<string>.Present(root) : FileEvidence<string>.Unavailable("No volume root."),
                native.VolumeSerialNumber is { } volume ? FileEvidence<ulong>.Present(volume) : FileEvidence<ulong>.Unavailable("No volume serial number."),
                nativeId),
            new FileRecognitionMetadata(
                FileEvidence<string>.Present(Path.GetFileName(normalizedPath)),
                FileEvidence<long>.Present(info.Length),
                FileEvidence<DateTimeOffset>.Present(new DateTimeOffset(info.LastWriteTimeUtc, TimeSpan.Zero))),
            new FileAcquisitionMetadata(
                FileEvidence<string>.Present(requestedPath),
                FileEvidence<FileExistenceState>.Present(FileExistenceState.Exists),
                native.FileSystemName is { } fileSystem ? FileEvidence<string>.Present(fileSystem) : FileEvidence<string>.Unavailable("No file system name."),
                FileEvidence<FileLocationKind>.Present(native.LocationKind),
                new FileSystemCapabilities(
                    fileIds,
                    native.HasStableFileIds ? FileCapabilityState.Supported : fileIds,
                    native.FinalPath is not null ? FileCapabilityState.Supported : failed ? FileCapabilityState.Failed : FileCapabilityState.Unsupported,
                    (native.FileSystemFlags & NativeFileFacts.SupportsUsnJournal) != 0 ? FileCapabilityState.Supported : FileCapabilityState.Unsupported,
                    native.FileSystemName is not null ? FileCapabilityState.Supported : failed ? FileCapabilityState.Failed : FileCapabilityState.Unsupported),
                now));
    }

    private static FileIdentitySnapshot Missing(string requestedPath, string fullPath, DateTimeOffset now) =>
        Absent(requestedPath, fullPath, FileExistenceState.Missing, "The file does not exist.", now);

    private static FileIdentitySnapshot Unreadable(string requestedPath, string fullPath, string detail, DateTimeOffset now) =>
        Absent(requestedPath, fullPath, FileExistenceState.Unknown, detail, now);

    private static FileIdentitySnapshot Absent(
        string requestedPath, string fullPath, FileExistenceState existence, string detail, DateTimeOffset now) =>
        new(
            new FileLocatorEvidence(
                FileEvidence<string>.Present(fullPath),
                FileEvidence<string>.Unavailable(detail),
                FileEvidence<ulong>.Unavailable(detail),
                FileEvidence<NativeFileId>.Unavailable(detail)),
            new FileRecognitionMetadata(
                FileEvidence<string>.Present(Path.GetFileName(fullPath)),
                FileEvidence<long>.Unavailable(detail),
                FileEvidence<DateTimeOffset>.Unavailable(detail)),
            new FileAcquisitionMetadata(
                FileEvidence<string>.Present(requestedPath),
                existence == FileExistenceState.Unknown
                    ? FileEvidence<FileExistenceState>.Failed(detail)
                    : FileEvidence<FileExistenceState>.Present(existence),
                FileEvidence<string>.Unavailable(detail),
                FileEvidence<FileLocationKind>.Unavailable(detail),
                new FileSystemCapabilities(
                    FileCapabilityState.Unknown, FileCapabilityState.Unknown, FileCapabilityState.Unknown,
                    FileCapabilityState.Unknown, FileCapabilityState.Unknown),
                now));
}
