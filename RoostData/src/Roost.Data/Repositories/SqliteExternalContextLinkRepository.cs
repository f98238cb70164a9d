/*
 * Stores a context's links to outside identities in ExternalContextLinks. The Columns list is
 * shared by the SELECT and the INSERT, and Parameters binds the same fifteen named values for both
 * insert and update. Those statements, the reader's ordinal mapping and the parameter list must
 * therefore change together when a column is added or moved.
 */
using Microsoft.Data.Sqlite;
using Roost.Core.Models;
using Roost.Core.Persistence;

namespace Roost.Data.Repositories;

/// <summary>
/// ExternalContextLinks: a context's outside identities, unique per (ContextId, Provider, ExternalKind, ExternalId).
/// </summary>
internal sealed class SqliteExternalContextLinkRepository : SqliteRepository, IExternalContextLinkRepository
{
    /// <summary>
    /// Order matters: ListForContextAsync reads columns 0 to 14 in this order, and the INSERT's
    /// VALUES list pairs its placeholders with these names by position.
    /// </summary>
    private const string Columns =
        "Id, ContextId, Provider, ExternalKind, ExternalId, ExternalPath, IdentityEvidenceVersion, IdentityEvidenceJson, " +
        "LastVerifiedUtc, LastResolutionKind, LastResolutionReason, LastRelinkUtc, LastRelinkWasForced, CreatedUtc, UpdatedUtc";

    public SqliteExternalContextLinkRepository(SqliteConnection connection, SqliteTransaction? transaction) : base(connection, transaction) { }

    /// <summary>
    /// Links come back oldest first, with Id breaking ties. The evidence version is checked with
    /// IsDBNull because the column may hold NULL and the property is an int?.
    /// </summary>
    public async Task<IReadOnlyList<ExternalContextLink>> ListForContextAsync(Guid contextId, CancellationToken cancellationToken = default) =>
        await QueryAsync(
                $"SELECT {Columns} FROM ExternalContextLinks WHERE ContextId = $context ORDER BY CreatedUtc, Id;",
                reader => new ExternalContextLink
                {
                    Id = ReadGuid(reader, 0),
                    ContextId = ReadGuid(reader, 1),
                    Provider = reader.GetString(2),
                    ExternalKind = reader.GetString(3),
                    ExternalId = reader.GetString(4),
                    ExternalPath = ReadNullableString(reader, 5),
                    IdentityEvidenceVersion = reader.IsDBNull(6) ? null : reader.GetInt32(6),
                    IdentityEvidenceJson = ReadNullableString(reader, 7),
                    LastVerifiedUtc = ReadNullableDate(reader, 8),
                    LastResolutionKind = ReadNullableString(reader, 9),
                    LastResolutionReason = ReadNullableString(reader, 10),
                    LastRelinkUtc = ReadNullableDate(reader, 11),
                    LastRelinkWasForced = reader.GetBoolean(12),
                    CreatedUtc = ReadDate(reader, 13),
                    UpdatedUtc = ReadDate(reader, 14)
                },
                cancellationToken,
                ("$context", contextId))
            .ConfigureAwait(false);

    /// <summary>
    /// In this single-dollar raw interpolated string only the braces interpolate, so {Columns} is
    /// spliced in while $id and the other placeholders stay literal parameter names.
    /// </summary>
    public Task AddAsync(ExternalContextLink link, CancellationToken cancellationToken = default) =>
        ExecuteAsync(
            $"""
            INSERT INTO ExternalContextLinks ({Columns})
            VALUES ($id, $context, $provider, $kind, $externalId, $path, $evidenceVersion, $evidenceJson,
                    $verified, $resolutionKind, $resolutionReason, $relink, $forced, $created, $updated);
            """,
            cancellationToken,
            Parameters(link));

    /// <summary>Rewrites every column of the link with its Id.</summary>
    public Task UpdateAsync(ExternalContextLink link, CancellationToken cancellationToken = default) =>
        ExecuteAsync(
            """
            UPDATE ExternalContextLinks SET
                ContextId = $context, Provider = $provider, ExternalKind = $kind, ExternalId = $externalId,
                ExternalPath = $path, IdentityEvidenceVersion = $evidenceVersion, IdentityEvidenceJson = $evidenceJson,
                LastVerifiedUtc = $verified, LastResolutionKind = $resolutionKind, LastResolutionReason = $resolutionReason,
                LastRelinkUtc = $relink, LastRelinkWasForced = $forced, CreatedUtc = $created, UpdatedUtc = $updated
            WHERE Id = $id;
            """,
            cancellationToken,
            Parameters(link));

    /// <summary>
    /// Only Id is bound here, unlike the full parameter set used by insert and update.
    /// </summary>
    public Task DeleteAsync(Guid linkId, CancellationToken cancellationToken = default) =>
        ExecuteAsync("DELETE FROM ExternalContextLinks WHERE Id = $id;", cancellationToken, ("$id", linkId));

    /// <summary>
    /// Null Provider, ExternalKind and ExternalId become empty strings, while the other nullable
    /// fields are bound as null. UpdateAsync also uses this set and rewrites CreatedUtc from it, so
    /// an update needs the link's original creation time.
    /// </summary>
    private static (string, object?)[] Parameters(ExternalContextLink link) =>
    [
        ("$id", link.Id),
        ("$context", link.ContextId),
        ("$provider", link.Provider ?? string.Empty),
        ("$kind", link.ExternalKind ?? string.Empty),
        ("$externalId", link.ExternalId ?? string.Empty),
        ("$path", link.ExternalPath),
        ("$evidenceVersion", link.IdentityEvidenceVersion),
        ("$evidenceJson", link.IdentityEvidenceJson),
        ("$verified", link.LastVerifiedUtc),
        ("$resolutionKind", link.LastResolutionKind),
        ("$resolutionReason", link.LastResolutionReason),
        ("$relink", link.LastRelinkUtc),
        ("$forced", link.LastRelinkWasForced),
        ("$created", link.CreatedUtc),
        ("$updated", link.UpdatedUtc)
    ];
}
