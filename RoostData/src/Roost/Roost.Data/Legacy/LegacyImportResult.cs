namespace Roost.Data.Legacy;

/// <summary>
/// Describes the structured outcome of legacy migration scanning or import execution.
/// </summary>
/// <param name="Status">Overall outcome classification.</param>
/// <param name="ImportedNoteCount">Number of notes imported or validated by the current operation.</param>
/// <param name="Message">Human-readable result summary suitable for UI or tests.</param>
/// <param name="BackupPath">Backup file path created before mutating an existing SQLite database, when applicable.</param>
/// <param name="Exception">Underlying exception for failed operations, when available.</param>
public sealed record LegacyImportResult(LegacyImportStatus Status, int ImportedNoteCount, string Message, string? BackupPath = null, Exception? Exception = null)
{
}
