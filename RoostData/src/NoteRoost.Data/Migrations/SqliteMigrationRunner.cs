/*
 * Brings a SQLite database up to the schema defined by an ordered, in-code list of numbered
 * migrations. ApplyThroughAsync first makes sure the SchemaMigrations tracking table exists and
 * reads the versions already recorded there. It then walks the list in array order and runs each
 * unrecorded migration whose version does not exceed the requested limit. Each migration's SQL and
 * its SchemaMigrations row are written in one transaction, so a version is recorded exactly when
 * its changes are committed. ApplyAsync is the usual entry point and targets the whole list. The
 * caller supplies an open connection with no transaction already active on it, because each
 * migration begins its own.
 */
using Microsoft.Data.Sqlite;

namespace Roost.Data.Migrations;

/// <summary>Runs ordered SQLite migrations transactionally and records each applied version.</summary>
internal static class SqliteMigrationRunner
{
    /// <summary>
    /// Each entry pairs a version, a name copied into SchemaMigrations, and a SQL batch that may
    /// hold several statements. Versions run from 1 to 25 in array order and match their positions,
    /// which ApplyAsync and the range check rely on when they treat Migrations.Length as the
    /// highest version. A database skips every version it has recorded, so editing an existing
    /// entry's SQL never reaches databases that already ran it; new steps go at the end with the
    /// next number. Some batches move data as well as schema, such as version 5, which seeds a
    /// NoteDisplaySettings row for each existing note.
    /// </summary>
    private static readonly SqliteMigration[] Migrations =
    [
        new(1, "Initial NoteRoost schema", """
            CREATE TABLE RoostContexts (
                Id          TEXT PRIMARY KEY,
                DisplayName TEXT NOT NULL,
                Kind        INTEGER NOT NULL,
                CreatedUtc  TEXT NOT NULL,
                UpdatedUtc  TEXT NOT NULL
            );

            CREATE TABLE RoostNotes (
                Id          TEXT PRIMARY KEY,
                ContextId   TEXT NULL REFERENCES RoostContexts(Id) ON DELETE SET NULL,
                Title       TEXT NULL,
                Text        TEXT NOT NULL,
                WasOpen     INTEGER NOT NULL DEFAULT 0 CHECK (WasOpen IN (0, 1)),
                CreatedUtc  TEXT NOT NULL,
                UpdatedUtc  TEXT NOT NULL
            );

            CREATE TABLE ContextMatchers (
                Id          TEXT PRIMARY KEY,
                ContextId   TEXT NOT NULL REFERENCES RoostContexts(Id) ON DELETE CASCADE,
                Kind        INTEGER NOT NULL,
                Value       TEXT NOT NULL,
                IsRequired  INTEGER NOT NULL DEFAULT 1 CHECK (IsRequired IN (0, 1)),
                CreatedUtc  TEXT NOT NULL,
                UpdatedUtc  TEXT NOT NULL
            );

            CREATE TABLE NoteWindowPlacements (
                Id                  TEXT PRIMARY KEY,
                NoteId              TEXT NOT NULL UNIQUE REFERENCES RoostNotes(Id) ON DELETE CASCADE,
                LeftPosition        REAL NOT NULL,
                TopPosition         REAL NOT NULL,
                Width               REAL NOT NULL CHECK (Width > 0),
                Height              REAL NOT NULL CHECK (Height > 0),
                MonitorDeviceName   TEXT NULL,
                CreatedUtc          TEXT NOT NULL,
                UpdatedUtc          TEXT NOT NULL
            );

            CREATE TABLE ExternalContextLinks (
                Id              TEXT PRIMARY KEY,
                ContextId       TEXT NOT NULL REFERENCES RoostContexts(Id) ON DELETE CASCADE,
                Provider        TEXT NOT NULL,
                ExternalKind    TEXT NOT NULL,
                ExternalId      TEXT NOT NULL,
                ExternalPath    TEXT NULL,
                CreatedUtc      TEXT NOT NULL,
                UpdatedUtc      TEXT NOT NULL
            );

            CREATE TABLE LegacyImports (
                SourceName      TEXT PRIMARY KEY,
                ImportedUtc     TEXT NOT NULL,
                ImportedCount  INTEGER NOT NULL,
                BackupPath      TEXT NULL
            );
            """),
        new(2, "Persistence indexes", """
            CREATE INDEX IX_RoostNotes_ContextId ON RoostNotes(ContextId);
            CREATE INDEX IX_ContextMatchers_ContextId ON ContextMatchers(ContextId);
            CREATE INDEX IX_ContextMatchers_Kind_Value ON ContextMatchers(Kind, Value);
            CREATE INDEX IX_ExternalContextLinks_ContextId ON ExternalContextLinks(ContextId);
            CREATE UNIQUE INDEX UX_ExternalContextLinks_Identity
                ON ExternalContextLinks(ContextId, Provider, ExternalKind, ExternalId);
            """),
        new(3, "General note window settings", """
            ALTER TABLE RoostNotes ADD COLUMN SortOrder INTEGER NULL;
            ALTER TABLE RoostNotes ADD COLUMN AlwaysOnTop INTEGER NOT NULL DEFAULT 0
                CHECK (AlwaysOnTop IN (0, 1));
            CREATE INDEX IX_RoostNotes_SortOrder_UpdatedUtc
                ON RoostNotes(SortOrder, UpdatedUtc DESC);
            """),
        new(4, "Attached note placement state and matcher identity", """
            ALTER TABLE NoteWindowPlacements ADD COLUMN WasOpen INTEGER NOT NULL DEFAULT 0
                CHECK (WasOpen IN (0, 1));
            UPDATE NoteWindowPlacements
            SET WasOpen = COALESCE((SELECT WasOpen FROM RoostNotes WHERE RoostNotes.Id = NoteWindowPlacements.NoteId), 0);
            CREATE UNIQUE INDEX UX_ContextMatchers_Context_Kind_Value
                ON ContextMatchers(ContextId, Kind, Value);
            """),
        new(5, "Professional note display settings", """
            ALTER TABLE RoostNotes ADD COLUMN ContentFormat INTEGER NOT NULL DEFAULT 0
                CHECK (ContentFormat IN (0, 1));
            ALTER TABLE RoostNotes ADD COLUMN FormattedContent TEXT NULL;

            CREATE TABLE NoteDisplaySettings (
                NoteId                  TEXT PRIMARY KEY REFERENCES RoostNotes(Id) ON DELETE CASCADE,
                PresentationMode        INTEGER NOT NULL CHECK (PresentationMode IN (0, 1, 2)),
                ScreenAnchor            INTEGER NOT NULL DEFAULT 0 CHECK (ScreenAnchor IN (0, 1, 2, 3, 4)),
                HorizontalAnchorOffset  REAL NOT NULL DEFAULT 16,
                VerticalAnchorOffset    REAL NOT NULL DEFAULT 16,
                LockPosition            INTEGER NOT NULL DEFAULT 0 CHECK (LockPosition IN (0, 1)),
                Collapsed               INTEGER NOT NULL DEFAULT 0 CHECK (Collapsed IN (0, 1)),
                VisualStyleId           TEXT NOT NULL DEFAULT 'neutral',
                CreatedUtc              TEXT NOT NULL,
                UpdatedUtc              TEXT NOT NULL
            );

            INSERT INTO NoteDisplaySettings
                (NoteId, PresentationMode, ScreenAnchor, HorizontalAnchorOffset, VerticalAnchorOffset,
                 LockPosition, Collapsed, VisualStyleId, CreatedUtc, UpdatedUtc)
            SELECT Id, 0, 0, 16, 16, 0, 0,
                   'neutral', CreatedUtc, UpdatedUtc
            FROM RoostNotes;
            """),
        new(6, "Note lifecycle and automatic Context visibility", """
            ALTER TABLE RoostNotes ADD COLUMN LifecycleState INTEGER NOT NULL DEFAULT 0
                CHECK (LifecycleState IN (0, 1, 2));
            ALTER TABLE RoostNotes ADD COLUMN ArchivedUtc TEXT NULL;
            ALTER TABLE RoostNotes ADD COLUMN TrashedUtc TEXT NULL;
            ALTER TABLE RoostNotes ADD COLUMN AutoShowWithContext INTEGER NOT NULL DEFAULT 1
                CHECK (AutoShowWithContext IN (0, 1));
            CREATE INDEX IX_RoostNotes_Lifecycle_UpdatedUtc
                ON RoostNotes(LifecycleState, UpdatedUtc DESC);
            """),
        new(7, "Independent desktop pin visibility policy", """
            ALTER TABLE NoteDisplaySettings ADD COLUMN IsPinnedToDesktop INTEGER NOT NULL DEFAULT 0
                CHECK (IsPinnedToDesktop IN (0, 1));
            UPDATE NoteDisplaySettings
            SET IsPinnedToDesktop = CASE WHEN PresentationMode = 1 THEN 1 ELSE IsPinnedToDesktop END,
                LockPosition = CASE
                    WHEN PresentationMode = 1 AND ScreenAnchor = 0 THEN 0
                    ELSE LockPosition
                END,
                PresentationMode = CASE WHEN PresentationMode = 1 THEN 0 ELSE PresentationMode END;
            """),
        new(8, "Note Workspace, hierarchy, assets, versions, and recovery", """
            CREATE TABLE NoteRelations (
                ParentNoteId    TEXT NOT NULL REFERENCES RoostNotes(Id) ON DELETE CASCADE,
                ChildNoteId     TEXT NOT NULL REFERENCES RoostNotes(Id) ON DELETE CASCADE,
                RelationType    INTEGER NOT NULL DEFAULT 0 CHECK (RelationType = 0),
                SortOrder       INTEGER NOT NULL DEFAULT 0,
                CreatedUtc      TEXT NOT NULL,
                PRIMARY KEY (ParentNoteId, ChildNoteId, RelationType),
                CHECK (ParentNoteId <> ChildNoteId)
            );
            CREATE INDEX IX_NoteRelations_Parent_Order
                ON NoteRelations(ParentNoteId, RelationType, SortOrder, CreatedUtc);
            CREATE INDEX IX_NoteRelations_Child
                ON NoteRelations(ChildNoteId, RelationType);

            CREATE TABLE ManagedAssets (
                AssetId         TEXT PRIMARY KEY,
                Hash            TEXT NOT NULL UNIQUE,
                MimeType        TEXT NOT NULL,
                FileName        TEXT NOT NULL,
                StoredPath      TEXT NOT NULL,
                SourcePath      TEXT NULL,
                SizeBytes       INTEGER NOT NULL CHECK (SizeBytes >= 0),
                Width           INTEGER NULL CHECK (Width IS NULL OR Width > 0),
                Height          INTEGER NULL CHECK (Height IS NULL OR Height > 0),
                CreatedUtc      TEXT NOT NULL
            );

            CREATE TABLE NoteAssetReferences (
                NoteId          TEXT NOT NULL REFERENCES RoostNotes(Id) ON DELETE CASCADE,
                AssetId         TEXT NOT NULL REFERENCES ManagedAssets(AssetId) ON DELETE RESTRICT,
                BlockId         TEXT NOT NULL,
                SortOrder       INTEGER NOT NULL DEFAULT 0,
                PRIMARY KEY (NoteId, BlockId)
            );
            CREATE INDEX IX_NoteAssetReferences_AssetId ON NoteAssetReferences(AssetId);

            CREATE TABLE NoteVersions (
                VersionId       TEXT PRIMARY KEY,
                NoteId          TEXT NOT NULL REFERENCES RoostNotes(Id) ON DELETE CASCADE,
                CreatedUtc      TEXT NOT NULL,
                Reason          INTEGER NOT NULL,
                Label           TEXT NULL,
                ContentFormat   INTEGER NOT NULL CHECK (ContentFormat IN (0, 1)),
                TextProjection  TEXT NOT NULL,
                FormattedContent TEXT NULL
            );
            CREATE INDEX IX_NoteVersions_Note_Created
                ON NoteVersions(NoteId, CreatedUtc DESC, VersionId);

            CREATE TABLE NoteRecovery (
                NoteId          TEXT PRIMARY KEY REFERENCES RoostNotes(Id) ON DELETE CASCADE,
                UpdatedUtc      TEXT NOT NULL,
                ContentFormat   INTEGER NOT NULL CHECK (ContentFormat IN (0, 1)),
                TextProjection  TEXT NOT NULL,
                FormattedContent TEXT NULL
            );

            CREATE TABLE WorkspaceState (
                ProfileId       TEXT PRIMARY KEY,
                OpenTabsJson    TEXT NOT NULL DEFAULT '[]',
                ActiveTabId     TEXT NULL,
                SplitNoteId     TEXT NULL,
                SplitRatio      REAL NOT NULL DEFAULT 0.5 CHECK (SplitRatio >= 0.2 AND SplitRatio <= 0.8),
                OutlineVisible  INTEGER NOT NULL DEFAULT 1 CHECK (OutlineVisible IN (0, 1)),
                PanelMode       TEXT NOT NULL DEFAULT 'outline',
                ZoomPercent     REAL NOT NULL DEFAULT 100 CHECK (ZoomPercent >= 50 AND ZoomPercent <= 200),
                WordWrap        INTEGER NOT NULL DEFAULT 1 CHECK (WordWrap IN (0, 1)),
                Theme           INTEGER NOT NULL DEFAULT 0 CHECK (Theme IN (0, 1, 2)),
                UpdatedUtc      TEXT NOT NULL
            );

            CREATE TABLE NoteBlockSearch (
                NoteId          TEXT NOT NULL REFERENCES RoostNotes(Id) ON DELETE CASCADE,
                BlockId         TEXT NOT NULL,
                SearchText      TEXT NOT NULL,
                PRIMARY KEY (NoteId, BlockId)
            );
            CREATE INDEX IX_NoteBlockSearch_Text ON NoteBlockSearch(SearchText);
            INSERT INTO NoteBlockSearch (NoteId, BlockId, SearchText)
            SELECT Id, 'legacy-root', Text FROM RoostNotes WHERE length(Text) > 0;
            """),
        new(9, "Persistent Workspace sidebar width", """
            ALTER TABLE WorkspaceState ADD COLUMN SidebarWidth REAL NOT NULL DEFAULT 250
                CHECK (SidebarWidth >= 210 AND SidebarWidth <= 360);
            """),
        new(10, "Per-context Workspace sessions", """
            ALTER TABLE WorkspaceState ADD COLUMN ActiveContextKey TEXT NULL;
            ALTER TABLE WorkspaceState ADD COLUMN ContextSessionsJson TEXT NOT NULL DEFAULT '[]';
            """),
        new(11, "Versioned Context file identity evidence", """
            ALTER TABLE ExternalContextLinks ADD COLUMN IdentityEvidenceVersion INTEGER NULL;
            ALTER TABLE ExternalContextLinks ADD COLUMN IdentityEvidenceJson TEXT NULL;
            """),
        new(12, "Enforce one owning parent for Embedded Notes", """
            CREATE TRIGGER TR_NoteRelations_SingleOwner
            BEFORE INSERT ON NoteRelations
            WHEN NEW.RelationType = 0 AND EXISTS (
                SELECT 1 FROM NoteRelations
                WHERE ChildNoteId = NEW.ChildNoteId AND RelationType = NEW.RelationType
            )
            BEGIN
                SELECT RAISE(ABORT, 'An Embedded Note already has an owning parent.');
            END;
            """),
        new(13, "Last explicitly used standalone note per Context and for General", """
            CREATE TABLE LastUsedStandaloneNotes (
                Scope       TEXT PRIMARY KEY,
                ContextId   TEXT NULL REFERENCES RoostContexts(Id) ON DELETE CASCADE,
                NoteId      TEXT NOT NULL REFERENCES RoostNotes(Id) ON DELETE CASCADE,
                UpdatedUtc  TEXT NOT NULL
            );
            CREATE INDEX IX_LastUsedStandaloneNotes_NoteId ON LastUsedStandaloneNotes(NoteId);
            CREATE INDEX IX_LastUsedStandaloneNotes_ContextId ON LastUsedStandaloneNotes(ContextId);
            """),
        new(14, "Persistent shell sidebar layout (widths and panel visibility)", """
            ALTER TABLE WorkspaceState ADD COLUMN ShellLeftPaneWidth REAL NULL;
            ALTER TABLE WorkspaceState ADD COLUMN ShellRightPaneWidth REAL NULL;
            ALTER TABLE WorkspaceState ADD COLUMN ShellLeftPaneVisible INTEGER NOT NULL DEFAULT 1 CHECK (ShellLeftPaneVisible IN (0, 1));
            ALTER TABLE WorkspaceState ADD COLUMN ShellRightPaneVisible INTEGER NOT NULL DEFAULT 1 CHECK (ShellRightPaneVisible IN (0, 1));
            ALTER TABLE WorkspaceState ADD COLUMN ShellNoteSwitcherVisible INTEGER NOT NULL DEFAULT 0 CHECK (ShellNoteSwitcherVisible IN (0, 1));
            """),
        new(15, "Mode-specific shell panel state: Library's own remembered Preview visibility", """
            ALTER TABLE WorkspaceState ADD COLUMN ShellLibraryPreviewVisible INTEGER NOT NULL DEFAULT 1 CHECK (ShellLibraryPreviewVisible IN (0, 1));
            """),
        new(16, "Remembered last-visible Library section (navigation-clarity pass)", """
            ALTER TABLE WorkspaceState ADD COLUMN LastVisibleLibraryPage TEXT NULL;
            """),
        new(17, "Note Format V1: Rich/Markdown/Plain Text mode", """
            ALTER TABLE RoostNotes ADD COLUMN NoteFormat INTEGER NOT NULL DEFAULT 0
                CHECK (NoteFormat IN (0, 1, 2));
            """),
        new(18, "External Markdown File V1: file-backed note identity", """
            ALTER TABLE RoostNotes ADD COLUMN ExternalFilePath TEXT NULL;
            ALTER TABLE RoostNotes ADD COLUMN ExternalFileFingerprint TEXT NULL;
            """),
        new(19, "File Links Need Attention Phase 1: link-health metadata", """
            ALTER TABLE ExternalContextLinks ADD COLUMN LastVerifiedUtc TEXT NULL;
            ALTER TABLE ExternalContextLinks ADD COLUMN LastResolutionKind TEXT NULL;
            ALTER TABLE ExternalContextLinks ADD COLUMN LastResolutionReason TEXT NULL;
            ALTER TABLE ExternalContextLinks ADD COLUMN LastRelinkUtc TEXT NULL;
            ALTER TABLE ExternalContextLinks ADD COLUMN LastRelinkWasForced INTEGER NOT NULL DEFAULT 0
                CHECK (LastRelinkWasForced IN (0, 1));
            """),
        new(20, "Deep Search V1: unified Title/Context/BodyBlock FTS5 search index", """
            DROP TABLE NoteBlockSearch;

            CREATE VIRTUAL TABLE NoteSearchUnits USING fts5(
                NoteId UNINDEXED,
                UnitId UNINDEXED,
                UnitType UNINDEXED,
                SearchText,
                tokenize = 'porter unicode61 remove_diacritics 2'
            );

            INSERT INTO NoteSearchUnits (NoteId, UnitId, UnitType, SearchText)
            SELECT Id, 'title', 0, Title FROM RoostNotes WHERE Title IS NOT NULL AND length(trim(Title)) > 0;

            INSERT INTO NoteSearchUnits (NoteId, UnitId, UnitType, SearchText)
            SELECT n.Id, 'context', 1, c.DisplayName
            FROM RoostNotes n JOIN RoostContexts c ON c.Id = n.ContextId
            WHERE n.ContextId IS NOT NULL AND length(trim(c.DisplayName)) > 0;

            INSERT INTO NoteSearchUnits (NoteId, UnitId, UnitType, SearchText)
            SELECT Id, 'legacy-root', 2, Text FROM RoostNotes WHERE length(trim(Text)) > 0;
            """),
        new(21, "One-time data repairs: tracking table", """
            CREATE TABLE DataRepairs (
                Name        TEXT PRIMARY KEY,
                AppliedUtc  TEXT NOT NULL
            );
            """),
        new(22, "Separate remembered Library Preview width", """
            ALTER TABLE WorkspaceState ADD COLUMN ShellLibraryRightPaneWidth REAL NULL;
            """),
        new(23, "Persisted launch Pro reminder state", """
            ALTER TABLE WorkspaceState ADD COLUMN PreTrialProReminderCount INTEGER NOT NULL DEFAULT 0;
            ALTER TABLE WorkspaceState ADD COLUMN PreTrialProRemindersSuppressed INTEGER NOT NULL DEFAULT 0 CHECK (PreTrialProRemindersSuppressed IN (0, 1));
            ALTER TABLE WorkspaceState ADD COLUMN PostTrialProReminderCount INTEGER NOT NULL DEFAULT 0;
            ALTER TABLE WorkspaceState ADD COLUMN PostTrialProRemindersSuppressed INTEGER NOT NULL DEFAULT 0 CHECK (PostTrialProRemindersSuppressed IN (0, 1));
            """),
        new(24, "Automatic backup preferences and failure state", """
            ALTER TABLE WorkspaceState ADD COLUMN AutomaticBackupsEnabled INTEGER NOT NULL DEFAULT 1 CHECK (AutomaticBackupsEnabled IN (0, 1));
            ALTER TABLE WorkspaceState ADD COLUMN AutomaticBackupFailureCount INTEGER NOT NULL DEFAULT 0;
            ALTER TABLE WorkspaceState ADD COLUMN LastAutomaticBackupFailureUtc TEXT NULL;
            """),
        new(25, "Per-note spellcheck mode", """
            ALTER TABLE NoteDisplaySettings ADD COLUMN SpellcheckMode INTEGER NOT NULL DEFAULT 0 CHECK (SpellcheckMode IN (0, 1, 2));
            """)
    ];

