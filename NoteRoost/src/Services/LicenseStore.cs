using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace NoteRoost.Services;

/// <summary>
/// The local license/trial record: which install this is, when its trial started, its Pro lease, and
/// the trusted-clock watermark.
/// </summary>
public sealed record LicenseRecord
{
    /// <summary>The schema version this build writes and understands.</summary>
    public const int CurrentSchemaVersion = 1;

    /// <summary>
    /// The initializer also applies when the JSON omits this field, so such a record is read as the
    /// current version.
    /// </summary>
    public int SchemaVersion { get; init; } = CurrentSchemaVersion;

    /// <summary>Stable per-install identifier.</summary>
    public required Guid DeviceId { get; init; }

    /// <summary>Non-null once the user has explicitly started the trial.</summary>
    public DateTimeOffset? TrialStartedUtc { get; init; }

    /// <summary>The stored Pro lease, if any.</summary>
    public string? ProLease { get; init; }

    /// <summary>The newest trusted-clock watermark observed for this record.</summary>
    public DateTimeOffset? LastObservedUtc { get; init; }
}

/// <summary>
/// Durable storage for the <see cref="LicenseRecord"/>. The record is serialized as JSON and encrypted
/// with the platform's current-user DPAPI protection
/// (<see cref="ProtectedData"/>, scope <see cref="DataProtectionScope.CurrentUser"/>).
/// </summary>
public sealed class DpapiLicenseStore : ILicenseStore
{
    private readonly string _filePath;
    private readonly LocalDiagnosticLog? _log;

    public DpapiLicenseStore(string dataDirectory, LocalDiagnosticLog? log = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataDirectory);
        _filePath = Path.Combine(dataDirectory, "license", "license.dat");
        _log = log;
    }

    /// <summary>Reads the record. Any failure — missing file, bad DPAPI ciphertext (account/machine
    /// change), unparseable JSON, or an unrecognised schema version — returns <c>null</c> rather than
    /// throwing.</summary>
    public LicenseRecord? Load()
    {
        try
        {
            if (!File.Exists(_filePath))
            {
                return null;
            }

            // CurrentUser scope means only the same user account can decrypt. The null entropy
            // must match the null passed in Save.
            LicenseRecord? record = JsonSerializer.Deserialize<LicenseRecord>(
                ProtectedData.Unprotect(File.ReadAllBytes(_filePath), null, DataProtectionScope.CurrentUser));
            // A record from any other schema version reads as absent rather than being
            // misinterpreted.
            return record is not null && record.SchemaVersion == LicenseRecord.CurrentSchemaVersion
                ? record
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException
                                       or JsonException or FormatException)
        {
            _log?.Write("ClingNote license/trial state could not be read; this install is being treated as Free. No note data is affected.",
                ex);
            return null;
        }
    }

    /// <summary>Writes the record, replacing any existing copy via a temporary file.</summary>
    public void Save(LicenseRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        string? dir = Path.GetDirectoryName(_filePath);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        byte[] protectedBytes = ProtectedData.Protect(
            JsonSerializer.SerializeToUtf8Bytes(record),
            null,
            DataProtectionScope.CurrentUser);
        // Writing to a side file and then renaming means a failed or interrupted write leaves the
        // previous license.dat intact. A leftover .tmp is simply overwritten by the next save.
        string tempLicensePath = _filePath + ".tmp";
        File.WriteAllBytes(tempLicensePath, protectedBytes);
        File.Move(tempLicensePath, _filePath, overwrite: true);
    }
}

/// <summary>Reads the system clock as UTC. Testable seam: <see cref="DateTimeOffset.UtcNow"/> directly
/// would be hard to substitute in tests.</summary>
public sealed class SystemLicenseClock : ILicenseClock
{
    public static readonly SystemLicenseClock Instance = new();

    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
}

/// <summary>
/// <see cref="Stopwatch"/>-backed monotonic clock: elapsed time since this instance was created.
/// </summary>
public sealed class RealMonotonicClock : IMonotonicClock
{
    /// <summary>
    /// Started at construction, so Elapsed counts from creation and is unaffected by changes to the
    /// wall clock.
    /// </summary>
    private readonly Stopwatch _stopwatch = Stopwatch.StartNew();

    public TimeSpan Elapsed => _stopwatch.Elapsed;
}
