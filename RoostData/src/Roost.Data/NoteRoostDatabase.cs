using System.Data.Common;
using Microsoft.Data.Sqlite;
using Roost.Data.Migrations;

namespace Roost.Data;

/// <summary>
/// Owns the local SQLite database, schema migrations, and connections.
/// </summary>
public sealed class NoteRoostDatabase
{
    /// <summary>
    /// Initializes the database at the resolved local application-data path.
    /// </summary>
    public NoteRoostDatabase()
        : this(NoteRoostDataPaths.ResolveDatabasePath())
    {
    }

    /// <summary>
    /// Initializes the database at an explicit file path, primarily for tests.
    /// </summary>
    /// <param name="databasePath">The SQLite database file path.</param>
    public NoteRoostDatabase(string databasePath)
    {
        // A relative path is fixed against the current directory here, so a later change of
        // working directory does not move the database.
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);
        DatabasePath = Path.GetFullPath(databasePath);
    }

    /// <summary>
    /// Gets the absolute SQLite database path.
    /// </summary>
    public string DatabasePath { get; }

    /// <summary>
    /// Gets the directory containing the database.
    /// </summary>
    public string DataDirectory =>
        Path.GetDirectoryName(DatabasePath)
        ?? throw new InvalidOperationException("The ClingNote database path has no containing directory.");

    /// <summary>
    /// Creates the app-data directory and applies pending schema migrations.
    /// </summary>
    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        // Migrations run before the repair, so the repair always works against the migrated
        // schema.
        Directory.CreateDirectory(DataDirectory);
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await SqliteMigrationRunner.ApplyAsync(connection, cancellationToken).ConfigureAwait(false);
        await BlockquoteIndentRepair.ApplyAsync(connection, DataDirectory, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Opens a SQLite connection with foreign keys enabled.
    /// </summary>
    public async Task<SqliteConnection> OpenConnectionAsync(CancellationToken cancellationToken = default)
    {
        // The folder is created here too because this can be called without InitializeAsync.
        // ReadWriteCreate creates the file but not its directory.
        Directory.CreateDirectory(DataDirectory);
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = DatabasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            ForeignKeys = true
        };

        var connection = new SqliteConnection(builder.ToString());
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

        await using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA foreign_keys = ON;";
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        // The caller owns the returned open connection and must dispose it.
        return connection;
    }
}
