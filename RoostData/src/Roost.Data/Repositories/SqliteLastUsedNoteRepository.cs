/*
 * Keeps one last-used standalone note per scope, turning the nullable context id into a text Scope
 * key so the General context can be keyed too. SetAsync upserts on that key and ClearAsync deletes
 * it.
 */
using Microsoft.Data.Sqlite;
using Roost.Core.Models;
using Roost.Core.Persistence;

namespace Roost.Data.Repositories;

/// <summary>
/// LastUsedStandaloneNotes, keyed by Scope: "general" for the General (null) context, else the context id.
/// </summary>
internal sealed class SqliteLastUsedNoteRepository : SqliteRepository, ILastUsedNoteRepository
{
    private const string GeneralScope = "general";

    public SqliteLastUsedNoteRepository(SqliteConnection connection, SqliteTransaction? transaction) : base(connection, transaction) { }

    /// <summary>
    /// Scope is the ON CONFLICT target of SetAsync, so at most one row matches; FirstOrDefault
    /// returns null when none does.
    /// </summary>
    public async Task<LastUsedStandaloneNote?> GetAsync(Guid? contextId, CancellationToken cancellationToken = default) =>
        (await QueryAsync(
                "SELECT ContextId, NoteId, UpdatedUtc FROM LastUsedStandaloneNotes WHERE Scope = $scope;",
                Map,
                cancellationToken,
                ("$scope", Scope(contextId)))
            .ConfigureAwait(false)).FirstOrDefault();

    /// <summary>
    /// Newest first by UpdatedUtc.
    /// </summary>
    public async Task<IReadOnlyList<LastUsedStandaloneNote>> ListAsync(CancellationToken cancellationToken = default) =>
        await QueryAsync(
                "SELECT ContextId, NoteId, UpdatedUtc FROM LastUsedStandaloneNotes ORDER BY UpdatedUtc DESC;",
                Map,
                cancellationToken)
            .ConfigureAwait(false);

    /// <summary>
    /// Setting a scope again replaces its note, context and time rather than adding a row.
    /// </summary>
    public Task SetAsync(LastUsedStandaloneNote note, CancellationToken cancellationToken = default) =>
        ExecuteAsync(
            """
            INSERT INTO LastUsedStandaloneNotes (Scope, ContextId, NoteId, UpdatedUtc) VALUES ($scope, $context, $note, $updated)
            ON CONFLICT(Scope) DO UPDATE SET ContextId = excluded.ContextId, NoteId = excluded.NoteId, UpdatedUtc = excluded.UpdatedUtc;
            """,
            cancellationToken,
            ("$scope", Scope(note.ContextId)),
            ("$context", note.ContextId),
            ("$note", note.NoteId),
            ("$updated", note.UpdatedUtc));

    public Task ClearAsync(Guid? contextId, CancellationToken cancellationToken = default) =>
        ExecuteAsync("DELETE FROM LastUsedStandaloneNotes WHERE Scope = $scope;", cancellationToken, ("$scope", Scope(contextId)));

    /// <summary>
    /// Worked case: a null context gives general, and any other context gives the id's GuidText
    /// form.
    /// </summary>
    private static string Scope(Guid? contextId) => contextId is { } id ? GuidText(id) : GeneralScope;

    /// <summary>
    /// ContextId is read as nullable because General rows store none.
    /// </summary>
    private static LastUsedStandaloneNote Map(SqliteDataReader reader) => new()
    {
        ContextId = ReadNullableGuid(reader, 0),
        NoteId = ReadGuid(reader, 1),
        UpdatedUtc = ReadDate(reader, 2)
    };
}
