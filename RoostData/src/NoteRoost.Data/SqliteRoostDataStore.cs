/*
 * Opens sessions on the local SQLite database after a one-time setup that applies the schema and
 * then runs the legacy JSON import. Writable sessions take a semaphore whose release is handed to
 * the session. A second writable OpenSessionAsync therefore waits until the first writable session
 * is disposed. Read-only sessions never touch the semaphore.
 */
using Microsoft.Data.Sqlite;
using Roost.Core.Persistence;
using Roost.Data.Legacy;

namespace Roost.Data;

/// <summary>
/// Initializes the canonical store and opens explicit read/write sessions.
/// </summary>
public sealed class SqliteRoostDataStore : IRoostDataStore
{
    private readonly NoteRoostDatabase _database;
    /// <summary>
    /// Set only after database setup and the legacy import both succeed, so a failed attempt leaves
    /// it false and the next call retries.
    /// </summary>
    private bool _initialized;

    public SqliteRoostDataStore()
        : this(new NoteRoostDatabase())
    {
    }

    private readonly SemaphoreSlim _initializationLock = new(1, 1);
    private readonly SemaphoreSlim _writeSessionLock = new(1, 1);

    public SqliteRoostDataStore(NoteRoostDatabase database)
    {
        _database = database ?? throw new ArgumentNullException(nameof(database));
    }

    public string DatabasePath => _database.DatabasePath;

    public LegacyImportResult? LastLegacyImportResult { get; private set; }

    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        if (_initialized)
            return;

        await _initializationLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Checked again under the lock because another caller may have finished initializing
            // while this one waited.
            if (_initialized)
                return;

            await _database.InitializeAsync(cancellationToken).ConfigureAwait(false);
            LastLegacyImportResult = await new LegacyJsonImporter(_database).ImportIfNeededAsync(cancellationToken).ConfigureAwait(false);
            _initialized = true;
        }
        finally
        {
            _initializationLock.Release();
        }
    }

    public async Task<IRoostDataSession> OpenSessionAsync(
        bool writable = false,
        CancellationToken cancellationToken = default)
    {
        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        var ownsWriteLease = false;
        SqliteConnection? connection = null;
        try
        {
            if (writable)
            {
                await _writeSessionLock.WaitAsync(cancellationToken).ConfigureAwait(false);
                ownsWriteLease = true;
            }

            connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            var transaction = writable ? connection.BeginTransaction() : null;
            // From here the session owns the connection, the transaction and the lease. After a
            // successful open, the delegate is the only thing that releases the lease.
            return new SqliteRoostDataSession(
                connection,
                transaction,
                ownsWriteLease ? new Action(() => _writeSessionLock.Release()) : null);
        }
        catch
        {
            // Cleans up when opening the connection or beginning the transaction throws or is
            // canceled, so the connection is not leaked and a held lease does not block later
            // writers.
            if (connection is not null)
                await connection.DisposeAsync().ConfigureAwait(false);

            if (ownsWriteLease)
                _writeSessionLock.Release();

            throw;
        }
    }
}
