/*
 * Groups every repository over one SQLite connection. For writable sessions they also share one
 * transaction, passed to each repository when it is built. Commit or rollback ends that
 * transaction once, and later calls do nothing. Disposal rolls back anything still uncommitted,
 * closes the connection and then runs the write-lease release supplied by the store. The lease is
 * released only on disposal, so committing does not let another writer in.
 */
using Microsoft.Data.Sqlite;
using Roost.Core.Persistence;
using Roost.Data.Repositories;

namespace Roost.Data;

/// <summary>
/// A connection whose repositories always share one optional write transaction.
/// </summary>
public sealed class SqliteRoostDataSession : IRoostDataSession
{
    private readonly SqliteConnection _connection;
    /// <summary>
    /// Null for read-only sessions and after commit or rollback; HasActiveTransaction reports this
    /// field.
    /// </summary>
    private SqliteTransaction? _transaction;
    /// <summary>
    /// Cleared after it is invoked, so the lease is released at most once.
    /// </summary>
    private Action? _releaseWriteLease;
    private bool _disposed;

    internal SqliteRoostDataSession(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        Action? releaseWriteLease = null)
    {
        _connection = connection;
        _transaction = transaction;
        Contexts = new SqliteRoostContextRepository(connection, transaction);
        _releaseWriteLease = releaseWriteLease;
        Notes = new SqliteRoostNoteRepository(connection, transaction);
        Matchers = new SqliteContextMatcherRepository(connection, transaction);
        Placements = new SqliteNoteWindowPlacementRepository(connection, transaction);
        DisplaySettings = new SqliteNoteDisplaySettingsRepository(connection, transaction);
        ExternalLinks = new SqliteExternalContextLinkRepository(connection, transaction);
        NoteRelations = new SqliteNoteRelationRepository(connection, transaction);
        ManagedAssets = new SqliteManagedAssetRepository(connection, transaction);
        AssetReferences = new SqliteNoteAssetReferenceRepository(connection, transaction);
        NoteVersions = new SqliteNoteVersionRepository(connection, transaction);
        NoteRecovery = new SqliteNoteRecoveryRepository(connection, transaction);
        WorkspaceState = new SqliteWorkspaceStateRepository(connection, transaction);
        SearchIndex = new SqliteNoteSearchIndexRepository(connection, transaction);
        LastUsedNotes = new SqliteLastUsedNoteRepository(connection, transaction);
    }

    public IRoostContextRepository Contexts { get; }

    public IRoostNoteRepository Notes { get; }
    public IContextMatcherRepository Matchers { get; }
    public INoteWindowPlacementRepository Placements { get; }
    public INoteDisplaySettingsRepository DisplaySettings { get; }
    public IExternalContextLinkRepository ExternalLinks { get; }
    public INoteRelationRepository NoteRelations { get; }
    public IManagedAssetRepository ManagedAssets { get; }
    public INoteAssetReferenceRepository AssetReferences { get; }
    public INoteVersionRepository NoteVersions { get; }
    public INoteRecoveryRepository NoteRecovery { get; }
    public IWorkspaceStateRepository WorkspaceState { get; }
    public INoteSearchIndexRepository SearchIndex { get; }
    public ILastUsedNoteRepository LastUsedNotes { get; }
    public bool HasActiveTransaction => _transaction is not null;

    public async Task CommitAsync(CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Read-only sessions and already-finished transactions make commit a no-op rather than an
        // error.
        if (_transaction is null)
        {
            return;
        }

        await _transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        await _transaction.DisposeAsync().ConfigureAwait(false);
        // Clearing the field keeps DisposeAsync from rolling back a transaction that is already
        // committed.
        _transaction = null;
    }

    public async Task RollbackAsync(CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_transaction is null)
        {
            return;
        }

        // Ends the transaction the same way CommitAsync does, so a later commit or dispose finds
        // no transaction.
        await _transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
        await _transaction.DisposeAsync().ConfigureAwait(false);
        _transaction = null;
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return;
        }

        // Set before any awaited work, so a repeated dispose returns early instead of releasing
        // the lease twice.
        _disposed = true;
        try
        {
            if (_transaction is not null)
            {
                // Uncommitted writes are discarded when the session is disposed without
                // CommitAsync.
                await _transaction.RollbackAsync().ConfigureAwait(false);
                await _transaction.DisposeAsync().ConfigureAwait(false);
                _transaction = null;
            }

            await _connection.DisposeAsync().ConfigureAwait(false);
        }
        finally
        {
            // Runs in finally, so the store's write semaphore is released even if rollback or
            // connection disposal throws; otherwise every later writable session would wait
            // forever.
            _releaseWriteLease?.Invoke();
            _releaseWriteLease = null;
        }
    }
}
