/*
 * Checks NoteSearchQuery parsing against a real in-memory SQLite FTS5 table, so each generated
 * expression must be accepted by FTS5 and also select the expected rows. It then checks that
 * NoteSearchRanker orders results by matched terms, title and bm25, and builds highlighted
 * snippets.
 */
using Microsoft.Data.Sqlite;
using Roost.Core.Search;

namespace NoteRoost.Tests;

public sealed class NoteSearchQueryTests
{
    [Fact]
    public void ParsedQueryIsAcceptedAndMatchedByTheFts5Index()
    {
        using var connection = new SqliteConnection("Data Source=:memory:");
        connection.Open();
        // Uses porter stemming and unicode61 with diacritics removed. There is one row per case,
        // and each row holds at most one query term.
        Execute(connection, """
            CREATE VIRTUAL TABLE NoteSearchUnits USING fts5(
                NoteId UNINDEXED, UnitId UNINDEXED, UnitType UNINDEXED, SearchText,
                tokenize = 'porter unicode61 remove_diacritics 2');
            INSERT INTO NoteSearchUnits VALUES
                ('hyphen', 'b', 2, 'Notes about foo-bar refactoring'),
                ('phrase', 'b', 2, 'The quick brown fox'),
                ('reversed', 'b', 2, 'brown quick dog'),
                ('accent', 'b', 2, 'Cafe''s menu'),
                ('tail', 'b', 2, 'unterminated strings everywhere'),
                ('other', 'b', 2, 'unrelated text here');
            """);

        // Mixes a hyphenated word, a phrase with repeated inner spaces, an accented word, a
        // prefix, bare punctuation, an FTS keyword, an opening parenthesis and an unterminated
        // quote.
        var query = NoteSearchQuery.Parse("foo-bar  \"quick   brown\" CAFÉ's refactor* !!! AND (x \"unterminated");

        // The punctuation-only "!!!" is dropped and the phrase's spaces collapse to one. AND and
        // "(x" stay literal terms, and the open quote leaves its word as a plain term.
        Assert.Equal(
            ["foo-bar", "quick brown", "CAFÉ's", "refactor*", "AND", "(x", "unterminated"],
            query.Terms.Select(term => term.Term));
        Assert.Equal("\"quick brown\"*", query.Terms[1].FtsToken);
        // Each matched row holds a single term, so the candidate expression accepts a row on any
        // one term. The 'reversed' row is missed because the phrase keeps word order, and CAFÉ's
        // reaches "Cafe's" through case folding and diacritic removal.
        Assert.Equal(["accent", "hyphen", "phrase", "tail"], Match(connection, query.CandidateMatchExpression));
        Assert.Equal(["hyphen"], Match(connection, query.Terms[0].FtsToken));
        // The prefix token refactor* matches "refactoring".
        Assert.Equal(["hyphen"], Match(connection, query.Terms[3].FtsToken));

        var blank = NoteSearchQuery.Parse(" \" \"\" -- ");
        Assert.True(blank.IsEmpty);
        Assert.Equal(string.Empty, blank.CandidateMatchExpression);
    }

    [Fact]
    public void RankingPrefersMoreMatchedTermsThenTitleThenBm25AndHighlightsSnippets()
    {
        var query = NoteSearchQuery.Parse("alpha beta");
        // These units are shared by every built result. The Context unit supplies the display
        // name, and b2 puts its matches after 180 characters of filler (ten 18-character repeats).
        NoteSearchUnitRecord[] units =
        [
            new(Guid.Empty, "context", NoteSearchUnitType.Context, "Quarterly report.docx"),
            new(Guid.Empty, "b1", NoteSearchUnitType.Body, "nothing to see"),
            new(Guid.Empty, "b2", NoteSearchUnitType.Body,
                string.Concat(Enumerable.Repeat("filler words here ", 10)) + "then Alphabet\nand BETA close"),
        ];
        // Only the title, matched terms and bm25 differ between results. bm25 follows FTS5's sign,
        // where a more negative value means a better match.
        NoteSearchResult Build(string title, string[] matched, double bm25) => NoteSearchRanker.BuildResult(
            noteId: Guid.NewGuid(), title: title, hasContextIdentity: true, preview: null, isArchived: false,
            createdUtc: DateTimeOffset.UtcNow, updatedUtc: DateTimeOffset.UtcNow, query: query,
            matchedTerms: new HashSet<string>(matched, StringComparer.OrdinalIgnoreCase), units: units.ToList(),
            bm25Score: bm25);

        var bothWeak = Build("Plain", ["alpha", "BETA"], -0.5);
        var oneStrongInTitle = Build("Alpha notes", ["alpha"], -12);
        var bothInTitle = Build("Beta alpha", ["alpha", "beta"], -0.1);
        var bothStrong = Build("Plain", ["alpha", "beta"], -3);

        // Matched-term count ranks first, a title match next and bm25 last. bothInTitle (-0.1)
        // beats bothStrong (-3) on its title, and bothStrong beats bothWeak (-0.5) on bm25.
        // oneStrongInTitle comes last despite -12 and a title hit, because it matched only one
        // term.
        Assert.Equal(
            [bothInTitle, bothStrong, bothWeak, oneStrongInTitle],
            new[] { bothWeak, oneStrongInTitle, bothInTitle, bothStrong }.OrderByDescending(NoteSearchRanker.ComputeScore));
        Assert.Equal((2, 2, "Quarterly report.docx"), (bothWeak.MatchedTermCount, bothWeak.TotalTermCount, bothWeak.ContextDisplayName));

        // Only b2 holds matches, giving one snippet cut after the leading filler, hence the
        // ellipsis. The highlight spans index into the snippet text and cover the whole word
        // "Alphabet" and BETA as written.
        var snippet = Assert.Single(bothWeak.Snippets);
        Assert.StartsWith("…", snippet.Text);
        Assert.Equal(["Alphabet", "BETA"], snippet.Highlights.Select(span => snippet.Text.Substring(span.Start, span.Length)));
    }

    private static void Execute(SqliteConnection connection, string sql)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Binds the expression as a parameter and orders by NoteId, so results compare as sorted
    /// lists.
    /// </summary>
    private static List<string> Match(SqliteConnection connection, string expression)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT NoteId FROM NoteSearchUnits WHERE NoteSearchUnits MATCH $expr ORDER BY NoteId;";
        command.Parameters.AddWithValue("$expr", expression);
        using var reader = command.ExecuteReader();
        var ids = new List<string>();
        while (reader.Read())
        {
            ids.Add(reader.GetString(0));
        }

        return ids;
    }
}
