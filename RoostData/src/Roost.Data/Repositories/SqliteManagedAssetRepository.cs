/*
 * Reads and writes ManagedAssets rows through the base class helpers. The two queries share the
 * Columns list and the Map mapper, so the select order and Map's ordinals must change together. A
 * hash lookup yields the first matching row or null. The per-note listing joins each asset to the
 * smallest SortOrder among its references. Inserts store missing or non-positive dimensions as
 * NULL.
 */
using Microsoft.Data.Sqlite;
using Roost.Core.Models;
using Roost.Core.Persistence;

namespace Roost.Data.Repositories;

/// <summary>
/// ManagedAssets: stored files, unique by content hash.
/// </summary>
internal sealed class SqliteManagedAssetRepository : SqliteRepository, IManagedAssetRepository
{
    /// <summary>
    /// Fixes Map's ordinals, from AssetId at 0 to CreatedUtc at 9. The a. prefix keeps AssetId
    /// unambiguous where ListForNoteAsync joins the reference subquery, which also has an AssetId
    /// column.
    /// </summary>
    private const string Columns = "a.AssetId, a.Hash, a.MimeType, a.FileName, a.StoredPath, a.SourcePath, a.SizeBytes, a.Width, a.Height, a.CreatedUtc";

    public SqliteManagedAssetRepository(SqliteConnection connection, SqliteTransaction? transaction) : base(connection, transaction) { }

    /// <summary>
    /// QueryAsync loads every matching row into a list, and FirstOrDefault takes the first one. It
    /// returns null when no asset has this hash.
    /// </summary>
    public async Task<ManagedAsset?> GetByHashAsync(string hash, CancellationToken cancellationToken = default) =>
        (await QueryAsync($"SELECT {Columns} FROM ManagedAssets a WHERE a.Hash = $hash;", Map, cancellationToken, ("$hash", hash))
            .ConfigureAwait(false)).FirstOrDefault();

    /// <summary>
    /// A Width or Height that is null, zero or negative is written as NULL, so Map reads it back as
    /// null. For example, Width 0 is stored as NULL and comes back null. SizeBytes and the text
    /// columns are stored as given.
    /// </summary>
    public Task AddAsync(ManagedAsset asset, CancellationToken cancellationToken = default) =>
        ExecuteAsync(
            """
            INSERT INTO ManagedAssets (AssetId, Hash, MimeType, FileName, StoredPath, SourcePath, SizeBytes, Width, Height, CreatedUtc)
            VALUES ($id, $hash, $mime, $fileName, $storedPath, $sourcePath, $size, $width, $height, $created);
            """,
            cancellationToken,
            ("$id", asset.Id),
            ("$hash", asset.Hash),
            ("$mime", asset.MimeType),
            ("$fileName", asset.FileName),
            ("$storedPath", asset.StoredPath),
            ("$sourcePath", asset.SourcePath),
            ("$size", asset.SizeBytes),
            ("$width", asset.Width > 0 ? asset.Width : null),
            ("$height", asset.Height > 0 ? asset.Height : null),
            ("$created", asset.CreatedUtc));

    /// <summary>The assets a note references, each once, in the order of their first reference.</summary>
    public async Task<IReadOnlyList<ManagedAsset>> ListForNoteAsync(Guid noteId, CancellationToken cancellationToken = default) =>
        await QueryAsync(
                $"""
                SELECT {Columns} FROM ManagedAssets a
                JOIN (SELECT AssetId, MIN(SortOrder) AS FirstOrder FROM NoteAssetReferences WHERE NoteId = $note GROUP BY AssetId) r
                    ON r.AssetId = a.AssetId
                ORDER BY r.FirstOrder, a.CreatedUtc;
                """,
                Map,
                cancellationToken,
                ("$note", noteId))
            .ConfigureAwait(false);

    /// <summary>
    /// Reads columns by the position Columns gives them. Only SourcePath, Width and Height allow
    /// NULL here; a NULL in any other column would make the direct GetString, GetInt64 or ReadDate
    /// call fail.
    /// </summary>
    private static ManagedAsset Map(SqliteDataReader reader) => new()
    {
        Id = ReadGuid(reader, 0),
        Hash = reader.GetString(1),
        MimeType = reader.GetString(2),
        FileName = reader.GetString(3),
        StoredPath = reader.GetString(4),
        SourcePath = ReadNullableString(reader, 5),
        SizeBytes = reader.GetInt64(6),
        Width = reader.IsDBNull(7) ? null : reader.GetInt32(7),
        Height = reader.IsDBNull(8) ? null : reader.GetInt32(8),
        CreatedUtc = ReadDate(reader, 9)
    };
}
