/*
 * Reads and writes notes and keeps their search entries in step. AddAsync and UpdateAsync share
 * one parameter builder, then call IndexAsync. IndexAsync gathers the title, body and preview,
 * plus the context's display name when the note's context row exists. It passes the whole list to
 * the search index repository, which replaces the note's entries. An update that matches no row
 * skips indexing. DeleteAsync clears the search entries before deleting the note. The reads share
 * Columns with Map's ordinals.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Roost.Core.Models;
using Roost.Core.Persistence;
using Roost.Core.Search;

namespace Roost.Data.Repositories;

/// <summary>
/// RoostNotes; every write hands the note's search units to the search index on the same transaction.
/// </summary>
internal sealed class SqliteRoostNoteRepository : SqliteRepository, IRoostNoteRepository
{
    /// <summary>
    /// The preview holds at most this many characters plus a trailing ellipsis. Preview only scans
    /// the first four times this many characters of the text.
    /// </summary>
    private const int PreviewLength = 200;

    /// <summary>
    /// Defines Map's ordinals 0 to 17 and pairs one for one with the placeholders in Values.
    /// </summary>
    private const string Columns =
        "Id, ContextId, Title, Text, WasOpen, SortOrder, AlwaysOnTop, ContentFormat, FormattedContent, NoteFormat, " +
        "ExternalFilePath, ExternalFileFingerprint, AutoShowWithContext, LifecycleState, ArchivedUtc, TrashedUtc, CreatedUtc, UpdatedUtc";

    private const string Values =
        "$id, $context, $title, $text, $wasOpen, $sortOrder, $alwaysOnTop, $contentFormat, $formatted, $noteFormat, " +
        "$externalPath, $externalFingerprint, $autoShow, $lifecycle, $archived, $trashed, $created, $updated";

    /// <summary>
    /// Every column except Id is assigned; Id stays the WHERE key of UpdateAsync.
    /// </summary>
    private const string Assignments =
        "ContextId = $context, Title = $title, Text = $text, WasOpen = $wasOpen, SortOrder = $sortOrder, " +
        "AlwaysOnTop = $alwaysOnTop, ContentFormat = $contentFormat, FormattedContent = $formatted, NoteFormat = $noteFormat, " +
        "ExternalFilePath = $externalPath, ExternalFileFingerprint = $externalFingerprint, AutoShowWithContext = $autoShow, " +
        "LifecycleState = $lifecycle, ArchivedUtc = $archived, TrashedUtc = $trashed, CreatedUtc = $created, UpdatedUtc = $updated";

    private readonly SqliteNoteSearchIndexRepository _searchIndex;

    public SqliteRoostNoteRepository(SqliteConnection connection, SqliteTransaction? transaction) : base(connection, transaction)
    {
        // The index repository shares this connection and transaction, so index writes run in the
        // same transaction as the note writes. The ! only silences the nullability check; a null
        // transaction is still passed on as null.
        _searchIndex = new SqliteNoteSearchIndexRepository(connection, transaction!);
    }

    /// <summary>
    /// Returns null when no note has this id.
    /// </summary>
    public async Task<RoostNote?> GetAsync(Guid id, CancellationToken cancellationToken = default) =>
        (await QueryAsync($"SELECT {Columns} FROM RoostNotes WHERE Id = $id;", Map, cancellationToken, ("$id", id))
            .ConfigureAwait(false)).FirstOrDefault();

    /// <summary>
    /// Most recently updated first, with Id breaking ties.
    /// </summary>
    public async Task<IReadOnlyList<RoostNote>> ListAsync(CancellationToken cancellationToken = default) =>
        await QueryAsync($"SELECT {Columns} FROM RoostNotes ORDER BY UpdatedUtc DESC, Id;", Map, cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// SortOrder may be NULL, and SQLite sorts NULL before any number in ascending order. Notes
    /// without an order therefore come before ordered ones.
    /// </summary>
    public async Task<IReadOnlyList<RoostNote>> ListByContextAsync(Guid contextId, CancellationToken cancellationToken = default) =>
        await QueryAsync(
                $"SELECT {Columns} FROM RoostNotes WHERE ContextId = $context ORDER BY SortOrder, UpdatedUtc DESC, Id;",
                Map,
                cancellationToken,
                ("$context", contextId))
            .ConfigureAwait(false);

    /// <summary>The notes among <paramref name="ids"/> that exist (ids go in one JSON parameter, so any count fits).</summary>
    public async Task<IReadOnlyList<RoostNote>> ListByIdsAsync(IReadOnlyCollection<Guid> ids, CancellationToken cancellationToken = default)
    {
        // An empty collection returns an empty list without querying the database.
        if (ids.Count == 0) return [];
        // Builds a JSON array of "D" strings, for example two ids give a two-element array.
        // json_each yields each element as text, which compares equal to the Id text that
        // ToDbValue stores in the same "D" form. Because the filter is an IN test, a duplicated id
        // still returns its note once.
        string json = JsonSerializer.Serialize(ids.Select(GuidText));
        return await QueryAsync(
                $"SELECT {Columns} FROM RoostNotes WHERE Id IN (SELECT value FROM json_each($ids));",
                Map,
                cancellationToken,
                ("$ids", json))
            .ConfigureAwait(false);
    }

    public async Task AddAsync(RoostNote note, CancellationToken cancellationToken = default)
    {
        // The note row is inserted before indexing. If the insert throws, IndexAsync never runs.
        await ExecuteAsync($"INSERT INTO RoostNotes ({Columns}) VALUES ({Values});", cancellationToken, Parameters(note))
            .ConfigureAwait(false);
        await IndexAsync(note, cancellationToken).ConfigureAwait(false);
    }

    public async Task UpdateAsync(RoostNote note, CancellationToken cancellationToken = default)
    {
        // changed is 0 when no note has this Id, so a missing note gets no search entries written
        // for it.
        int changed = await ExecuteAsync($"UPDATE RoostNotes SET {Assignments} WHERE Id = $id;", cancellationToken, Parameters(note))
            .ConfigureAwait(false);
        if (changed > 0) await IndexAsync(note, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Deletes the note and its search units (the FTS table has no foreign keys to cascade them).</summary>
    public async Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        // The search entries are deleted first, then the note row. An unknown id changes nothing
        // in either table.
        await _searchIndex.DeleteAsync(id, cancellationToken).ConfigureAwait(false);
        await ExecuteAsync("DELETE FROM RoostNotes WHERE Id = $id;", cancellationToken, ("$id", id)).ConfigureAwait(false);
    }

    /// <summary>
    /// Writes the units migration 20 seeds (title/0, context/1, body/2) plus a display preview; blank units are skipped.
    /// </summary>
    private async Task IndexAsync(RoostNote note, CancellationToken cancellationToken)
    {
        // A null Text is indexed as an empty string, matching what Parameters stores for the note.
        string text = note.Text ?? string.Empty;
        List<NoteSearchUnitEntry> units =
        [
            new("title", NoteSearchUnitType.Title, note.Title ?? string.Empty),
            new("body", NoteSearchUnitType.Body, text),
            new("preview", NoteSearchUnitType.Preview, Preview(text))
        ];
        if (note.ContextId is { } contextId)
        {
            // Reads the context name on the same connection and transaction, so it sees a rename
            // made earlier in that transaction. When the context row is missing, no context unit
            // is added.
            string? contextName = (await QueryAsync(
                    "SELECT DisplayName FROM RoostContexts WHERE Id = $id;",
                    reader => reader.GetString(0),
                    cancellationToken,
                    ("$id", contextId))
                .ConfigureAwait(false)).FirstOrDefault();
            if (contextName is not null) units.Add(new("context", NoteSearchUnitType.Context, contextName));
        }

        // The complete unit list is handed over at once, so it becomes the note's full set of
        // units.
        await _searchIndex.ReplaceAsync(note.Id, units, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>The first words of the text on one line, cut near <see cref="PreviewLength"/> characters.</summary>
    private static string Preview(string text)
    {
        // Only the first 800 characters are split. Collapsing whitespace only shortens text, so
        // 800 source characters are more than enough to fill 200.
        string head = text.Length > PreviewLength * 4 ? text[..(PreviewLength * 4)] : text;
        // A null separator splits on any whitespace, and RemoveEmptyEntries drops the empty
        // pieces. For example, "a\n\n  b" becomes "a b".
        string flat = string.Join(' ', head.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        if (flat.Length <= PreviewLength) return flat;
        // Searches backward for a space, starting at index 200. A space after index 100 becomes
        // the cut point. Otherwise the text is cut hard at 200. For example, a 250-character line
        // whose last early space is at 180 yields 180 characters plus "…". A space at 60, or none
        // at all, yields the first 200 characters plus "…".
        int cut = flat.LastIndexOf(' ', PreviewLength);
        return flat[..(cut > PreviewLength / 2 ? cut : PreviewLength)] + "…";
    }

    /// <summary>
    /// Title is written as given, so null becomes NULL, while a null Text is stored as an empty
    /// string. A null ContextId, SortOrder, ArchivedUtc or TrashedUtc becomes NULL through
    /// ToDbValue.
    /// </summary>
    private static (string, object?)[] Parameters(RoostNote note) =>
    [
        ("$id", note.Id),
        ("$context", note.ContextId),
        ("$title", note.Title),
        ("$text", note.Text ?? string.Empty),
        ("$wasOpen", note.WasOpen),
        ("$sortOrder", note.SortOrder),
        ("$alwaysOnTop", note.AlwaysOnTop),
        ("$contentFormat", note.ContentFormat),
        ("$formatted", note.FormattedContent),
        ("$noteFormat", note.NoteFormat),
        ("$externalPath", note.ExternalFilePath),
        ("$externalFingerprint", note.ExternalFileFingerprint),
        ("$autoShow", note.AutoShowWithContext),
        ("$lifecycle", note.LifecycleState),
        ("$archived", note.ArchivedUtc),
        ("$trashed", note.TrashedUtc),
        ("$created", note.CreatedUtc),
        ("$updated", note.UpdatedUtc)
    ];

    /// <summary>
    /// Ordinals follow Columns. ContextId, Title, SortOrder, FormattedContent, the external file
    /// columns and the archive and trash dates may be NULL; all the others are read as non-null.
    /// </summary>
    private static RoostNote Map(SqliteDataReader reader) => new()
    {
        Id = ReadGuid(reader, 0),
        ContextId = ReadNullableGuid(reader, 1),
        Title = ReadNullableString(reader, 2),
        Text = reader.GetString(3),
        WasOpen = reader.GetBoolean(4),
        SortOrder = reader.IsDBNull(5) ? null : reader.GetInt32(5),
        AlwaysOnTop = reader.GetBoolean(6),
        ContentFormat = (NoteContentFormat)reader.GetInt32(7),
        FormattedContent = ReadNullableString(reader, 8),
        NoteFormat = (NoteFormatMode)reader.GetInt32(9),
        ExternalFilePath = ReadNullableString(reader, 10),
        ExternalFileFingerprint = ReadNullableString(reader, 11),
        AutoShowWithContext = reader.GetBoolean(12),
        LifecycleState = (NoteLifecycleState)reader.GetInt32(13),
        ArchivedUtc = ReadNullableDate(reader, 14),
        TrashedUtc = ReadNullableDate(reader, 15),
        CreatedUtc = ReadDate(reader, 16),
        UpdatedUtc = ReadDate(reader, 17)
    };
}
