/*
 * Keeps one recovery row per note. Each upsert replaces the row, a delete removes it, and the list
 * returns all rows newest first. A null text projection is written as an empty string, so the
 * non-null GetString read of TextProjection holds; FormattedContent may stay NULL.
 */
using Microsoft.Data.Sqlite;
using Roost.Core.Models;
using Roost.Core.Persistence;

namespace Roost.Data.Repositories;

/// <summary>
/// NoteRecovery: the latest unsaved copy of each note being edited.
/// </summary>
internal sealed class SqliteNoteRecoveryRepository : SqliteRepository, INoteRecoveryRepository
{
    public SqliteNoteRecoveryRepository(SqliteConnection connection, SqliteTransaction? transaction) : base(connection, transaction) { }

    /// <summary>
    /// A repeated upsert for the same note overwrites all four content and time columns, so only
    /// the most recent copy survives.
    /// </summary>
    public Task UpsertAsync(NoteRecovery recovery, CancellationToken cancellationToken = default) =>
        ExecuteAsync(
            """
            INSERT INTO NoteRecovery (NoteId, UpdatedUtc, ContentFormat, TextProjection, FormattedContent)
            VALUES ($note, $updated, $format, $text, $formatted)
            ON CONFLICT(NoteId) DO UPDATE SET
                UpdatedUtc = excluded.UpdatedUtc, ContentFormat = excluded.ContentFormat,
                TextProjection = excluded.TextProjection, FormattedContent = excluded.FormattedContent;
            """,
            cancellationToken,
            ("$note", recovery.NoteId),
            ("$updated", recovery.UpdatedUtc),
            ("$format", recovery.ContentFormat),
            ("$text", recovery.TextProjection ?? string.Empty),
            ("$formatted", recovery.FormattedContent));

    public Task DeleteAsync(Guid noteId, CancellationToken cancellationToken = default) =>
        ExecuteAsync("DELETE FROM NoteRecovery WHERE NoteId = $note;", cancellationToken, ("$note", noteId));

    /// <summary>
    /// Sorting on the stored text works as time order because ToDbValue writes every date in UTC as
    /// fixed-width "O" text with the same +00:00 offset.
    /// </summary>
    public async Task<IReadOnlyList<NoteRecovery>> ListAsync(CancellationToken cancellationToken = default) =>
        await QueryAsync(
                "SELECT NoteId, UpdatedUtc, ContentFormat, TextProjection, FormattedContent FROM NoteRecovery ORDER BY UpdatedUtc DESC;",
                reader => new NoteRecovery
                {
                    NoteId = ReadGuid(reader, 0),
                    UpdatedUtc = ReadDate(reader, 1),
                    ContentFormat = (NoteContentFormat)reader.GetInt32(2),
                    TextProjection = reader.GetString(3),
                    FormattedContent = ReadNullableString(reader, 4)
                },
                cancellationToken)
            .ConfigureAwait(false);
}
