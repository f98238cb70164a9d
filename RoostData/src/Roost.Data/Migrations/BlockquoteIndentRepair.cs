/*
 * Runs a one-time repair that resets the paragraph IndentLevel to zero on every blockQuote block
 * in stored note documents. If DataRepairs already holds a row for RepairName it returns at once.
 * Otherwise it reads each non-empty FormattedContent, decodes it with the rich-text codec, walks
 * blocks at any depth and keeps only the documents that changed. When any changed, it writes a
 * copy of the database to a Backups folder, then rewrites those rows and inserts the DataRepairs
 * marker in one transaction. When none changed, it records the marker anyway so later runs skip
 * the scan.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using Roost.Core.Models;

namespace Roost.Data.Migrations;

/// <summary>
/// Serialized blockquotes must not contain a non-zero paragraph IndentLevel.
/// Normalize existing note documents once before the repair is recorded.
/// </summary>
internal static class BlockquoteIndentRepair
{
    private const string RepairName = "BlockquoteIndentLevelNormalization_2026_08_21";

    public static async Task ApplyAsync(SqliteConnection connection, string dataDirectory, CancellationToken cancellationToken)
    {
        await using SqliteCommand check = connection.CreateCommand();
        check.CommandText = "SELECT 1 FROM DataRepairs WHERE Name = $name;";
        check.Parameters.AddWithValue("$name", RepairName);
        // ExecuteScalarAsync yields null when no row matches, so a non-null result means the
        // repair was already recorded and nothing is read or written.
        if (await check.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) is not null) return;

        // Repairs are gathered in memory and the reader is disposed at the end of the using block
        // before any UPDATE runs on the same connection.
        List<(string Id, string Json)> pendingUpdates = [];
        await using (SqliteCommand read = connection.CreateCommand())
        {
            read.CommandText = "SELECT Id, FormattedContent FROM RoostNotes WHERE FormattedContent IS NOT NULL AND FormattedContent != '';";
            await using SqliteDataReader reader = await read.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                string id = reader.GetString(0);
                string json = reader.GetString(1);
                // Documents that fail to decode, are unsupported or need no change are left out,
                // so their rows are never rewritten.
                if (TryNormalize(json, out string? repaired))
                    pendingUpdates.Add((id, repaired!));
            }
        }

        if (pendingUpdates.Count > 0)
        {
            // The snapshot is taken before the transaction begins, since SQLite refuses VACUUM
            // inside an open transaction, and it therefore holds the content from before the
            // repair.
            await CreatePreRepairSnapshotAsync(connection, dataDirectory, cancellationToken).ConfigureAwait(false);
            await using SqliteTransaction transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                foreach ((string id, string json) in pendingUpdates)
                {
                    await using SqliteCommand update = connection.CreateCommand();
                    update.Transaction = transaction;
                    update.CommandText = "UPDATE RoostNotes SET FormattedContent = $content WHERE Id = $id;";
                    update.Parameters.AddWithValue("$content", json);
                    update.Parameters.AddWithValue("$id", id);
                    await update.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                }

                // The marker is written in the same transaction as the updates, so it exists only
                // if every update also commits.
                await RecordAppliedAsync(connection, transaction, cancellationToken).ConfigureAwait(false);
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                // Rolling back discards both the partial updates and the marker, and rethrowing
                // leaves the repair unrecorded so the next run tries again.
                await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
                throw;
            }
        }
        else
        {
            // With nothing to repair, no snapshot is made, but the marker is still committed so
            // the scan is not repeated.
            await using SqliteTransaction transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
            await RecordAppliedAsync(connection, transaction, cancellationToken).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    private static async Task RecordAppliedAsync(SqliteConnection connection, SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        await using SqliteCommand record = connection.CreateCommand();
        record.Transaction = transaction;
        record.CommandText = "INSERT INTO DataRepairs (Name, AppliedUtc) VALUES ($name, $appliedUtc);";
        record.Parameters.AddWithValue("$name", RepairName);
        // Round-trip "O" format with invariant culture gives a culture-independent UTC timestamp
        // string.
        record.Parameters.AddWithValue("$appliedUtc", DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));
        await record.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    private static async Task<string> CreatePreRepairSnapshotAsync(SqliteConnection connection, string dataDirectory,
        CancellationToken cancellationToken)
    {
        string backups = Path.Combine(dataDirectory, "Backups");
        Directory.CreateDirectory(backups);
        // The file name carries the UTC time to the second, for example
        // pre-blockquote-indent-repair-20240102-030405.db.
        string path = Path.Combine(backups, $"pre-blockquote-indent-repair-{DateTimeOffset.UtcNow:yyyyMMdd-HHmmss}.db");
        await using SqliteCommand vacuum = connection.CreateCommand();
        vacuum.CommandText = "VACUUM INTO $path;";
        vacuum.Parameters.AddWithValue("$path", path);
        await vacuum.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        return path;
    }

    private static bool TryNormalize(string json, out string? repaired)
    {
        repaired = null;
        RichTextLoadResult load = RichTextDocumentCodec.Deserialize(json);
        // An unsupported result or a null document returns false with repaired left null.
        if (!load.IsSupported || load.Document is null) return false;

        bool changed = false;
        // Mutates blocks in place and sets the captured changed flag; it recurses into Children of
        // every block, blockquotes included, so nested quotes are normalized too.
        void Walk(IEnumerable<RichTextBlock> blocks)
        {
            foreach (RichTextBlock block in blocks)
            {
                if (block.Type == "blockQuote" && block.IndentLevel != 0)
                {
                    block.IndentLevel = 0;
                    changed = true;
                }
                if (block.Children.Count > 0)
                    Walk(block.Children);
            }
        }

        Walk(load.Document.Blocks);
        // Returning false here keeps an already-valid document from being re-serialized and
        // written back.
        if (!changed) return false;
        repaired = RichTextDocumentCodec.Serialize(load.Document);
        return true;
    }
}
