using Microsoft.Data.Sqlite;
using Roost.Core.Persistence;

namespace Roost.Data.Repositories;

/// <summary>
/// NoteAssetReferences: which block of a note shows which asset (one asset per note block).
/// </summary>
internal sealed class SqliteNoteAssetReferenceRepository : SqliteRepository, INoteAssetReferenceRepository
{
    public SqliteNoteAssetReferenceRepository(SqliteConnection connection, SqliteTransaction? transaction) : base(connection, transaction) { }

    /// <summary>Adds the reference, or points the note's block at the asset when the block already has one.</summary>
    public Task AddAsync(Guid noteId, Guid assetId, string blockId, int sortOrder, CancellationToken cancellationToken = default) =>
        ExecuteAsync(
            """
            INSERT INTO NoteAssetReferences (NoteId, AssetId, BlockId, SortOrder) VALUES ($note, $asset, $block, $sortOrder)
            ON CONFLICT(NoteId, BlockId) DO UPDATE SET AssetId = excluded.AssetId, SortOrder = excluded.SortOrder;
            """,
            cancellationToken,
            ("$note", noteId),
            ("$asset", assetId),
            ("$block", blockId),
            ("$sortOrder", sortOrder));

    /// <summary>
    /// Rows are keyed by (NoteId, BlockId), as in AddAsync's upsert. Only the reference is removed;
    /// the ManagedAssets row stays even when nothing references it any more.
    /// </summary>
    public Task DeleteAsync(Guid noteId, string blockId, CancellationToken cancellationToken = default) =>
        ExecuteAsync(
            "DELETE FROM NoteAssetReferences WHERE NoteId = $note AND BlockId = $block;",
            cancellationToken,
            ("$note", noteId),
            ("$block", blockId));
}
