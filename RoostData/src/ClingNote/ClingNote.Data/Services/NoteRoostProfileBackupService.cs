/*
 * Makes portable backups of a data profile and replaces the active profile from a chosen archive
 * in two phases. Manual, automatic and safety archives are all written by
 * _portableBackups.CreateAsync into Backups, Backups/Automatic and Backups/Safety.
 * StageRestoreAsync checks an archive by restoring it into a temporary directory, takes a safety
 * backup of the current profile and then copies the archive to restore-pending.nrbackup.
 * ApplyPendingRestoreAsync later consumes that file. It first undoes any swap left half-done by an
 * earlier run, then restores the archive into a staging directory. It records a transaction marker
 * and moves noteroost.db, assets and recovery out to a rollback directory before moving the staged
 * copies in. On failure it moves the originals back and renames the pending archive to a
 * Failed-Restore file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Roost.Data.Services;

/// <summary>
/// Result returned after a validated restore is staged for the next startup.
/// </summary>
public sealed record NoteRoostRestoreStageResult(
    string PendingBackupPath,
    string SafetyBackupPath);

/// <summary>Result returned after a pending backup replaces the active database.</summary>
public sealed record NoteRoostProfileRestoreResult(
    string DatabasePath,
    int AssetCount);

/// <summary>
/// Holds no state besides the backup engine and the absolute data directory, so every path below is
/// derived again from those two on each access.
/// </summary>
public sealed class NoteRoostProfileBackupService
{
    public const string BackupDirectoryName = "Backups";
    public const string BackupExtension = ".nrbackup";
    public const string AutomaticDirectoryName = "Automatic";
    public const string SafetyDirectoryName = "Safety";
    private const string PendingRestoreFileName = "restore-pending.nrbackup";
    private const string AssetsDirectoryName = "assets";
    private const string RecoveryDirectoryName = "recovery";
    private const string RestoreTransactionFileName = ".restore-transaction.json";
    private readonly NoteRoostBackupService _portableBackups;
    private readonly string _dataDirectory;

    /// <summary>
    /// Called with a step label such as "after-old-assets" at each stage of the swap and rollback
    /// when set. An exception thrown from it sends ApplyPendingRestoreAsync down its rollback path
    /// from exactly that point.
    /// </summary>
    internal static Action<string>? RestoreSwapTestHook;

    public NoteRoostProfileBackupService(
        NoteRoostBackupService portableBackups,
        string dataDirectory)
    {
        _portableBackups = portableBackups
            ?? throw new ArgumentNullException(nameof(portableBackups));

        ArgumentException.ThrowIfNullOrWhiteSpace(dataDirectory);
        // Stored as an absolute path, so the prefix check in RecoverInterruptedRestoreAsync
        // compares it with other absolute paths.
        _dataDirectory = Path.GetFullPath(dataDirectory);
    }

    /// <summary>Gets the user-visible directory that stores portable backups.</summary>
    public string BackupDirectory => Path.Combine(
        _dataDirectory,
        BackupDirectoryName);

    /// <summary>Gets the pending archive applied at the next startup.</summary>
    public string PendingRestorePath => Path.Combine(
        _dataDirectory,
        PendingRestoreFileName);

    /// <summary>
    /// Lives in the data directory root beside the database. Its presence alone makes the next
    /// ApplyPendingRestoreAsync call run recovery first.
    /// </summary>
    internal string RestoreTransactionPath => Path.Combine(
        _dataDirectory,
        RestoreTransactionFileName);

    /// <summary>Gets the automatic startup-backup directory.</summary>
    public string AutomaticBackupDirectory => Path.Combine(
        BackupDirectory,
        AutomaticDirectoryName);

    /// <summary>Gets the safety backup directory.</summary>
    public string SafetyBackupDirectory => Path.Combine(
        BackupDirectory,
        SafetyDirectoryName);

    /// <summary>
    /// Writes a validated portable backup of the active data profile.
    /// The caller must not replace the active profile while this task runs.
    /// </summary>
    public async Task<string> CreateBackupAsync(
        CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(BackupDirectory);
        // Local time to the millisecond plus the first 8 of the 32 hex digits of a new GUID, so
        // two backups made in the same millisecond still get distinct names.
        var destinationPath = Path.Combine(
            BackupDirectory,
            $"ClingNote-{DateTimeOffset.Now:yyyyMMdd-HHmmss-fff}-" +
            Guid.NewGuid().ToString("N")[..8] + BackupExtension);

        // Returns whatever path string CreateAsync yields rather than destinationPath.
        return await _portableBackups.CreateAsync(
            destinationPath,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Writes one manually restorable automatic local backup without deleting the
    /// previous automatic archives.
    /// </summary>
    public async Task<string> CreateAutomaticBackupAsync(
        DateTimeOffset now,
        CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(AutomaticBackupDirectory);

        var destinationPath = Path.Combine(
            AutomaticBackupDirectory,
            $"ClingNote-Auto-{now.ToLocalTime():yyyyMMdd-HHmmss-fff}-" +
            Guid.NewGuid().ToString("N")[..8] + BackupExtension);

        return await _portableBackups.CreateAsync(
            destinationPath,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Picks the automatic archive with the newest last-write time and returns that time with a
    /// zero offset. Returns null when the directory is missing or holds no matching file.
    /// </summary>
    public DateTimeOffset? GetLatestAutomaticBackupUtc()
    {
        var latest = EnumerateAutomaticBackups()
            .OrderByDescending(static file => file.LastWriteTimeUtc)
            .FirstOrDefault();

        return latest is null
            ? null
            : new DateTimeOffset(latest.LastWriteTimeUtc, TimeSpan.Zero);
    }

    /// <summary>
    /// Removes automatic archives older than the supplied UTC cutoff.
    /// Manual, safety, and pending archives are never touched.
    /// </summary>
    public int PruneExpiredAutomaticBackups(DateTimeOffset cutoffUtc)
    {
        var deleted = 0;
        // Both sides are compared in UTC, and the comparison is strict, so an archive written
        // exactly at the cutoff is kept.
        foreach (var file in EnumerateAutomaticBackups()
                     .Where(file => file.LastWriteTimeUtc < cutoffUtc.UtcDateTime))
        {
            // A file that cannot be deleted is skipped and not counted, so the returned number is
            // only the files actually removed.
            try
            {
                file.Delete();
                deleted++;
            }
            catch (IOException)
            {
                // A current system handle should not block future backup creation.
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        return deleted;
    }

    /// <summary>
    /// Returns existing automatic backups, oldest first, without deleting any file.
    /// </summary>
    public IReadOnlyList<FileInfo> ListAutomaticBackups()
    {
        // Materialised into an array so callers can enumerate it repeatedly without touching the
        // directory again.
        return EnumerateAutomaticBackups()
            .OrderBy(static file => file.LastWriteTimeUtc)
            .ToArray();
    }

    /// <summary>
    /// Estimates enough temporary space for the profile copy, integrity check,
    /// asset verification, and a safety archive no larger than the previous one.
    /// </summary>
    public long EstimateAutomaticBackupBytes(long safetyMarginBytes)
    {
        // Sums the sizes of all files under the data directory, at any depth, or 0 when the
        // directory does not exist.
        var activeBytes = Directory.Exists(_dataDirectory)
            ? Directory.EnumerateFiles(_dataDirectory, "*", SearchOption.AllDirectories)
                .Where(file =>
                {
                    // Drops any path with a Backups segment, ignoring case, so existing archives
                    // are not counted as profile data. For example, a file at
                    // data\Backups\x.nrbackup is left out.
                    return !file.Contains(
                        Path.DirectorySeparatorChar + BackupDirectoryName +
                        Path.DirectorySeparatorChar,
                        StringComparison.OrdinalIgnoreCase);
                })
                .Sum(file => new FileInfo(file).Length)
            : 0L;

        // Size of the largest automatic archive. DefaultIfEmpty makes this 0 when there are none,
        // instead of Max throwing.
        var retainedSafetyBytes = EnumerateAutomaticBackups()
            .Select(static file => file.Length)
            .DefaultIfEmpty()
            .Max();

        // Adds the margin to the larger of the two sizes, with the margin raised to at least 1.
        // For example, active 500, largest archive 300 and margin 0 gives 501. The checked block
        // throws OverflowException rather than wrapping.
        return checked(Math.Max(activeBytes, retainedSafetyBytes) +
            Math.Max(safetyMarginBytes, 1));
    }

    /// <summary>
    /// Returns an empty sequence when the Automatic directory is missing. Otherwise it returns only
    /// top-level files matching the automatic name pattern.
    /// </summary>
    private IEnumerable<FileInfo> EnumerateAutomaticBackups()
    {
        if (!Directory.Exists(AutomaticBackupDirectory))
        {
            return Array.Empty<FileInfo>();
        }

        return new DirectoryInfo(AutomaticBackupDirectory)
            .EnumerateFiles("ClingNote-Auto-*.nrbackup", SearchOption.TopDirectoryOnly);
    }

    public DateTimeOffset? GetLatestBackupUtc()
    {
        if (!Directory.Exists(BackupDirectory))
        {
            return null;
        }

        // Looks only at the top level of Backups, so it sees manual and Failed-Restore archives
        // but not those in the Automatic or Safety subdirectories.
        var latest = new DirectoryInfo(BackupDirectory)
            .EnumerateFiles("*.nrbackup", SearchOption.TopDirectoryOnly)
            .OrderByDescending(file => file.LastWriteTimeUtc)
            .FirstOrDefault();

        return latest is null
            ? null
            : new DateTimeOffset(latest.LastWriteTimeUtc, TimeSpan.Zero);
    }

    public async Task<NoteRoostRestoreStageResult> StageRestoreAsync(
        string backupPath,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(backupPath);
        // The full path is used both for the existence check and for the later copy, so a relative
        // argument resolves against the current directory once.
        var source = Path.GetFullPath(backupPath);
        if (!File.Exists(source))
        {
            throw new FileNotFoundException(
                "The selected ClingNote backup could not be found.",
                source);
        }

        // A fresh GUID-named directory under the system temp path, so concurrent validations do
        // not share files.
        var validationDirectory = Path.Combine(
            Path.GetTempPath(),
            "NoteRoost-restore-validation-" + Guid.NewGuid().ToString("N"));

        // If the archive fails to restore, the exception propagates from here before any safety
        // backup or pending file is written. The finally block still removes the partial
        // validation output.
        try
        {
            await _portableBackups.RestoreToIsolatedDirectoryAsync(
                source,
                validationDirectory,
                cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            DeleteDirectoryIfPresent(validationDirectory);
        }

        // A backup of the current profile is taken only after validation succeeds and before the
        // pending file is placed. The returned path lets the caller undo the restore manually.
        Directory.CreateDirectory(SafetyBackupDirectory);
        var safetyBackupPath = await _portableBackups.CreateAsync(
            Path.Combine(
                SafetyBackupDirectory,
                "Pre-Restore-" +
                    $"{DateTimeOffset.Now:yyyyMMdd-HHmmss-fff}-" +
                    Guid.NewGuid().ToString("N")[..8] + BackupExtension),
            cancellationToken).ConfigureAwait(false);

        Directory.CreateDirectory(_dataDirectory);
        // The temporary copy sits beside the pending path with a unique suffix. The final move
        // then stays within one directory.
        var temporaryPending = PendingRestorePath + "." +
            Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.Copy(source, temporaryPending, overwrite: false);
            // The pending path only receives the file once the copy has finished. Overwrite
            // replaces any archive staged earlier, so the last staged restore wins.
            File.Move(temporaryPending, PendingRestorePath, overwrite: true);
        }
        finally
        {
            // Removes the temporary copy if the copy or the move failed partway. After a
            // successful move it no longer exists.
            if (File.Exists(temporaryPending))
            {
                File.Delete(temporaryPending);
            }
        }

        return new NoteRoostRestoreStageResult(
            PendingRestorePath,
            safetyBackupPath);
    }

    /// <summary>
    /// Returns null when nothing is pending. Otherwise it returns the active database path and the
    /// asset count reported by verification.
    /// </summary>
    public async Task<NoteRoostProfileRestoreResult?> ApplyPendingRestoreAsync(
        CancellationToken cancellationToken = default)
    {
        // Runs first so a swap interrupted by a crash is rolled back before a new restore starts.
        await RecoverInterruptedRestoreAsync(cancellationToken).ConfigureAwait(false);

        if (!File.Exists(PendingRestorePath))
        {
            return null;
        }

        Directory.CreateDirectory(_dataDirectory);
        // One operation id ties the staging and rollback directories together. Both sit inside the
        // data directory, which keeps the moves on the same volume and satisfies the prefix check
        // used by recovery.
        var operationId = Guid.NewGuid().ToString("N");
        var stagingDirectory = Path.Combine(
            _dataDirectory,
            ".restore-staging-" + operationId);
        var rollbackDirectory = Path.Combine(
            _dataDirectory,
            ".restore-rollback-" + operationId);

        NoteRoostRestoreVerification verification;
        // If the pending archive fails to restore into staging, it is renamed to a Failed-Restore
        // file so it is not retried. The active profile has not been touched at this point.
        try
        {
            verification = await _portableBackups.RestoreToIsolatedDirectoryAsync(
                PendingRestorePath,
                stagingDirectory,
                cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            PreserveFailedPendingArchive();
            throw;
        }

        Directory.CreateDirectory(rollbackDirectory);

        var activeDatabase = Path.Combine(_dataDirectory, "noteroost.db");
        var activeAssets = Path.Combine(_dataDirectory, AssetsDirectoryName);
        var activeRecovery = Path.Combine(_dataDirectory, RecoveryDirectoryName);
        var stagedDatabase = Path.Combine(stagingDirectory, "noteroost.db");
        var stagedAssets = Path.Combine(stagingDirectory, AssetsDirectoryName);
        var rollbackDatabase = Path.Combine(rollbackDirectory, "noteroost.db");
        var rollbackAssets = Path.Combine(rollbackDirectory, AssetsDirectoryName);
        var rollbackRecovery = Path.Combine(
            rollbackDirectory,
            RecoveryDirectoryName);

        // Each flag records one completed move, so rollback undoes exactly the steps that happened
        // and no others.
        var oldDatabaseMoved = false;
        var oldAssetsMoved = false;
        var oldRecoveryMoved = false;
        var newDatabaseMoved = false;
        var newAssetsMoved = false;
        var newRecoveryMoved = false;
        // The marker is written before any active file is moved. A crash during the swap therefore
        // leaves enough on disk for RecoverInterruptedRestoreAsync to move the originals back.
        await WriteRestoreTransactionAsync(
            rollbackDirectory,
            stagingDirectory,
            cancellationToken).ConfigureAwait(false);

        try
        {
            // Empties the SQLite connection pool so pooled connections release the database file
            // before it is moved.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            RestoreSwapTestHook?.Invoke("before-active-mutation");

            // The old database, assets and recovery folder are each moved to the rollback
            // directory only if present. A first-run profile with none of them still proceeds.
            if (File.Exists(activeDatabase))
            {
                File.Move(activeDatabase, rollbackDatabase);
                oldDatabaseMoved = true;
                RestoreSwapTestHook?.Invoke("after-old-database");
            }

            if (Directory.Exists(activeAssets))
            {
                Directory.Move(activeAssets, rollbackAssets);
                oldAssetsMoved = true;
                RestoreSwapTestHook?.Invoke("after-old-assets");
            }

            if (Directory.Exists(activeRecovery))
            {
                Directory.Move(activeRecovery, rollbackRecovery);
                oldRecoveryMoved = true;
                RestoreSwapTestHook?.Invoke("after-old-recovery");
            }

            RestoreSwapTestHook?.Invoke("before-new-database");
            // The staged database is moved without an existence check. If it is absent, the move
            // throws and the rollback path restores the originals.
            File.Move(stagedDatabase, activeDatabase);
            newDatabaseMoved = true;
            RestoreSwapTestHook?.Invoke("after-new-database");

            // Assets and recovery are optional in the archive. When the archive has neither, the
            // profile ends up without them, because the old ones were already moved aside.
            if (Directory.Exists(stagedAssets))
            {
                Directory.Move(stagedAssets, activeAssets);
                newAssetsMoved = true;
                RestoreSwapTestHook?.Invoke("after-new-assets");
            }

            var stagedRecovery = Path.Combine(
                stagingDirectory,
                RecoveryDirectoryName);
            if (Directory.Exists(stagedRecovery))
            {
                Directory.Move(stagedRecovery, activeRecovery);
                newRecoveryMoved = true;
            }

            RestoreSwapTestHook?.Invoke("after-new-recovery");

            RestoreSwapTestHook?.Invoke("before-pending-delete");
            // Cleanup order is the pending archive, then the marker, then the rollback and staging
            // directories. The old profile is discarded only after the swap has completed.
            File.Delete(PendingRestorePath);
            DeleteRestoreTransactionMarker();
            DeleteDirectoryIfPresent(rollbackDirectory);
            DeleteDirectoryIfPresent(stagingDirectory);
            return new NoteRoostProfileRestoreResult(
                activeDatabase,
                verification.AssetCount);
        }
        catch (Exception exception)
        {
            // Set only when undoing the swap itself fails. That decides below whether the marker
            // is kept and which exception is thrown.
            Exception? rollbackException = null;

            try
            {
                Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
                RestoreSwapTestHook?.Invoke("before-rollback");

                // Newly moved items are deleted first so the original items can be moved back into
                // their now-empty places.
                if (newDatabaseMoved && File.Exists(activeDatabase))
                {
                    File.Delete(activeDatabase);
                }

                if (newAssetsMoved && Directory.Exists(activeAssets))
                {
                    Directory.Delete(activeAssets, recursive: true);
                }

                if (newRecoveryMoved && Directory.Exists(activeRecovery))
                {
                    Directory.Delete(activeRecovery, recursive: true);
                }

                if (oldDatabaseMoved && File.Exists(rollbackDatabase))
                {
                    File.Move(rollbackDatabase, activeDatabase);
                }

                if (oldAssetsMoved && Directory.Exists(rollbackAssets))
                {
                    Directory.Move(rollbackAssets, activeAssets);
                }

                if (oldRecoveryMoved && Directory.Exists(rollbackRecovery))
                {
                    Directory.Move(rollbackRecovery, activeRecovery);
                }
            }
            catch (Exception ex)
            {
                rollbackException = ex;
            }

            // The rollback directory and marker are removed only after a clean rollback. Otherwise
            // both remain, so the next call's recovery can try again to move the originals back.
            if (rollbackException == null)
            {
                DeleteDirectoryIfPresent(rollbackDirectory);
                DeleteRestoreTransactionMarker();
            }

            // Runs whether or not rollback succeeded, so the failing archive is kept as evidence
            // and is not applied again on the next start.
            PreserveFailedPendingArchive();

            if (rollbackException != null)
            {
                // Reports both the swap failure and the rollback failure together, since the
                // active profile may now be incomplete.
                throw new AggregateException(
                    "The restore failed and ClingNote could not fully roll back the active profile.",
                    exception,
                    rollbackException);
            }

            // Rethrows the original exception with its stack intact after a clean rollback.
            throw;
        }
        finally
        {
            // Runs on every path after the swap began, including success, where the staging
            // directory has already been removed.
            DeleteDirectoryIfPresent(stagingDirectory);
        }
    }

    private async Task WriteRestoreTransactionAsync(
        string rollbackDirectory,
        string stagingDirectory,
        CancellationToken cancellationToken)
    {
        // The marker is written to a fixed temporary name and then moved over the real path. The
        // marker path therefore only receives a fully written file.
        var temporaryPath = RestoreTransactionPath + ".tmp";
        try
        {
            var json = JsonSerializer.Serialize(
                new RestoreTransaction(rollbackDirectory, stagingDirectory));
            await File.WriteAllTextAsync(
                temporaryPath,
                json,
                cancellationToken).ConfigureAwait(false);
            File.Move(
                temporaryPath,
                RestoreTransactionPath,
                overwrite: true);
        }
        finally
        {
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }

    private async Task RecoverInterruptedRestoreAsync(
        CancellationToken cancellationToken)
    {
        if (!File.Exists(RestoreTransactionPath))
        {
            return;
        }

        RestoreTransaction transaction;
        try
        {
            var json = await File.ReadAllTextAsync(
                RestoreTransactionPath,
                cancellationToken).ConfigureAwait(false);
            // A file containing the JSON literal null deserialises to null and is reported the
            // same way as malformed JSON.
            transaction = JsonSerializer.Deserialize<RestoreTransaction>(json)
                ?? throw new InvalidDataException(
                    "The interrupted restore marker is invalid.");
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException(
                "The interrupted restore marker is invalid.",
                exception);
        }

        // The recorded rollback path must lie inside the data directory, compared without case.
        // The trailing separator in the prefix means that for data directory C:\data, a path under
        // C:\data-other is rejected.
        var rollbackDirectory = Path.GetFullPath(
            transaction.RollbackDirectory);
        var requiredPrefix = _dataDirectory.TrimEnd(Path.DirectorySeparatorChar) +
            Path.DirectorySeparatorChar;
        if (!rollbackDirectory.StartsWith(
                requiredPrefix,
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                "The interrupted restore marker is unsafe.");
        }

        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();

        // Each original is brought back only if it still sits in the rollback directory. Items
        // that were never moved out stay where they are.
        RestoreOriginalIfPresent(
            Path.Combine(rollbackDirectory, "noteroost.db"),
            Path.Combine(_dataDirectory, "noteroost.db"),
            isDirectory: false);
        RestoreOriginalIfPresent(
            Path.Combine(rollbackDirectory, AssetsDirectoryName),
            Path.Combine(_dataDirectory, AssetsDirectoryName),
            isDirectory: true);
        RestoreOriginalIfPresent(
            Path.Combine(rollbackDirectory, RecoveryDirectoryName),
            Path.Combine(_dataDirectory, RecoveryDirectoryName),
            isDirectory: true);

        DeleteDirectoryIfPresent(rollbackDirectory);
        DeleteDirectoryIfPresent(transaction.StagingDirectory);
        DeleteRestoreTransactionMarker();
    }

    /// <summary>
    /// Deletes whatever occupies the active path before moving the rollback copy in, because
    /// neither File.Move nor Directory.Move here replaces an existing target. Does nothing when the
    /// rollback copy is absent.
    /// </summary>
    private static void RestoreOriginalIfPresent(
        string rollbackPath,
        string activePath,
        bool isDirectory)
    {
        var sourceExists = isDirectory
            ? Directory.Exists(rollbackPath)
            : File.Exists(rollbackPath);
        if (!sourceExists)
        {
            return;
        }

        if (isDirectory)
        {
            if (Directory.Exists(activePath))
            {
                Directory.Delete(activePath, recursive: true);
            }

            Directory.Move(rollbackPath, activePath);
            return;
        }

        if (File.Exists(activePath))
        {
            File.Delete(activePath);
        }

        File.Move(rollbackPath, activePath);
    }

    /// <summary>
    /// Failure to delete is ignored. A leftover marker only makes the next start repeat recovery,
    /// which moves back only what still remains in the rollback directory.
    /// </summary>
    private void DeleteRestoreTransactionMarker()
    {
        try
        {
            if (File.Exists(RestoreTransactionPath))
            {
                File.Delete(RestoreTransactionPath);
            }
        }
        catch (IOException)
        {
            // Recovery already completed. A stale marker safely records the same state.
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Serialised as JSON into the marker file, holding the two directories recovery needs.
    /// </summary>
    private sealed record RestoreTransaction(
        string RollbackDirectory,
        string StagingDirectory);

    /// <summary>
    /// Moves the pending archive into Backups under a millisecond timestamp, replacing a same-named
    /// file. Any failure here is swallowed so the caller still sees the original error.
    /// </summary>
    private void PreserveFailedPendingArchive()
    {
        if (!File.Exists(PendingRestorePath))
        {
            return;
        }

        try
        {
            Directory.CreateDirectory(BackupDirectory);
            var failedPath = Path.Combine(
                BackupDirectory,
                $"Failed-Restore-{DateTimeOffset.Now:yyyyMMdd-HHmmss-fff}{BackupExtension}");
            File.Move(PendingRestorePath, failedPath, overwrite: true);
        }
        catch
        {
            // Never hide the original failure because evidence preservation failed.
        }
    }

    /// <summary>
    /// Removes a directory tree and ignores I/O and access errors, so cleanup never replaces the
    /// outcome of the operation that called it.
    /// </summary>
    private static void DeleteDirectoryIfPresent(string path)
    {
        if (!Directory.Exists(path))
        {
            return;
        }

        try
        {
            Directory.Delete(path, recursive: true);
        }
        catch (IOException)
        {
            // Preserve the original outcome; an operating-system scanner may
            // hold a transient handle within a temporary validation directory.
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
