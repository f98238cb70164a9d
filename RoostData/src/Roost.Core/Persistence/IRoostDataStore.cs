namespace Roost.Core.Persistence;

/// <summary>
/// The note store: initialised once, then used through sessions.
/// </summary>
public interface IRoostDataStore
{
    string DatabasePath { get; }

    /// <summary>
    /// Must be called before sessions are opened.
    /// </summary>
    Task InitializeAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Opens a session; a writable session holds the store's single write transaction until it is disposed.
    /// </summary>
    Task<IRoostDataSession> OpenSessionAsync(bool writable = false, CancellationToken cancellationToken = default);
}

/// <summary>
/// One connection whose repositories share an optional write transaction.
/// </summary>
public interface IRoostDataSession : IAsyncDisposable
{
    IRoostContextRepository Contexts { get; }
    IRoostNoteRepository Notes { get; }
    IContextMatcherRepository Matchers { get; }
    INoteWindowPlacementRepository Placements { get; }
    INoteDisplaySettingsRepository DisplaySettings { get; }
    IExternalContextLinkRepository ExternalLinks { get; }
    INoteRelationRepository NoteRelations { get; }
    IManagedAssetRepository ManagedAssets { get; }
    INoteAssetReferenceRepository AssetReferences { get; }
    INoteVersionRepository NoteVersions { get; }
    INoteRecoveryRepository NoteRecovery { get; }
    IWorkspaceStateRepository WorkspaceState { get; }
    INoteSearchIndexRepository SearchIndex { get; }
    ILastUsedNoteRepository LastUsedNotes { get; }
    /// <summary>
    /// False for a session opened with writable false.
    /// </summary>
    bool HasActiveTransaction { get; }

    /// <summary>
    /// Writable sessions should stay short: the store has one write transaction, held until the
    /// session is disposed.
    /// </summary>
    Task CommitAsync(CancellationToken cancellationToken = default);

    Task RollbackAsync(CancellationToken cancellationToken = default);
}
