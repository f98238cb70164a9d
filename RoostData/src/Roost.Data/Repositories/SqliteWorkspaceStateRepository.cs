using System.Text.Json;
using Microsoft.Data.Sqlite;
using Roost.Core.Models;
using Roost.Core.Persistence;

namespace Roost.Data.Repositories;

/// <summary>
/// WorkspaceState: one row per profile; tabs and context sessions are JSON, values are clamped to the table's CHECKs.
/// </summary>
internal sealed class SqliteWorkspaceStateRepository : SqliteRepository, IWorkspaceStateRepository
{
    /// <summary>
    /// This order drives both UpsertAsync's generated SQL and Map's ordinals. Each parameter name
    /// must be "$" plus the exact column name. ProfileId must stay first, because the upsert's SET
    /// list skips the first column.
    /// </summary>
    private const string Columns =
        "ProfileId, OpenTabsJson, ActiveTabId, SplitNoteId, SplitRatio, OutlineVisible, PanelMode, ZoomPercent, WordWrap, Theme, " +
        "SidebarWidth, ActiveContextKey, ContextSessionsJson, ShellLeftPaneWidth, ShellRightPaneWidth, ShellLeftPaneVisible, " +
        "ShellRightPaneVisible, ShellNoteSwitcherVisible, ShellLibraryPreviewVisible, LastVisibleLibraryPage, ShellLibraryRightPaneWidth, " +
        "PreTrialProReminderCount, PreTrialProRemindersSuppressed, PostTrialProReminderCount, PostTrialProRemindersSuppressed, " +
        "AutomaticBackupsEnabled, AutomaticBackupFailureCount, LastAutomaticBackupFailureUtc, UpdatedUtc";

    public SqliteWorkspaceStateRepository(SqliteConnection connection, SqliteTransaction? transaction) : base(connection, transaction) { }

    /// <summary>
    /// A null or blank profile id reads the default profile, the same key the upsert stores.
    /// </summary>
    public async Task<WorkspaceState?> GetAsync(string profileId = WorkspaceState.DefaultProfileId, CancellationToken cancellationToken = default) =>
        (await QueryAsync(
                $"SELECT {Columns} FROM WorkspaceState WHERE ProfileId = $profile;",
                Map,
                cancellationToken,
                ("$profile", ProfileKey(profileId)))
            .ConfigureAwait(false)).FirstOrDefault();

    public Task UpsertAsync(WorkspaceState state, CancellationToken cancellationToken = default)
    {
        // Relies on the columns being separated by exactly ", ", which the concatenated fragments
        // preserve.
        string[] columns = Columns.Split(", ");
        string values = string.Join(", ", columns.Select(column => "$" + column));
        // Skip(1) leaves ProfileId, the conflict key, out of the SET list.
        string assignments = string.Join(", ", columns.Skip(1).Select(column => $"{column} = excluded.{column}"));
        // Examples of the clamping: ZoomPercent 300 stores 200, and a NaN SplitRatio stores 0.5.
        // An undefined Theme stores System, a blank PanelMode stores "outline", and negative
        // counts store 0. Null lists are stored as "[]". The shell pane widths pass through
        // unclamped and may be null.
        return ExecuteAsync(
            $"INSERT INTO WorkspaceState ({Columns}) VALUES ({values}) ON CONFLICT(ProfileId) DO UPDATE SET {assignments};",
            cancellationToken,
            ("$ProfileId", ProfileKey(state.ProfileId)),
            ("$OpenTabsJson", JsonSerializer.Serialize(state.OpenTabIds ?? [])),
            ("$ActiveTabId", state.ActiveTabId),
            ("$SplitNoteId", state.SplitNoteId),
            ("$SplitRatio", Clamp(state.SplitRatio, 0.2, 0.8, 0.5)),
            ("$OutlineVisible", state.OutlineVisible),
            ("$PanelMode", string.IsNullOrWhiteSpace(state.PanelMode) ? "outline" : state.PanelMode),
            ("$ZoomPercent", Clamp(state.ZoomPercent, 50, 200, 100)),
            ("$WordWrap", state.WordWrap),
            ("$Theme", Enum.IsDefined(state.Theme) ? state.Theme : WorkspaceTheme.System),
            ("$SidebarWidth", Clamp(state.SidebarWidth, 210, 360, 250)),
            ("$ActiveContextKey", state.ActiveContextKey),
            ("$ContextSessionsJson", JsonSerializer.Serialize(state.ContextSessions ?? [])),
            ("$ShellLeftPaneWidth", state.ShellLeftPaneWidth),
            ("$ShellRightPaneWidth", state.ShellRightPaneWidth),
            ("$ShellLeftPaneVisible", state.ShellLeftPaneVisible),
            ("$ShellRightPaneVisible", state.ShellRightPaneVisible),
            ("$ShellNoteSwitcherVisible", state.ShellNoteSwitcherVisible),
            ("$ShellLibraryPreviewVisible", state.ShellLibraryPreviewVisible),
            ("$LastVisibleLibraryPage", state.LastVisibleLibraryPage),
            ("$ShellLibraryRightPaneWidth", state.ShellLibraryRightPaneWidth),
            ("$PreTrialProReminderCount", Math.Max(state.PreTrialProReminderCount, 0)),
            ("$PreTrialProRemindersSuppressed", state.PreTrialProRemindersSuppressed),
            ("$PostTrialProReminderCount", Math.Max(state.PostTrialProReminderCount, 0)),
            ("$PostTrialProRemindersSuppressed", state.PostTrialProRemindersSuppressed),
            ("$AutomaticBackupsEnabled", state.AutomaticBackupsEnabled),
            ("$AutomaticBackupFailureCount", Math.Max(state.AutomaticBackupFailureCount, 0)),
            ("$LastAutomaticBackupFailureUtc", state.LastAutomaticBackupFailureUtc),
            ("$UpdatedUtc", state.UpdatedUtc));
    }

