/*
 * Reads and inserts the window-matching rules of one context through the SqliteRepository query
 * and execute helpers. Both work on the connection and optional transaction the session passes in.
 */
using Microsoft.Data.Sqlite;
using Roost.Core.Models;
using Roost.Core.Persistence;

namespace Roost.Data.Repositories;

/// <summary>
/// ContextMatchers: the window rules of a context, unique per (ContextId, Kind, Value).
/// </summary>
internal sealed class SqliteContextMatcherRepository : SqliteRepository, IContextMatcherRepository
{
    public SqliteContextMatcherRepository(SqliteConnection connection, SqliteTransaction? transaction) : base(connection, transaction) { }

    /// <summary>
    /// The mapper reads by column position, so its indexes must follow the SELECT list. The ORDER
    /// BY ends on Id, so rows with equal Kind and CreatedUtc still come back in a fixed order.
    /// </summary>
    public async Task<IReadOnlyList<ContextMatcher>> ListForContextAsync(Guid contextId, CancellationToken cancellationToken = default) =>
        await QueryAsync(
                """
                SELECT Id, ContextId, Kind, Value, IsRequired, CreatedUtc, UpdatedUtc
                FROM ContextMatchers WHERE ContextId = $context ORDER BY Kind, CreatedUtc, Id;
                """,
                reader => new ContextMatcher
                {
                    Id = ReadGuid(reader, 0),
                    ContextId = ReadGuid(reader, 1),
                    Kind = (MatcherKind)reader.GetInt32(2),
                    Value = reader.GetString(3),
                    IsRequired = reader.GetBoolean(4),
                    CreatedUtc = ReadDate(reader, 5),
                    UpdatedUtc = ReadDate(reader, 6)
                },
                cancellationToken,
                ("$context", contextId))
            .ConfigureAwait(false);

    /// <summary>
    /// A null Value is stored as an empty string, so under the unique (ContextId, Kind, Value) rule
    /// a null value and an empty value count as the same.
    /// </summary>
    public Task AddAsync(ContextMatcher matcher, CancellationToken cancellationToken = default) =>
        ExecuteAsync(
            """
            INSERT INTO ContextMatchers (Id, ContextId, Kind, Value, IsRequired, CreatedUtc, UpdatedUtc)
            VALUES ($id, $context, $kind, $value, $required, $created, $updated);
            """,
            cancellationToken,
            ("$id", matcher.Id),
            ("$context", matcher.ContextId),
            ("$kind", matcher.Kind),
            ("$value", matcher.Value ?? string.Empty),
            ("$required", matcher.IsRequired),
            ("$created", matcher.CreatedUtc),
            ("$updated", matcher.UpdatedUtc));
}
