/*
 * Stores contexts and keeps the 'context' search units of their notes in line with each context's
 * display name. UpdateAsync runs two commands in order: the row update, then a delete and
 * re-insert of those units, built from the name just stored. DeleteAsync removes the units before
 * the context row. Its unit delete finds notes by ContextId = $id, so it runs while that row still
 * exists.
 */
using Microsoft.Data.Sqlite;
using Roost.Core.Models;
using Roost.Core.Persistence;

namespace Roost.Data.Repositories;

/// <summary>
/// RoostContexts; a rename refreshes the 'context' search unit of the context's notes.
/// </summary>
internal sealed class SqliteRoostContextRepository : SqliteRepository, IRoostContextRepository
{
    /// <summary>
    /// The order matches the placeholders of AddAsync's VALUES clause and Map's ordinals 0 to 4.
    /// </summary>
    private const string Columns = "Id, DisplayName, Kind, CreatedUtc, UpdatedUtc";

    public SqliteRoostContextRepository(SqliteConnection connection, SqliteTransaction? transaction) : base(connection, transaction) { }

    public async Task<RoostContext?> GetAsync(Guid id, CancellationToken cancellationToken = default) =>
        (await QueryAsync($"SELECT {Columns} FROM RoostContexts WHERE Id = $id;", Map, cancellationToken, ("$id", id))
            .ConfigureAwait(false)).FirstOrDefault();

    /// <summary>
    /// Oldest first, with Id breaking ties in creation time.
    /// </summary>
    public async Task<IReadOnlyList<RoostContext>> ListAsync(CancellationToken cancellationToken = default) =>
        await QueryAsync($"SELECT {Columns} FROM RoostContexts ORDER BY CreatedUtc, Id;", Map, cancellationToken).ConfigureAwait(false);

    public Task AddAsync(RoostContext context, CancellationToken cancellationToken = default) =>
        ExecuteAsync(
            $"INSERT INTO RoostContexts ({Columns}) VALUES ($id, $name, $kind, $created, $updated);",
            cancellationToken,
            Parameters(context));

    /// <summary>
    /// The update rewrites every column except Id, including CreatedUtc. The units are then rebuilt
    /// from the stored DisplayName. For example, a rename to "Work" gives each of the context's
    /// notes one 'context' unit with the text "Work". A blank or whitespace-only name leaves those
    /// notes with no context unit, because of the length(trim(...)) filter. The second command
    /// holds two SQL statements in one command text.
    /// </summary>
    public async Task UpdateAsync(RoostContext context, CancellationToken cancellationToken = default)
    {
        await ExecuteAsync(
                """
                UPDATE RoostContexts
                SET DisplayName = $name, Kind = $kind, CreatedUtc = $created, UpdatedUtc = $updated
                WHERE Id = $id;
                """,
                cancellationToken,
                Parameters(context))
            .ConfigureAwait(false);

        // Same rows as migration 20 seeds: ('context', 1, DisplayName) for every note of the context.
        await ExecuteAsync(
                """
                DELETE FROM NoteSearchUnits
                WHERE UnitId = 'context' AND NoteId IN (SELECT Id FROM RoostNotes WHERE ContextId = $id);
                INSERT INTO NoteSearchUnits (NoteId, UnitId, UnitType, SearchText)
                SELECT n.Id, 'context', 1, c.DisplayName
                FROM RoostNotes n JOIN RoostContexts c ON c.Id = n.ContextId
                WHERE c.Id = $id AND length(trim(c.DisplayName)) > 0;
                """,
                cancellationToken,
                ("$id", context.Id))
            .ConfigureAwait(false);
    }

    /// <summary>Deletes the context; its matchers and links cascade and its notes become General.</summary>
    public Task DeleteAsync(Guid id, CancellationToken cancellationToken = default) =>
        ExecuteAsync(
            """
            DELETE FROM NoteSearchUnits
            WHERE UnitId = 'context' AND NoteId IN (SELECT Id FROM RoostNotes WHERE ContextId = $id);
            DELETE FROM RoostContexts WHERE Id = $id;
            """,
            cancellationToken,
            ("$id", id));

    /// <summary>
    /// A null DisplayName is stored as an empty string, so Map's non-null GetString read holds. An
    /// empty name gets no context search unit on update.
    /// </summary>
    private static (string, object?)[] Parameters(RoostContext context) =>
    [
        ("$id", context.Id),
        ("$name", context.DisplayName ?? string.Empty),
        ("$kind", context.Kind),
        ("$created", context.CreatedUtc),
        ("$updated", context.UpdatedUtc)
    ];

    private static RoostContext Map(SqliteDataReader reader) => new()
    {
        Id = ReadGuid(reader, 0),
        DisplayName = reader.GetString(1),
        Kind = (ContextKind)reader.GetInt32(2),
        CreatedUtc = ReadDate(reader, 3),
        UpdatedUtc = ReadDate(reader, 4)
    };
}
