/*
 * Stores saved versions of notes, keyed by VersionId. One column list serves the insert and both
 * selects. Listing and trimming sort the same way, by CreatedUtc descending with VersionId
 * breaking ties. As a result, the versions TrimAsync keeps are exactly the first ones
 * ListForNoteAsync returns.
 */
using Microsoft.Data.Sqlite;
using Roost.Core.Models;
using Roost.Core.Persistence;

namespace Roost.Data.Repositories;

/// <summary>
/// NoteVersions: saved earlier versions of notes, newest first.
/// </summary>
internal sealed class SqliteNoteVersionRepository : SqliteRepository, INoteVersionRepository
{
    /// <summary>
    /// The order must match the placeholders of AddAsync's VALUES clause and Map's ordinals 0 to 7.
    /// </summary>
    private const string Columns = "VersionId, NoteId, CreatedUtc, Reason, Label, ContentFormat, TextProjection, FormattedContent";

    public SqliteNoteVersionRepository(SqliteConnection connection, SqliteTransaction? transaction) : base(connection, transaction) { }

    /// <summary>
    /// A null TextProjection is stored as an empty string, because Map reads that column with the
    /// non-null GetString.
    /// </summary>
    public Task AddAsync(NoteVersion version, CancellationToken cancellationToken = default) =>
        ExecuteAsync(
            $"INSERT INTO NoteVersions ({Columns}) VALUES ($id, $note, $created, $reason, $label, $format, $text, $formatted);",
            cancellationToken,
            ("$id", version.Id),
            ("$note", version.NoteId),
            ("$created", version.CreatedUtc),
            ("$reason", version.Reason),
            ("$label", version.Label),
            ("$format", version.ContentFormat),
            ("$text", version.TextProjection ?? string.Empty),
            ("$formatted", version.FormattedContent));

    public async Task<NoteVersion?> GetAsync(Guid versionId, CancellationToken cancellationToken = default) =>
        (await QueryAsync($"SELECT {Columns} FROM NoteVersions WHERE VersionId = $id;", Map, cancellationToken, ("$id", versionId))
            .ConfigureAwait(false)).FirstOrDefault();

    public async Task<IReadOnlyList<NoteVersion>> ListForNoteAsync(Guid noteId, CancellationToken cancellationToken = default) =>
        await QueryAsync(
                $"SELECT {Columns} FROM NoteVersions WHERE NoteId = $note ORDER BY CreatedUtc DESC, VersionId;",
                Map,
                cancellationToken,
                ("$note", noteId))
            .ConfigureAwait(false);

    /// <summary>
    /// Keeps the newest retain versions of the note and deletes the rest. For example, 5 versions
    /// with retain 2 leave 2, and 3 are deleted. A negative retain is clamped to 0, which deletes
    /// every version of the note. In SQLite a negative LIMIT means no limit, so without the clamp a
    /// value of -1 would keep everything.
    /// </summary>
    public Task TrimAsync(Guid noteId, int retain, CancellationToken cancellationToken = default) =>
        ExecuteAsync(
            """
            DELETE FROM NoteVersions
            WHERE NoteId = $note AND VersionId NOT IN (
                SELECT VersionId FROM NoteVersions WHERE NoteId = $note ORDER BY CreatedUtc DESC, VersionId LIMIT $retain);
            """,
            cancellationToken,
            ("$note", noteId),
            ("$retain", Math.Max(retain, 0)));

    /// <summary>
    /// An unknown id matches no row, so nothing is deleted.
    /// </summary>
    public Task DeleteAsync(Guid versionId, CancellationToken cancellationToken = default) =>
        ExecuteAsync("DELETE FROM NoteVersions WHERE VersionId = $id;", cancellationToken, ("$id", versionId));

    private static NoteVersion Map(SqliteDataReader reader) => new()
    {
        Id = ReadGuid(reader, 0),
        NoteId = ReadGuid(reader, 1),
        CreatedUtc = ReadDate(reader, 2),
        Reason = (NoteVersionReason)reader.GetInt32(3),
        Label = ReadNullableString(reader, 4),
        ContentFormat = (NoteContentFormat)reader.GetInt32(5),
        TextProjection = reader.GetString(6),
        FormattedContent = ReadNullableString(reader, 7)
    };
}
