/*
 * Maintains and queries the NoteSearchUnits table, an SQLite FTS5 table as the MATCH and bm25 use
 * shows, holding one row per searchable unit of a note. All commands run on the connection and
 * transaction handed to the base class. ReplaceAsync rebuilds a note's rows by deleting and then
 * inserting. FindCandidatesAsync ranks notes by their best unit score, while FindTermMatchesAsync
 * and GetUnitsForNotesAsync look only inside a given set of note ids, each bound as its own
 * parameter.
 */
using Microsoft.Data.Sqlite;
using Roost.Core.Persistence;
using Roost.Core.Search;

namespace Roost.Data.Repositories;

internal sealed class SqliteNoteSearchIndexRepository : SqliteRepository, INoteSearchIndexRepository
{
    public SqliteNoteSearchIndexRepository(SqliteConnection connection, SqliteTransaction transaction) : base(connection, transaction) { }

    public async Task ReplaceAsync(Guid noteId, IReadOnlyList<NoteSearchUnitEntry> entries, CancellationToken cancellationToken = default)
    {
        // Deleting first makes this a full replacement, so an empty entries list simply removes
        // the note's units.
        await DeleteAsync(noteId, cancellationToken).ConfigureAwait(false);
        // Entries whose SearchText is null, empty or whitespace get no row.
        foreach (NoteSearchUnitEntry entry in entries.Where(item => !string.IsNullOrWhiteSpace(item.SearchText)))
        {
            await using SqliteCommand insert = CreateCommand(
                """
                INSERT INTO NoteSearchUnits (NoteId, UnitId, UnitType, SearchText) VALUES ($note, $unit, $type, $text);
                """);
            insert.Parameters.AddWithValue("$note", GuidText(noteId));
            insert.Parameters.AddWithValue("$unit", entry.UnitId);
            // UnitType is stored as its integer value and cast back in GetUnitsForNotesAsync.
            insert.Parameters.AddWithValue("$type", (int)entry.UnitType);
            insert.Parameters.AddWithValue("$text", entry.SearchText);
            await insert.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    public async Task DeleteAsync(Guid noteId, CancellationToken cancellationToken = default)
    {
        await using SqliteCommand delete = CreateCommand("DELETE FROM NoteSearchUnits WHERE NoteId = $note;");
        delete.Parameters.AddWithValue("$note", GuidText(noteId));
        await delete.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyDictionary<Guid, double>> FindCandidatesAsync(string matchExpression, int maxCandidates, CancellationToken cancellationToken = default)
    {
        Dictionary<Guid, double> results = [];
        // A blank expression returns an empty result without running the query.
        if (string.IsNullOrWhiteSpace(matchExpression)) return results;
        await using SqliteCommand command = CreateCommand(
            """
            SELECT NoteId, bm25(NoteSearchUnits) FROM NoteSearchUnits
            WHERE NoteSearchUnits MATCH $expr
            ORDER BY bm25(NoteSearchUnits)
            LIMIT $limit;
            """);
        command.Parameters.AddWithValue("$expr", matchExpression);
        // The limit is clamped to 1..4000, so 0 becomes 1 and 10000 becomes 4000; it counts unit
        // rows, not notes, so several rows of one note can leave fewer distinct notes.
        command.Parameters.AddWithValue("$limit", Math.Clamp(maxCandidates, 1, 4_000));
        await using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            Guid noteId = ReadGuid(reader, 0);
            double score = reader.GetDouble(1);
            // FTS5 bm25 is lower for better matches, so each note keeps its smallest score; rows
            // scoring -3.2 and -1.5 for one note leave -3.2.
            if (!results.TryGetValue(noteId, out double existing) || score < existing) results[noteId] = score;
        }
        return results;
    }

    public async Task<IReadOnlyDictionary<string, IReadOnlySet<Guid>>> FindTermMatchesAsync(
        IReadOnlyList<NoteSearchQueryTerm> terms,
        IReadOnlyCollection<Guid> noteIds,
        CancellationToken cancellationToken = default)
    {
        // Keys compare case-insensitively, so two terms differing only in case share one entry and
        // the later one wins.
        Dictionary<string, IReadOnlySet<Guid>> results = new(StringComparer.OrdinalIgnoreCase);
        if (terms.Count == 0 || noteIds.Count == 0) return results;

        foreach (NoteSearchQueryTerm term in terms)
        {
            // The command starts with empty text because the id parameters must be added before
            // the IN list can be written into the SQL.
            await using SqliteCommand command = CreateCommand(string.Empty);
            string inClause = AppendIdParameters(command, noteIds, "id");
            command.CommandText =
                $"""
                SELECT DISTINCT NoteId FROM NoteSearchUnits
                WHERE NoteSearchUnits MATCH $term AND NoteId IN ({inClause});
                """;
            command.Parameters.AddWithValue("$term", term.FtsToken);
            HashSet<Guid> matched = [];
            await using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                matched.Add(ReadGuid(reader, 0));
            // A term with no matching notes still gets an entry, holding an empty set.
            results[term.Term] = matched;
        }

        return results;
    }

    public async Task<IReadOnlyList<NoteSearchUnitRecord>> GetUnitsForNotesAsync(IReadOnlyCollection<Guid> noteIds, CancellationToken cancellationToken = default)
    {
        List<NoteSearchUnitRecord> results = [];
        if (noteIds.Count == 0) return results;
        await using SqliteCommand command = CreateCommand(string.Empty);
        string inClause = AppendIdParameters(command, noteIds, "id");
        command.CommandText = $"SELECT NoteId, UnitId, UnitType, SearchText FROM NoteSearchUnits WHERE NoteId IN ({inClause});";
        await using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            results.Add(new NoteSearchUnitRecord(
                ReadGuid(reader, 0),
                reader.GetString(1),
                (NoteSearchUnitType)reader.GetInt32(2),
                reader.GetString(3)));
        }
        return results;
    }

    /// <summary>
    /// Binds each id as its own parameter and returns the comma-separated names for an IN clause;
    /// three ids with prefix "id" give "$id0, $id1, $id2".
    /// </summary>
    private static string AppendIdParameters(SqliteCommand command, IReadOnlyCollection<Guid> ids, string prefix)
    {
        List<string> parameterNames = new(ids.Count);
        int index = 0;
        foreach (Guid id in ids)
        {
            string parameterName = $"${prefix}{index}";
            // Ids are bound in the "D" format with hyphens and no braces.
            command.Parameters.AddWithValue(parameterName, id.ToString("D"));
            parameterNames.Add(parameterName);
            index++;
        }

        return string.Join(", ", parameterNames);
    }

}
