/*
 * Loads and upserts a note's single display-settings row. On write, the base conversion turns the
 * enums and booleans into integers; on read they are cast straight back from those integers. The
 * upsert replaces every setting on conflict but leaves the stored CreatedUtc in place. A blank
 * style id is replaced by the neutral one before it is written.
 */
using Microsoft.Data.Sqlite;
using Roost.Core.Models;
using Roost.Core.Persistence;

namespace Roost.Data.Repositories;

/// <summary>
/// NoteDisplaySettings: one row per note, upserted on NoteId.
/// </summary>
internal sealed class SqliteNoteDisplaySettingsRepository : SqliteRepository, INoteDisplaySettingsRepository
{
    public SqliteNoteDisplaySettingsRepository(SqliteConnection connection, SqliteTransaction? transaction) : base(connection, transaction) { }

    /// <summary>
    /// The reader ordinals 0 to 11 follow the SELECT list exactly, so any new column must be added
    /// to both. PresentationMode, ScreenAnchor and SpellcheckMode are cast from the integers that
    /// ToDbValue writes for enums, and the flags are read from the 1 or 0 written for booleans.
    /// Returns null when the note has no row.
    /// </summary>
    public async Task<NoteDisplaySettings?> GetForNoteAsync(Guid noteId, CancellationToken cancellationToken = default) =>
        (await QueryAsync(
                """
                SELECT NoteId, PresentationMode, ScreenAnchor, HorizontalAnchorOffset, VerticalAnchorOffset, LockPosition,
                       Collapsed, IsPinnedToDesktop, VisualStyleId, SpellcheckMode, CreatedUtc, UpdatedUtc
                FROM NoteDisplaySettings WHERE NoteId = $note;
                """,
                reader => new NoteDisplaySettings
                {
                    NoteId = ReadGuid(reader, 0),
                    PresentationMode = (NotePresentationMode)reader.GetInt32(1),
                    ScreenAnchor = (ScreenAnchor)reader.GetInt32(2),
                    HorizontalAnchorOffset = reader.GetDouble(3),
                    VerticalAnchorOffset = reader.GetDouble(4),
                    LockPosition = reader.GetBoolean(5),
                    Collapsed = reader.GetBoolean(6),
                    IsPinnedToDesktop = reader.GetBoolean(7),
                    VisualStyleId = reader.GetString(8),
                    SpellcheckMode = (NoteSpellcheckMode)reader.GetInt32(9),
                    CreatedUtc = ReadDate(reader, 10),
                    UpdatedUtc = ReadDate(reader, 11)
                },
                cancellationToken,
                ("$note", noteId))
            .ConfigureAwait(false)).FirstOrDefault();

    /// <summary>
    /// On a NoteId conflict, every column except NoteId and CreatedUtc is overwritten. For example,
    /// a first upsert with creation time T1 followed by a second with T2 keeps T1, while UpdatedUtc
    /// takes the second value. A VisualStyleId that is null, empty or only whitespace, such as "
    /// ", is stored as NoteVisualStyleIds.Neutral instead.
    /// </summary>
    public Task UpsertAsync(NoteDisplaySettings settings, CancellationToken cancellationToken = default) =>
        ExecuteAsync(
            """
            INSERT INTO NoteDisplaySettings
                (NoteId, PresentationMode, ScreenAnchor, HorizontalAnchorOffset, VerticalAnchorOffset, LockPosition,
                 Collapsed, IsPinnedToDesktop, VisualStyleId, SpellcheckMode, CreatedUtc, UpdatedUtc)
            VALUES ($note, $mode, $anchor, $horizontal, $vertical, $lock, $collapsed, $pinned, $style, $spellcheck, $created, $updated)
            ON CONFLICT(NoteId) DO UPDATE SET
                PresentationMode = excluded.PresentationMode, ScreenAnchor = excluded.ScreenAnchor,
                HorizontalAnchorOffset = excluded.HorizontalAnchorOffset, VerticalAnchorOffset = excluded.VerticalAnchorOffset,
                LockPosition = excluded.LockPosition, Collapsed = excluded.Collapsed,
                IsPinnedToDesktop = excluded.IsPinnedToDesktop, VisualStyleId = excluded.VisualStyleId,
                SpellcheckMode = excluded.SpellcheckMode, UpdatedUtc = excluded.UpdatedUtc;
            """,
            cancellationToken,
            ("$note", settings.NoteId),
            ("$mode", settings.PresentationMode),
            ("$anchor", settings.ScreenAnchor),
            ("$horizontal", settings.HorizontalAnchorOffset),
            ("$vertical", settings.VerticalAnchorOffset),
            ("$lock", settings.LockPosition),
            ("$collapsed", settings.Collapsed),
            ("$pinned", settings.IsPinnedToDesktop),
            ("$style", string.IsNullOrWhiteSpace(settings.VisualStyleId) ? NoteVisualStyleIds.Neutral : settings.VisualStyleId),
            ("$spellcheck", settings.SpellcheckMode),
            ("$created", settings.CreatedUtc),
            ("$updated", settings.UpdatedUtc));
}
