/*
 * Holds the connection and optional transaction that every derived repository runs on, and
 * converts values in both directions. Writes go through CreateCommand, which passes each parameter
 * through ToDbValue. Reads go through QueryAsync with a per-row mapper, and the Read helpers
 * reverse those conversions. ExecuteAsync and QueryAsync each create, run and dispose their own
 * command.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace Roost.Data.Repositories;

/// <summary>
/// Base of the SQLite repositories: one connection and an optional transaction shared by a session.
/// Guids are stored as "D" text, dates as round-trip "O" text in UTC, booleans and enums as integers.
/// </summary>
internal abstract class SqliteRepository
{
    private readonly SqliteConnection _connection;
    private readonly SqliteTransaction? _transaction;

    protected SqliteRepository(SqliteConnection connection, SqliteTransaction? transaction)
    {
        // A null connection is rejected here. A null transaction is accepted, and commands then
        // run without one.
        _connection = connection ?? throw new ArgumentNullException(nameof(connection));
        _transaction = transaction;
    }

    /// <summary>Creates a command in the session's transaction; parameter values are converted to their stored form.</summary>
    protected SqliteCommand CreateCommand(string sql, params (string Name, object? Value)[] parameters)
    {
        SqliteCommand command = _connection.CreateCommand();
        // Every command is bound to the session transaction. Microsoft.Data.Sqlite requires a
        // command to carry the pending transaction of its connection before it will execute.
        command.Transaction = _transaction;
        command.CommandText = sql;
        foreach ((string name, object? value) in parameters)
            command.Parameters.AddWithValue(name, ToDbValue(value));
        return command;
    }

    protected async Task<int> ExecuteAsync(string sql, CancellationToken cancellationToken, params (string Name, object? Value)[] parameters)
    {
        await using SqliteCommand command = CreateCommand(sql, parameters);
        // Returns the count of changed rows. SqliteRoostNoteRepository.UpdateAsync uses this count
        // to decide whether to re-index the note.
        return await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    protected async Task<List<T>> QueryAsync<T>(
        string sql,
        Func<SqliteDataReader, T> map,
        CancellationToken cancellationToken,
        params (string Name, object? Value)[] parameters)
    {
        // Reads every row into memory before returning, so single-row lookups call FirstOrDefault
        // on a full list. The reader and command are disposed before the list is handed back.
        List<T> results = [];
        await using SqliteCommand command = CreateCommand(sql, parameters);
        await using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            results.Add(map(reader));
        return results;
    }

    protected static string GuidText(Guid value) => value.ToString("D");

    protected static Guid ReadGuid(SqliteDataReader reader, int ordinal) => Guid.Parse(reader.GetString(ordinal));

    protected static Guid? ReadNullableGuid(SqliteDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? null : ReadGuid(reader, ordinal);

    protected static string? ReadNullableString(SqliteDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);

    /// <summary>
    /// RoundtripKind parses the "O" text ToDbValue writes and keeps its +00:00 offset.
    /// </summary>
    protected static DateTimeOffset ReadDate(SqliteDataReader reader, int ordinal) =>
        DateTimeOffset.Parse(reader.GetString(ordinal), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);

    protected static DateTimeOffset? ReadNullableDate(SqliteDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? null : ReadDate(reader, ordinal);

    /// <summary>
    /// Null, including an empty nullable, is sent as DBNull. A DateTimeOffset is moved to UTC
    /// first, so 10:00 at +02:00 is stored as 08:00 with +00:00. Booleans become 1 or 0, and enums
    /// become their int value. Strings and numbers pass through unchanged.
    /// </summary>
    private static object ToDbValue(object? value) => value switch
    {
        null => DBNull.Value,
        Guid guid => GuidText(guid),
        DateTimeOffset date => date.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture),
        bool flag => flag ? 1 : 0,
        Enum item => Convert.ToInt32(item, CultureInfo.InvariantCulture),
        _ => value
    };
}
