/*
 * Builds and restores zip backups of a note profile. Creating a backup snapshots the live database
 * with VACUUM INTO, checks that copy, gathers the asset and recovery files, and writes a JSON
 * manifest with their counts before the database and files. The zip is written to a temporary file
 * and moved onto the destination only after it is complete. Restoring reads the manifest, extracts
 * the database and only the asset and recovery entries into a chosen directory, refuses any entry
 * that resolves outside its folder, and checks the file counts and database integrity. Both
 * directions rely on one shared integrity check that also requires the notes table.
 */
using System;
using System.IO.Compression;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Roost.Data.Services;

/// <summary>
/// Serialized as the archive's manifest entry; DatabaseEntry names the zip entry holding the
/// snapshot, and the two counts are compared with the extracted files on restore.
/// </summary>
public sealed record NoteRoostBackupManifest(
    int FormatVersion,
    DateTimeOffset CreatedUtc,
    string DatabaseEntry,
    int AssetCount,
    int RecoveryCount = 0);

/// <summary>
/// Returned after a successful restore; IntegrityResult is the string from the integrity check,
/// which passes only as "ok".
/// </summary>
public sealed record NoteRoostRestoreVerification(
    string RestoredDirectory,
    string DatabasePath,
    int AssetCount,
    int RecoveryCount,
    string IntegrityResult);

/// <summary>
/// Writes and verifies portable <c>.nrbackup</c> archives: a zip holding a consistent database
/// snapshot, the managed assets, the file recovery snapshots and a manifest.
/// </summary>
public sealed class NoteRoostBackupService
{
    /// <summary>
    /// Restore accepts manifests with FormatVersion from 1 up to this value and rejects newer ones.
    /// </summary>
    private const int CurrentFormatVersion = 1;
    private const string ManifestEntryName = "manifest.json";
    private const string AssetsDirectoryName = "assets";
    private const string RecoveryDirectoryName = FileNoteRecoveryStore.DirectoryName;
    private readonly NoteRoostDatabase _database;

    public NoteRoostBackupService(NoteRoostDatabase database)
    {
        _database = database ?? throw new ArgumentNullException(nameof(database));
    }

    /// <summary>
    /// Writes a backup archive of the active profile to <paramref name="destinationPath"/> and returns its full path.
    /// The archive appears only when complete.
    /// </summary>
    public async Task<string> CreateAsync(string destinationPath, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationPath);
        var destination = Path.GetFullPath(destinationPath);
        // Both the work directory and the temporary archive get a fresh GUID, so concurrent
        // backups to the same destination do not collide.
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        var workDirectory = Path.Combine(Path.GetTempPath(), "NoteRoost-backup-" + Guid.NewGuid().ToString("N"));
        var temporaryArchive = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            Directory.CreateDirectory(workDirectory);
            var snapshot = Path.Combine(workDirectory, NoteRoostDataPaths.DatabaseFileName);
            await using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            await using (var vacuum = connection.CreateCommand())
            {
                // VACUUM INTO writes a consistent copy through the open connection, so the zip
                // never holds a half-written live database file.
                vacuum.CommandText = "VACUUM INTO $path;";
                vacuum.Parameters.AddWithValue("$path", snapshot);
                await vacuum.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }

