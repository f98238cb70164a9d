/*
 * Builds a database stopped at an older schema, writes a rich-text note into it with raw SQL, and
 * then lets the store's InitializeAsync finish the upgrade. The result is checked through a normal
 * session, the backup folder and deep search. The note's formatted JSON has a blockquote at indent
 * level 2 next to a paragraph at level 1, and the upgrade must change only the blockquote.
 */
using Microsoft.Data.Sqlite;
using Roost.Core.Models;
using Roost.Core.Search;
using Roost.Data.Migrations;
using Roost.Data.Services;

namespace NoteRoost.Tests;

public sealed class MigrationTests
{
    [Fact]
    public async Task An_old_database_is_upgraded_indexed_and_repaired_without_losing_content()
    {
        await using var profile = new TempProfile();
        var document = new RichTextDocument
        {
            Blocks =
            [
                new RichTextBlock { Type = "blockQuote", IndentLevel = 2, Runs = [new RichTextRun { Text = "quoted pelican", Bold = true }] },
                new RichTextBlock { IndentLevel = 1, Runs = [new RichTextRun { Text = "indented paragraph" }] },
            ],
        };
        var noteId = Guid.NewGuid();
        await using (var connection = new SqliteConnection($"Data Source={profile.DatabasePath}"))
        {
            await connection.OpenAsync();
            // Applies migrations only through 19, so the raw insert below targets that older table
            // layout.
            await SqliteMigrationRunner.ApplyThroughAsync(connection, 19);
            await using var insert = connection.CreateCommand();
            insert.CommandText = """
                INSERT INTO RoostNotes (Id, Title, Text, CreatedUtc, UpdatedUtc, ContentFormat, FormattedContent)
                VALUES ($id, 'Birds', 'quoted pelican', $now, $now, 1, $json);
                """;
            insert.Parameters.AddWithValue("$id", noteId.ToString("D"));
            insert.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
            insert.Parameters.AddWithValue("$json", RichTextDocumentCodec.Serialize(document));
            await insert.ExecuteNonQueryAsync();
        }
        // Releases pooled connections to the database file before the store opens it.
        SqliteConnection.ClearAllPools();

        await profile.Store.InitializeAsync();

        await using (var read = await profile.Store.OpenSessionAsync())
        {
            var repaired = RichTextDocumentCodec.Deserialize((await read.Notes.GetAsync(noteId))!.FormattedContent).Document!;
            // The repair zeroes the blockquote's indent and keeps the paragraph's. Setting the
            // expected block to 0 and comparing the serialized documents then shows every other
            // field survived unchanged.
            Assert.Equal(0, repaired.Blocks[0].IndentLevel);
            Assert.Equal(1, repaired.Blocks[1].IndentLevel);
            document.Blocks[0].IndentLevel = 0;
            Assert.Equal(RichTextDocumentCodec.Serialize(document), RichTextDocumentCodec.Serialize(repaired));
        }
        // Exactly one pre-repair backup must exist under the profile's Backups folder, and search
        // must find the migrated note by a word from its text.
        Assert.Single(Directory.GetFiles(Path.Combine(profile.Directory, "Backups"), "pre-blockquote-indent-repair-*.db"));
        var hits = await new NoteDeepSearchService(profile.Store).SearchAsync(
            new NoteSearchRequest("pelican", NoteSearchScope.All, NoteSearchSortMode.Relevance, NoteSearchTimeFilter.AnyTime, false));
        Assert.Equal(noteId, Assert.Single(hits).NoteId);
    }
}