    /// <summary>
    /// Example: null, "" or "  " all map to WorkspaceState.DefaultProfileId.
    /// </summary>
    private static string ProfileKey(string? profileId) =>
        string.IsNullOrWhiteSpace(profileId) ? WorkspaceState.DefaultProfileId : profileId;

    /// <summary>
    /// The NaN check is needed because Math.Clamp returns NaN for NaN input. Infinities clamp to
    /// min or max.
    /// </summary>
    private static double Clamp(double value, double min, double max, double fallback) =>
        double.IsNaN(value) ? fallback : Math.Clamp(value, min, max);

    /// <summary>Reads a JSON list column; a damaged value reads as empty rather than losing the whole workspace.</summary>
    private static List<T> ReadList<T>(SqliteDataReader reader, int ordinal)
    {
        try
        {
            // A stored JSON null deserializes to null and also reads as empty. Only JsonException
            // is caught.
            return JsonSerializer.Deserialize<List<T>>(reader.GetString(ordinal)) ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    /// <summary>
    /// Null means the pane width was never set.
    /// </summary>
    private static double? ReadNullableDouble(SqliteDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? null : reader.GetDouble(ordinal);

    /// <summary>
    /// Values are read as stored without clamping again; rows written by UpsertAsync are already
    /// within range.
    /// </summary>
    private static WorkspaceState Map(SqliteDataReader reader) => new()
    {
        ProfileId = reader.GetString(0),
        OpenTabIds = ReadList<Guid>(reader, 1),
        ActiveTabId = ReadNullableGuid(reader, 2),
        SplitNoteId = ReadNullableGuid(reader, 3),
        SplitRatio = reader.GetDouble(4),
        OutlineVisible = reader.GetBoolean(5),
        PanelMode = reader.GetString(6),
        ZoomPercent = reader.GetDouble(7),
        WordWrap = reader.GetBoolean(8),
        Theme = (WorkspaceTheme)reader.GetInt32(9),
        SidebarWidth = reader.GetDouble(10),
        ActiveContextKey = ReadNullableString(reader, 11),
        ContextSessions = ReadList<WorkspaceContextSessionState>(reader, 12),
        ShellLeftPaneWidth = ReadNullableDouble(reader, 13),
        ShellRightPaneWidth = ReadNullableDouble(reader, 14),
        ShellLeftPaneVisible = reader.GetBoolean(15),
        ShellRightPaneVisible = reader.GetBoolean(16),
        ShellNoteSwitcherVisible = reader.GetBoolean(17),
        ShellLibraryPreviewVisible = reader.GetBoolean(18),
        LastVisibleLibraryPage = ReadNullableString(reader, 19),
        ShellLibraryRightPaneWidth = ReadNullableDouble(reader, 20),
        PreTrialProReminderCount = reader.GetInt32(21),
        PreTrialProRemindersSuppressed = reader.GetBoolean(22),
        PostTrialProReminderCount = reader.GetInt32(23),
        PostTrialProRemindersSuppressed = reader.GetBoolean(24),
        AutomaticBackupsEnabled = reader.GetBoolean(25),
        AutomaticBackupFailureCount = reader.GetInt32(26),
        LastAutomaticBackupFailureUtc = ReadNullableDate(reader, 27),
        UpdatedUtc = ReadDate(reader, 28)
    };
}
