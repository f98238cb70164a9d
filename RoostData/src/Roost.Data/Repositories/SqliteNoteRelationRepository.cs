/*
 * Manages owning parent-to-child links between notes. Every statement filters or writes
 * RelationType 0, so rows of any other type are never read or changed here. Children are ordered
 * by SortOrder, and parents by creation time. WouldCreateCycleAsync is a separate read that walks
 * the child's descendants with a recursive query. AddAsync does not call it and does no cycle
 * check itself.
 */
using Microsoft.Data.Sqlite;
using Roost.Core.Models;
using Roost.Core.Persistence;

namespace Roost.Data.Repositories;

/// <summary>
/// NoteRelations of RelationType 0 (an owning parent and its embedded subnotes).
/// </summary>
internal sealed class SqliteNoteRelationRepository : SqliteRepository, INoteRelationRepository
{
    /// <summary>
    /// Bound as $type in every statement of this class.
    /// </summary>
    private const int OwnedRelation = 0;

    public SqliteNoteRelationRepository(SqliteConnection connection, SqliteTransaction? transaction) : base(connection, transaction) { }

    /// <summary>
    /// CreatedUtc and then ChildNoteId break ties between equal SortOrder values, so the order
    /// stays stable across calls.
    /// </summary>
    public async Task<IReadOnlyList<NoteRelation>> ListChildrenAsync(Guid parentNoteId, CancellationToken cancellationToken = default) =>
        await QueryAsync(
                """
                SELECT ParentNoteId, ChildNoteId, SortOrder, CreatedUtc FROM NoteRelations
                WHERE ParentNoteId = $note AND RelationType = $type ORDER BY SortOrder, CreatedUtc, ChildNoteId;
                """,
                Map,
                cancellationToken,
                ("$note", parentNoteId),
                ("$type", OwnedRelation))
            .ConfigureAwait(false);

    /// <summary>
    /// SortOrder is not used for parents. The order is creation time, with ParentNoteId breaking
    /// ties.
    /// </summary>
    public async Task<IReadOnlyList<NoteRelation>> ListParentsAsync(Guid childNoteId, CancellationToken cancellationToken = default) =>
        await QueryAsync(
                """
                SELECT ParentNoteId, ChildNoteId, SortOrder, CreatedUtc FROM NoteRelations
                WHERE ChildNoteId = $note AND RelationType = $type ORDER BY CreatedUtc, ParentNoteId;
                """,
                Map,
                cancellationToken,
                ("$note", childNoteId),
                ("$type", OwnedRelation))
            .ConfigureAwait(false);

    /// <summary>Adds the relation; the single-owner trigger aborts when the child already has a parent.</summary>
    public Task AddAsync(NoteRelation relation, CancellationToken cancellationToken = default) =>
        ExecuteAsync(
            """
            INSERT INTO NoteRelations (ParentNoteId, ChildNoteId, RelationType, SortOrder, CreatedUtc)
            VALUES ($parent, $child, $type, $sortOrder, $created);
            """,
            cancellationToken,
            ("$parent", relation.ParentNoteId),
            ("$child", relation.ChildNoteId),
            ("$type", OwnedRelation),
            ("$sortOrder", relation.SortOrder),
            ("$created", relation.CreatedUtc));

    /// <summary>
    /// Deletes only the type 0 link between the pair. When no such link exists, nothing changes and
    /// no error is raised.
    /// </summary>
    public Task DeleteAsync(Guid parentNoteId, Guid childNoteId, CancellationToken cancellationToken = default) =>
        ExecuteAsync(
            "DELETE FROM NoteRelations WHERE ParentNoteId = $parent AND ChildNoteId = $child AND RelationType = $type;",
            cancellationToken,
            ("$parent", parentNoteId),
            ("$child", childNoteId),
            ("$type", OwnedRelation));

    /// <summary>
    /// Linking parent to child closes a cycle exactly when parent is the child itself or one of the
    /// child's descendants. For example, with links A→B and B→C, asking for parent C and child A
    /// finds descendants B and C of A. C is among them, so the result is true.
    /// </summary>
    public async Task<bool> WouldCreateCycleAsync(Guid parentNoteId, Guid childNoteId, CancellationToken cancellationToken = default)
    {
        // Handled here because the recursive query starts from the child's children, so the child
        // is never in its own descendant set unless a cycle already exists.
        if (parentNoteId == childNoteId) return true;
        // UNION, rather than UNION ALL, drops rows already produced, so the recursion ends even if
        // the stored links already contain a loop.
        List<long> found = await QueryAsync(
                """
                WITH RECURSIVE Descendants(NoteId) AS (
                    SELECT ChildNoteId FROM NoteRelations WHERE ParentNoteId = $child AND RelationType = $type
                    UNION
                    SELECT r.ChildNoteId FROM NoteRelations r JOIN Descendants d ON r.ParentNoteId = d.NoteId
                    WHERE r.RelationType = $type
                )
                SELECT EXISTS (SELECT 1 FROM Descendants WHERE NoteId = $parent);
                """,
                reader => reader.GetInt64(0),
                cancellationToken,
                ("$parent", parentNoteId),
                ("$child", childNoteId),
                ("$type", OwnedRelation))
            .ConfigureAwait(false);
        // SELECT EXISTS always returns exactly one row holding 0 or 1, so found[0] is always
        // present.
        return found[0] != 0;
    }

    /// <summary>
    /// Ordinals follow the SELECT lists of both list queries: parent 0, child 1, order 2 and
    /// creation time 3.
    /// </summary>
    private static NoteRelation Map(SqliteDataReader reader) => new()
    {
        ParentNoteId = ReadGuid(reader, 0),
        ChildNoteId = ReadGuid(reader, 1),
        SortOrder = reader.GetInt32(2),
        CreatedUtc = ReadDate(reader, 3)
    };
}
