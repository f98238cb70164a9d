/*
 * Declares the per-table repository contracts that an IRoostDataSession exposes as properties, so
 * every repository taken from one session works over that session's connection and shares its
 * write transaction when there is one. All methods are asynchronous and take an optional
 * cancellation token, every single-item lookup returns a nullable result, and list methods return
 * read-only lists. The search-index contract trades in the Roost.Core.Search types:
 * NoteSearchUnitEntry goes in, and NoteSearchUnitRecord, per-note scores and term matches come
 * out.
 */
using Roost.Core.Models;
using Roost.Core.Search;

namespace Roost.Core.Persistence;

public interface IRoostContextRepository
{
    Task<RoostContext?> GetAsync(Guid id, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<RoostContext>> ListAsync(CancellationToken cancellationToken = default);
    Task AddAsync(RoostContext context, CancellationToken cancellationToken = default);
    Task UpdateAsync(RoostContext context, CancellationToken cancellationToken = default);
    Task DeleteAsync(Guid id, CancellationToken cancellationToken = default);
}

/// <summary>Notes; writes keep the note's search units current.</summary>
public interface IRoostNoteRepository
{
    Task<RoostNote?> GetAsync(Guid id, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<RoostNote>> ListAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<RoostNote>> ListByContextAsync(Guid contextId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<RoostNote>> ListByIdsAsync(IReadOnlyCollection<Guid> ids, CancellationToken cancellationToken = default);
    Task AddAsync(RoostNote note, CancellationToken cancellationToken = default);
    Task UpdateAsync(RoostNote note, CancellationToken cancellationToken = default);
    Task DeleteAsync(Guid id, CancellationToken cancellationToken = default);
}

/// <summary>
/// Offers only listing and adding; SqliteContextMatcherRepository lists a context's matchers
/// ordered by Kind, then CreatedUtc, then Id.
/// </summary>
public interface IContextMatcherRepository
{
    Task<IReadOnlyList<ContextMatcher>> ListForContextAsync(Guid contextId, CancellationToken cancellationToken = default);
    Task AddAsync(ContextMatcher matcher, CancellationToken cancellationToken = default);
}

public interface INoteWindowPlacementRepository
{
    Task<NoteWindowPlacement?> GetForNoteAsync(Guid noteId, CancellationToken cancellationToken = default);
    Task UpsertAsync(NoteWindowPlacement placement, CancellationToken cancellationToken = default);
}

public interface INoteDisplaySettingsRepository
{
    Task<NoteDisplaySettings?> GetForNoteAsync(Guid noteId, CancellationToken cancellationToken = default);
    Task UpsertAsync(NoteDisplaySettings settings, CancellationToken cancellationToken = default);
}

/// <summary>
/// UpdateAsync in SqliteExternalContextLinkRepository rewrites every column, CreatedUtc included,
/// so it needs a fully loaded link.
/// </summary>
public interface IExternalContextLinkRepository
{
    Task<IReadOnlyList<ExternalContextLink>> ListForContextAsync(Guid contextId, CancellationToken cancellationToken = default);
    Task AddAsync(ExternalContextLink link, CancellationToken cancellationToken = default);
    Task UpdateAsync(ExternalContextLink link, CancellationToken cancellationToken = default);
    Task DeleteAsync(Guid linkId, CancellationToken cancellationToken = default);
}

/// <summary>
/// A relation is addressed by its (parent, child) pair, as DeleteAsync shows. Worked case for the
/// cycle check: with A already a parent of B, WouldCreateCycleAsync(B, A) is true because B
/// descends from A, and WouldCreateCycleAsync(A, A) is true because parent and child are the same
/// note.
/// </summary>
public interface INoteRelationRepository
{
    Task<IReadOnlyList<NoteRelation>> ListChildrenAsync(Guid parentNoteId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<NoteRelation>> ListParentsAsync(Guid childNoteId, CancellationToken cancellationToken = default);
    Task AddAsync(NoteRelation relation, CancellationToken cancellationToken = default);
    Task DeleteAsync(Guid parentNoteId, Guid childNoteId, CancellationToken cancellationToken = default);

    /// <summary>True when parent is child or already descends from child.</summary>
    Task<bool> WouldCreateCycleAsync(Guid parentNoteId, Guid childNoteId, CancellationToken cancellationToken = default);
}

/// <summary>
/// Assets are looked up by their hash string and listed per note; the tie from a note to an asset
/// is stored through INoteAssetReferenceRepository.
/// </summary>
public interface IManagedAssetRepository
{
    Task<ManagedAsset?> GetByHashAsync(string hash, CancellationToken cancellationToken = default);
    Task AddAsync(ManagedAsset asset, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<ManagedAsset>> ListForNoteAsync(Guid noteId, CancellationToken cancellationToken = default);
}

/// <summary>
/// A reference ties an asset to one block of a note with a sort order; deletion is addressed by
/// note and block id, with no asset id.
/// </summary>
public interface INoteAssetReferenceRepository
{
    Task AddAsync(Guid noteId, Guid assetId, string blockId, int sortOrder, CancellationToken cancellationToken = default);
    Task DeleteAsync(Guid noteId, string blockId, CancellationToken cancellationToken = default);
}

/// <summary>
/// Worked trim: a note with five versions trimmed with retain 3 keeps the three that
/// ListForNoteAsync returns first, since that list is newest first.
/// </summary>
public interface INoteVersionRepository
{
    Task AddAsync(NoteVersion version, CancellationToken cancellationToken = default);
    Task<NoteVersion?> GetAsync(Guid versionId, CancellationToken cancellationToken = default);

    /// <summary>Newest first.</summary>
    Task<IReadOnlyList<NoteVersion>> ListForNoteAsync(Guid noteId, CancellationToken cancellationToken = default);

    /// <summary>Keeps the newest <paramref name="retain"/> versions of a note.</summary>
    Task TrimAsync(Guid noteId, int retain, CancellationToken cancellationToken = default);

    Task DeleteAsync(Guid versionId, CancellationToken cancellationToken = default);
}

public interface INoteRecoveryRepository
{
    Task UpsertAsync(NoteRecovery recovery, CancellationToken cancellationToken = default);
    Task DeleteAsync(Guid noteId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<NoteRecovery>> ListAsync(CancellationToken cancellationToken = default);
}

public interface IWorkspaceStateRepository
{
    /// <summary>
    /// Calling GetAsync with no profile reads the row of WorkspaceState.DefaultProfileId.
    /// </summary>
    Task<WorkspaceState?> GetAsync(string profileId = WorkspaceState.DefaultProfileId, CancellationToken cancellationToken = default);
    Task UpsertAsync(WorkspaceState state, CancellationToken cancellationToken = default);
}

/// <summary>
/// FindCandidatesAsync takes an FTS5 MATCH expression such as
/// NoteSearchQuery.CandidateMatchExpression, with a maxCandidates limit, and returns a score per
/// note id. FindTermMatchesAsync maps each term's text to the set of given notes that contain it.
/// That is the inverse of the per-note term set NoteSearchRanker.BuildResult takes.
/// </summary>
public interface INoteSearchIndexRepository
{
    Task ReplaceAsync(Guid noteId, IReadOnlyList<NoteSearchUnitEntry> entries, CancellationToken cancellationToken = default);
    Task DeleteAsync(Guid noteId, CancellationToken cancellationToken = default);
    Task<IReadOnlyDictionary<Guid, double>> FindCandidatesAsync(string matchExpression, int maxCandidates, CancellationToken cancellationToken = default);
    Task<IReadOnlyDictionary<string, IReadOnlySet<Guid>>> FindTermMatchesAsync(IReadOnlyList<NoteSearchQueryTerm> terms, IReadOnlyCollection<Guid> noteIds, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<NoteSearchUnitRecord>> GetUnitsForNotesAsync(IReadOnlyCollection<Guid> noteIds, CancellationToken cancellationToken = default);
}

/// <summary>The note last used on its own per context; a null context is General.</summary>
public interface ILastUsedNoteRepository
{
    /// <summary>
    /// SqliteLastUsedNoteRepository stores the General context under the scope key general, so null
    /// and a context id never share a row.
    /// </summary>
    Task<LastUsedStandaloneNote?> GetAsync(Guid? contextId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<LastUsedStandaloneNote>> ListAsync(CancellationToken cancellationToken = default);
    Task SetAsync(LastUsedStandaloneNote note, CancellationToken cancellationToken = default);
    Task ClearAsync(Guid? contextId, CancellationToken cancellationToken = default);
}