            var integrity = await CheckIntegrityAsync(snapshot, cancellationToken).ConfigureAwait(false);
            if (!string.Equals(integrity, "ok", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException($"The database snapshot failed its integrity check: {integrity}");

            var assets = ListFiles(Path.Combine(_database.DataDirectory, AssetsDirectoryName));
            // Files ending in .tmp are left out of the recovery set because they are not finished
            // snapshots.
            var recovery = ListFiles(Path.Combine(_database.DataDirectory, RecoveryDirectoryName))
                .Where(static file => !file.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase))
                .ToArray();
            var manifest = new NoteRoostBackupManifest(
                CurrentFormatVersion,
                DateTimeOffset.UtcNow,
                NoteRoostDataPaths.DatabaseFileName,
                assets.Length,
                recovery.Length);

            // Zip writing is synchronous file I/O, so it runs on the thread pool; the manifest
            // goes first and the entry names match the prefixes restore looks for.
            await Task.Run(() =>
            {
                using var archive = ZipFile.Open(temporaryArchive, ZipArchiveMode.Create);
                using (var writer = new StreamWriter(archive.CreateEntry(ManifestEntryName).Open()))
                    writer.Write(JsonSerializer.Serialize(manifest));

                archive.CreateEntryFromFile(snapshot, manifest.DatabaseEntry);
                AddFiles(archive, _database.DataDirectory, assets, cancellationToken);
                AddFiles(archive, _database.DataDirectory, recovery, cancellationToken);
            }, cancellationToken).ConfigureAwait(false);

            // The archive appears at the destination only through this move, replacing any
            // existing file; if anything earlier throws, the finally block deletes the partial
            // temporary archive.
            File.Move(temporaryArchive, destination, overwrite: true);
            return destination;
        }
        finally
        {
            // After a successful move the temporary file no longer exists, so this only removes
            // leftovers from a failed or cancelled run; the work directory with its snapshot is
            // always removed.
            if (File.Exists(temporaryArchive))
                File.Delete(temporaryArchive);

            if (Directory.Exists(workDirectory))
                Directory.Delete(workDirectory, recursive: true);
        }
    }

    /// <summary>
    /// Extracts an archive into <paramref name="directory"/> as <c>noteroost.db</c>, <c>assets/</c> and
    /// <c>recovery/</c>, and verifies it. Throws <see cref="InvalidDataException"/> for a damaged or unsafe archive.
    /// </summary>
    public async Task<NoteRoostRestoreVerification> RestoreToIsolatedDirectoryAsync(
        string archivePath,
        string directory,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(archivePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        var root = Path.GetFullPath(directory);
        // The trailing separator keeps a sibling such as "root2" from passing a prefix test meant
        // for "root".
        var rootPrefix = Path.TrimEndingDirectorySeparator(root) + Path.DirectorySeparatorChar;
        var databasePath = Path.Combine(root, NoteRoostDataPaths.DatabaseFileName);
        Directory.CreateDirectory(root);

        var (assetCount, recoveryCount) = await Task.Run(() =>
        {
            using var archive = ZipFile.OpenRead(Path.GetFullPath(archivePath));
            var manifestEntry = archive.GetEntry(ManifestEntryName)
                ?? throw new InvalidDataException("The backup has no manifest.");
            NoteRoostBackupManifest? manifest;
            try
            {
                using var manifestStream = manifestEntry.Open();
                manifest = JsonSerializer.Deserialize<NoteRoostBackupManifest>(manifestStream);
            }
            catch (JsonException exception)
            {
                throw new InvalidDataException("The backup manifest is damaged.", exception);
            }

            if (manifest is null
                || manifest.FormatVersion is < 1 or > CurrentFormatVersion
                || string.IsNullOrWhiteSpace(manifest.DatabaseEntry))
            {
                throw new InvalidDataException("The backup manifest is invalid or from a newer version.");
            }

            var databaseEntry = archive.GetEntry(manifest.DatabaseEntry)
                ?? throw new InvalidDataException("The backup has no database.");
            // The snapshot is always written to the fixed database path, so the manifest's entry
            // name never decides where a file lands.
            databaseEntry.ExtractToFile(databasePath, overwrite: true);

            int assets = 0, recovery = 0;
            foreach (var entry in archive.Entries)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Backslashes are normalised first so archives written with either separator are
                // recognised, and directory entries ending in '/' are skipped.
                var name = entry.FullName.Replace('\\', '/');
                var isAsset = name.StartsWith(AssetsDirectoryName + "/", StringComparison.Ordinal);
                var isRecovery = name.StartsWith(RecoveryDirectoryName + "/", StringComparison.Ordinal);
                if ((!isAsset && !isRecovery) || name.EndsWith('/'))
                    continue;

                var folderPrefix = rootPrefix + (isAsset ? AssetsDirectoryName : RecoveryDirectoryName) + Path.DirectorySeparatorChar;
                // GetFullPath resolves any ".." segments before the prefix check, so an entry like
                // "assets/../../x" is rejected rather than written outside its folder.
                var target = Path.GetFullPath(Path.Combine(root, name));
                if (!target.StartsWith(folderPrefix, StringComparison.Ordinal))
                    throw new InvalidDataException($"The backup entry '{entry.FullName}' points outside its folder.");

                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // Extraction does not overwrite, so a duplicate entry name makes ExtractToFile
                // throw instead of silently replacing a file.
                entry.ExtractToFile(target, overwrite: false);
                if (isAsset)
                    assets++;
                else
                    recovery++;
            }

            // A count mismatch in either folder rejects the whole archive, even if every extracted
            // file was valid.
            if (assets != manifest.AssetCount || recovery != manifest.RecoveryCount)
                throw new InvalidDataException("The backup does not hold the files its manifest lists.");

            return (assets, recovery);
        }, cancellationToken).ConfigureAwait(false);

        // Both folders are created even when empty, so the restored layout is complete for an
        // archive with zero assets or recovery files.
        Directory.CreateDirectory(Path.Combine(root, AssetsDirectoryName));
        Directory.CreateDirectory(Path.Combine(root, RecoveryDirectoryName));

        string integrity;
        try
        {
            integrity = await CheckIntegrityAsync(databasePath, cancellationToken).ConfigureAwait(false);
        }
        catch (SqliteException exception)
        {
            throw new InvalidDataException("The backup database cannot be read.", exception);
        }

        if (!string.Equals(integrity, "ok", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"The backup database failed its integrity check: {integrity}");

        return new NoteRoostRestoreVerification(root, databasePath, assetCount, recoveryCount, integrity);
    }

    /// <summary>Runs PRAGMA integrity_check on a database file without pooling it, and checks it holds notes.</summary>
    private static async Task<string> CheckIntegrityAsync(string databasePath, CancellationToken cancellationToken)
    {
        // Read-only access keeps the check from changing the file, and with pooling off the file
        // is not held open after disposal, so it can be deleted or moved right away.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false
        };

        await using var connection = new SqliteConnection(builder.ToString());
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA integrity_check;";
        // A healthy database returns the single row "ok"; any other text is the first reported
        // problem and is returned as is.
        var result = Convert.ToString(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false)) ?? string.Empty;
        if (!string.Equals(result, "ok", StringComparison.OrdinalIgnoreCase))
            return result;

        // A valid SQLite file without the RoostNotes table still fails, with a fixed message in
        // place of "ok".
        command.CommandText = "SELECT 1 FROM sqlite_master WHERE type = 'table' AND name = 'RoostNotes';";
        return await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) is null
            ? "not a NoteRoost database"
            : result;
    }

    /// <summary>
    /// A missing folder yields an empty array, so a profile without assets or recovery files backs
    /// up with a count of 0.
    /// </summary>
    private static string[] ListFiles(string directory) =>
        Directory.Exists(directory)
            ? Directory.GetFiles(directory, "*", SearchOption.AllDirectories)
            : [];

    private static void AddFiles(ZipArchive archive, string dataDirectory, IEnumerable<string> files, CancellationToken cancellationToken)
    {
        foreach (var file in files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Entry names are relative to the data directory and use '/' separators, so files land
            // under the folder prefixes that restore accepts.
            var entryName = Path.GetRelativePath(dataDirectory, file).Replace(Path.DirectorySeparatorChar, '/');
            archive.CreateEntryFromFile(file, entryName);
        }
    }
}
