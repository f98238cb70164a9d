using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace Roost.Core.FileIdentity;

/// <summary>
/// Everything known about one file at one moment: where it is and what it natively is,
/// how to recognise it, and how the evidence was acquired.
/// </summary>
public sealed record FileIdentitySnapshot(
    FileLocatorEvidence Identity,
    FileRecognitionMetadata Recognition,
    FileAcquisitionMetadata Acquisition);

/// <summary>Where a file is and which native file it is.</summary>
public sealed record FileLocatorEvidence(
    FileEvidence<string> NormalizedPath,
    FileEvidence<string> VolumeRootPath,
    FileEvidence<ulong> VolumeSerialNumber,
    FileEvidence<NativeFileId> NativeFileId);

/// <summary>Facts that help recognise a file again: its name, size and last write time.</summary>
public sealed record FileRecognitionMetadata(
    FileEvidence<string> FileName,
    FileEvidence<long> Size,
    FileEvidence<DateTimeOffset> LastWriteUtc);

/// <summary>How and where the evidence was acquired.</summary>
public sealed record FileAcquisitionMetadata(
    FileEvidence<string> RequestedPath,
    FileEvidence<FileExistenceState> Existence,
    FileEvidence<string> FileSystemName,
    FileEvidence<FileLocationKind> LocationKind,
    FileSystemCapabilities Capabilities,
    DateTimeOffset AcquiredUtc);

/// <summary>What the file system holding the file can do for identity tracking.</summary>
public sealed record FileSystemCapabilities(
    FileCapabilityState NativeFileIds,
    FileCapabilityState OpenByFileId,
    FileCapabilityState FinalPathResolution,
    FileCapabilityState ChangeJournal,
    FileCapabilityState VolumeInformation);

/// <summary>The volume serial number plus the 128-bit file id that NTFS/ReFS give a file.</summary>
public readonly record struct NativeFileId(ulong VolumeSerialNumber, UInt128 FileId)
{
    /// <summary>
    /// Both parts are zero-padded to fixed width (16 and 32 hex digits), so two ids give the same
    /// string only when both the serial and the file id are equal. For example, serial 0x1A prints
    /// as 000000000000001A.
    /// </summary>
    public override string ToString() => $"{VolumeSerialNumber:X16}:{FileId:X32}";
}

public enum FileEvidenceState
{
    Present = 0,
    Unavailable = 1,
    Failed = 2
}

/// <summary>
/// One piece of evidence: a value when present, otherwise why it is missing
/// (<see cref="FileEvidenceState.Unavailable"/>: the location does not offer it;
/// <see cref="FileEvidenceState.Failed"/>: reading it went wrong).
/// </summary>
public sealed record FileEvidence<T>(FileEvidenceState State, T? Value = default, string? Detail = null)
{
    public static FileEvidence<T> Present(T value) => new(FileEvidenceState.Present, value);

    public static FileEvidence<T> Unavailable(string detail) => new(FileEvidenceState.Unavailable, default, detail);

    public static FileEvidence<T> Failed(string detail) => new(FileEvidenceState.Failed, default, detail);

    /// <summary>
    /// This is derived from State and Value, so it is left out of JSON. It is rebuilt from those
    /// two fields after a round trip.
    /// </summary>
    [JsonIgnore]
    public bool IsPresent => State == FileEvidenceState.Present && Value is not null;

    public bool TryGetValue([MaybeNullWhen(false)] out T value)
    {
        // On false, value is the default of T, so callers must test the return value rather than
        // the value.
        value = IsPresent ? Value! : default;
        return IsPresent;
    }
}

public enum FileCapabilityState
{
    Unknown = 0,
    Supported = 1,
    Unsupported = 2,
    Failed = 3
}

public enum FileExistenceState
{
    Unknown = 0,
    Exists = 1,
    Missing = 2
}

public enum FileLocationKind
{
    Unknown = 0,
    Local = 1,
    Removable = 2,
    Network = 3
}
