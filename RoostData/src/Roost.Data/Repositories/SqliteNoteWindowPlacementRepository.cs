/*
 * Loads and upserts a note's window placement. Before a write, the Finite and Positive helpers
 * correct the geometry. A non-finite Left or Top becomes 0. A Width or Height that is non-finite,
 * zero or negative falls back to 320 or 280. The LeftPosition and TopPosition columns map to the
 * Left and Top properties.
 */
using Microsoft.Data.Sqlite;
using Roost.Core.Models;
using Roost.Core.Persistence;

namespace Roost.Data.Repositories;

/// <summary>
/// NoteWindowPlacements: one row per note; upserts key on NoteId and keep the stored Id and CreatedUtc.
/// </summary>
internal sealed class SqliteNoteWindowPlacementRepository : SqliteRepository, INoteWindowPlacementRepository
{
    /// <summary>
    /// The fallbacks that Positive applies to Width and Height in UpsertAsync.
    /// </summary>
    private const double DefaultWidth = 320;
    private const double DefaultHeight = 280;

    public SqliteNoteWindowPlacementRepository(SqliteConnection connection, SqliteTransaction? transaction) : base(connection, transaction) { }

    /// <summary>
    /// Returns null when the note has no placement row. MonitorDeviceName may be NULL; all other
    /// columns are read as non-null.
    /// </summary>
    public async Task<NoteWindowPlacement?> GetForNoteAsync(Guid noteId, CancellationToken cancellationToken = default) =>
        (await QueryAsync(
                """
                SELECT Id, NoteId, LeftPosition, TopPosition, Width, Height, MonitorDeviceName, WasOpen, CreatedUtc, UpdatedUtc
                FROM NoteWindowPlacements WHERE NoteId = $note;
                """,
                reader => new NoteWindowPlacement
                {
                    Id = ReadGuid(reader, 0),
                    NoteId = ReadGuid(reader, 1),
                    Left = reader.GetDouble(2),
                    Top = reader.GetDouble(3),
                    Width = reader.GetDouble(4),
                    Height = reader.GetDouble(5),
                    MonitorDeviceName = ReadNullableString(reader, 6),
                    WasOpen = reader.GetBoolean(7),
                    CreatedUtc = ReadDate(reader, 8),
                    UpdatedUtc = ReadDate(reader, 9)
                },
                cancellationToken,
                ("$note", noteId))
            .ConfigureAwait(false)).FirstOrDefault();

    /// <summary>
    /// Worked case: Width NaN and Height -5 are stored as 320 and 280, and a Left of positive
    /// infinity is stored as 0. On conflict, a null MonitorDeviceName overwrites the stored name
    /// with NULL. The Id and CreatedUtc passed in are written only when the row is new.
    /// </summary>
    public Task UpsertAsync(NoteWindowPlacement placement, CancellationToken cancellationToken = default) =>
        ExecuteAsync(
            """
            INSERT INTO NoteWindowPlacements
                (Id, NoteId, LeftPosition, TopPosition, Width, Height, MonitorDeviceName, WasOpen, CreatedUtc, UpdatedUtc)
            VALUES ($id, $note, $left, $top, $width, $height, $monitor, $wasOpen, $created, $updated)
            ON CONFLICT(NoteId) DO UPDATE SET
                LeftPosition = excluded.LeftPosition, TopPosition = excluded.TopPosition,
                Width = excluded.Width, Height = excluded.Height, MonitorDeviceName = excluded.MonitorDeviceName,
                WasOpen = excluded.WasOpen, UpdatedUtc = excluded.UpdatedUtc;
            """,
            cancellationToken,
            ("$id", placement.Id),
            ("$note", placement.NoteId),
            ("$left", Finite(placement.Left, 0)),
            ("$top", Finite(placement.Top, 0)),
            ("$width", Positive(placement.Width, DefaultWidth)),
            ("$height", Positive(placement.Height, DefaultHeight)),
            ("$monitor", placement.MonitorDeviceName),
            ("$wasOpen", placement.WasOpen),
            ("$created", placement.CreatedUtc),
            ("$updated", placement.UpdatedUtc));

    /// <summary>
    /// Only NaN and the infinities are replaced. Negative and zero positions pass through
    /// unchanged, so -40 stays -40.
    /// </summary>
    private static double Finite(double value, double fallback) => double.IsFinite(value) ? value : fallback;

    /// <summary>
    /// Zero also falls back, unlike in Finite. For example, Width 0 becomes 320.
    /// </summary>
    private static double Positive(double value, double fallback) => double.IsFinite(value) && value > 0 ? value : fallback;
}