    /// <summary>
    /// Builds a new array on every read, listing versions in execution order; with the current list
    /// that is 1 through 25.
    /// </summary>
    internal static IReadOnlyList<int> RegisteredVersions =>
        Migrations.Select(migration => migration.Version).ToArray();

    /// <summary>
    /// Passes Migrations.Length as the limit, which equals the highest version only because
    /// versions are numbered contiguously from 1. An entry appended as version 26 therefore becomes
    /// part of this call without further changes.
    /// </summary>
    public static Task ApplyAsync(SqliteConnection connection, CancellationToken cancellationToken) =>
        ApplyThroughAsync(connection, Migrations.Length, cancellationToken);

    /// <summary>
    /// maximumVersion caps which migrations run. With a limit of 3 and only version 1 recorded,
    /// versions 2 and 3 run and 4 onward are left for a later call. A later call with a higher
    /// limit continues from whatever is recorded by then.
    /// </summary>
    internal static async Task ApplyThroughAsync(SqliteConnection connection, int maximumVersion,
        CancellationToken cancellationToken = default)
    {
        // Runs outside any transaction and can be repeated because of IF NOT EXISTS: a new
        // database gets the tracking table, and an existing one is left unchanged.
        await using (var bootstrap = connection.CreateCommand())
        {
            // The tracking table is created here rather than by a numbered migration because the
            // runner has to query it before it can know which migrations are due.
            bootstrap.CommandText = """
                CREATE TABLE IF NOT EXISTS SchemaMigrations (
                    Version     INTEGER PRIMARY KEY,
                    Name        TEXT NOT NULL,
                    AppliedUtc  TEXT NOT NULL
                );
                """;
            await bootstrap.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        // Collects the recorded versions into a set. The filter below tests membership instead of
        // comparing against a single highest version, so gaps are filled. With 1 and 3 recorded
        // and a limit of 4, versions 2 and 4 run, in that order.
        var applied = new HashSet<int>();
        await using (var bootstrap = connection.CreateCommand())
        {
            // Only version numbers are read. Recorded names and times are not compared with the
            // list, so a renamed entry is not noticed.
            bootstrap.CommandText = "SELECT Version FROM SchemaMigrations;";
            var reader = await bootstrap.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            // Disposes the reader asynchronously, and before the enclosing command; the discard
            // only holds the configured disposable.
            await using var _ = reader.ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // Version is an INTEGER PRIMARY KEY, so each value appears once and is never null,
                // and GetInt32 can read it directly.
                applied.Add(reader.GetInt32(0));
            }
        }

        // Accepts only 1 through Migrations.Length. With 25 entries, 0 or 26 throws before any
        // migration runs.
        if (maximumVersion is < 1 || maximumVersion > Migrations.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumVersion));
        }
        // Where is evaluated lazily over the array, so migrations run in array order. The applied
        // set is not updated inside the loop; that is not needed because each version appears once
        // in the list and so runs at most once per call.
        foreach (var migration in Migrations.Where(item =>
            item.Version <= maximumVersion && !applied.Contains(item.Version)))
        {
            // One transaction per migration. If a batch fails partway, disposing the uncommitted
            // transaction rolls back both its statements and its tracking row, while versions
            // committed earlier in this loop stay applied. SQLite DDL takes part in transactions,
            // so table and column changes roll back too. The cast is needed because
            // BeginTransactionAsync returns a DbTransaction.
            await using var transaction = (SqliteTransaction)await connection
                .BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

            await using (var command = connection.CreateCommand())
            {
                // Microsoft.Data.Sqlite requires a command on a connection with an active
                // transaction to name that transaction; executing it without one throws.
                command.Transaction = transaction;
                command.CommandText = migration.Sql;
                // Runs every statement in the batch in turn, so a multi-statement migration such
                // as version 20 either completes or throws at its first failing statement, and the
                // transaction then rolls the whole batch back.
                await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }

            // Recording the version inside the same transaction keeps the recorded set exact: a
            // version is marked applied if and only if its SQL was committed alongside it.
            await using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = """
                    INSERT INTO SchemaMigrations (Version, Name, AppliedUtc)
                    VALUES ($version, $name, $appliedUtc);
                    """;
                // Values are bound as parameters, so names containing quotes or colons need no
                // escaping in the SQL text.
                command.Parameters.AddWithValue("$version", migration.Version);
                command.Parameters.AddWithValue("$name", migration.Name);
                // The round-trip "O" format with the invariant culture gives ISO 8601 text with a
                // +00:00 offset, whatever the machine's culture.
                command.Parameters.AddWithValue("$appliedUtc", DateTimeOffset.UtcNow.ToString("O",
                    System.Globalization.CultureInfo.InvariantCulture));
                await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }

            // Once this commits, the version is permanent. A cancellation seen at a later await
            // stops the loop and keeps every version committed so far.
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
    }
}
