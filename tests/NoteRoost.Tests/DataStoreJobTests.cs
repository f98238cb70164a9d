/*
 * Exercises the SQLite-backed store end to end. Each test builds a TempProfile, which makes a
 * fresh temporary directory and a store whose database file sits inside it. The test then drives
 * real services against that store: attached notes, workspace, deep search, backup and legacy
 * import. Last, it reads the results back through a new session. Changes are made in sessions
 * opened with writable: true and are committed with CommitAsync before anything is read back.
 * Later reads use a default session. The last test calls the static path resolver directly and
 * needs no profile.
 */
using Roost.Core.FileIdentity;
using Roost.Core.Matching;
using Roost.Core.Models;
using Roost.Core.Search;
using Roost.Data;
using Roost.Data.Legacy;
using Roost.Data.Services;

namespace NoteRoost.Tests;

/// <summary>A real store on a temporary SQLite file, deleted afterwards.</summary>
public sealed class TempProfile : IAsyncDisposable
{
    /// <summary>
    /// CreateTempSubdirectory gives every profile its own uniquely named directory. Directory must
    /// be assigned before the store is built, because DatabasePath is computed from it.
    /// </summary>
    public TempProfile()
    {
        Directory = System.IO.Directory.CreateTempSubdirectory("noteroost-test-").FullName;
        Store = new SqliteRoostDataStore(new NoteRoostDatabase(DatabasePath));
    }

    public string Directory { get; }
    public string DatabasePath => Path.Combine(Directory, NoteRoostDataPaths.DatabaseFileName);
    public SqliteRoostDataStore Store { get; }

    /// <summary>
    /// Runs one complete write: it opens a writable session, adds the note, commits, then disposes
    /// the session. It returns the in-memory instance it passed in, and callers use that instance's
    /// Id afterwards. A null contextId makes a general note, which the first test checks comes back
    /// with a null ContextId.
    /// </summary>
    public async Task<RoostNote> AddNoteAsync(string text, Guid? contextId = null)
    {
        var note = new RoostNote { Text = text, ContextId = contextId };
        await using var session = await Store.OpenSessionAsync(writable: true);
        await session.Notes.AddAsync(note);
        await session.CommitAsync();
        return note;
    }

    /// <summary>
    /// ClearAllPools closes pooled SQLite connections that may still hold the database file open.
    /// Without it the recursive delete can fail. An IOException during cleanup is swallowed, so a
    /// leftover file never fails a test that already passed.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { System.IO.Directory.Delete(Directory, recursive: true); } catch (IOException) { }
        return ValueTask.CompletedTask;
    }
}

public sealed class DataStoreJobTests
{
    /// <summary>
    /// Shared window candidate. Creating notes from it with no file observation lands them in the
    /// same context, as the first test asserts for first and second.
    /// </summary>
    private static readonly WindowContextCandidate Notepad = new("notepad.exe", "todo.txt - Notepad", "todo.txt - notepad");

    [Fact]
    public async Task General_and_attached_notes_are_created_updated_and_moved()
    {
        await using var profile = new TempProfile();
        var general = await profile.AddNoteAsync("first");
        await using (var session = await profile.Store.OpenSessionAsync(writable: true))
        {
            var loaded = await session.Notes.GetAsync(general.Id);
            loaded!.Text = "second";
            await session.Notes.UpdateAsync(loaded);
            await session.CommitAsync();
        }

        // Both CreateAsync calls with Notepad resolve to one context. The code.exe candidate gets
        // a separate one, and first's note is then moved into it.
        var attachments = new AttachedNotePersistenceService(profile.Store);
        var first = await attachments.CreateAsync(Notepad, fileObservation: null);
        var second = await attachments.CreateAsync(Notepad, fileObservation: null);
        var other = await attachments.CreateAsync(new WindowContextCandidate("code.exe", "main.cs", "main.cs"), fileObservation: null);
        var moved = await attachments.MoveOwnedGroupAsync(first.Note.Id, other.Context.Id);

        // Opened after every writer session has been disposed, so it sees all committed changes.
        await using var read = await profile.Store.OpenSessionAsync();
        Assert.Equal("second", (await read.Notes.GetAsync(general.Id))!.Text);
        Assert.Null((await read.Notes.GetAsync(general.Id))!.ContextId);
        Assert.Equal(first.Context.Id, second.Context.Id);
        Assert.Equal(other.Context.Id, moved!.Context.Id);
        Assert.Equal(other.Context.Id, (await read.Notes.GetAsync(first.Note.Id))!.ContextId);
        // The 2 is other's own note plus the moved first note. Second's note shared first's
        // context before the move but is not among them.
        Assert.Equal(2, (await read.Notes.ListByContextAsync(other.Context.Id)).Count);
    }

    [Fact]
    public async Task An_ambiguous_context_choice_is_remembered_cleared_and_restored()
    {
        await using var profile = new TempProfile();
        var attachments = new AttachedNotePersistenceService(profile.Store);
        var observed = ContextResolutionTests.File(@"C:\docs\todo.txt", 11);
        // Resolves Notepad plus the observed file the way normal work would. It yields the
        // resolved context id, or null when TryCreateAsync returns no record.
        async Task<Guid?> CurrentWork() => (await attachments.TryCreateAsync(Notepad, observed)).Record?.Context.Id;
        // Builds a recovery commit request. The file observation is sent only for the Remember
        // scope, so Once choices leave nothing keyed to the file.
        ContextRecoveryCommitRequest Choice(ContextRecoveryCommitKind kind, ContextRecoverySelectionScope scope, RuntimeContextResolutionKind seen, RuntimeContextCandidate[] offered, Guid? selected) =>
            new(Guid.NewGuid(), kind, scope, Notepad, scope == ContextRecoverySelectionScope.Remember ? observed : null, seen, offered, selected, false, null);

        var a = await attachments.CreateAsync(Notepad, fileObservation: null);
        RuntimeContextCandidate[] offered = [new(a.Context.Id, a.Matchers)];
        // CreateNewContext with scope Once forces a second context for the same window even though
        // a's context already matched (seen Resolved).
        var b = (await attachments.TryCreateAsync(Notepad, null, Choice(ContextRecoveryCommitKind.CreateNewContext, ContextRecoverySelectionScope.Once, RuntimeContextResolutionKind.Resolved, offered, null))).Record!;
        // With two contexts now matching Notepad and nothing remembered, resolution gives no
        // record.
        Assert.Null(await CurrentWork());

        // Remembers b as the choice for this window and file, offering both contexts as the
        // AmbiguousMatch alternatives.
        var remembered = await attachments.TryRememberResolutionAsync(Notepad, observed,
            Choice(ContextRecoveryCommitKind.AttachSelected, ContextRecoverySelectionScope.Remember, RuntimeContextResolutionKind.AmbiguousMatch, [.. offered, new(b.Context.Id, b.Matchers)], b.Context.Id));
        Assert.True(remembered.Succeeded);
        Assert.Equal(b.Context.Id, await CurrentWork());

        // The value returned by clearing is the input later needed to put the remembered choice
        // back. Between the two calls the ambiguity returns.
        var cleared = await attachments.ClearRememberedResolutionAsync(b.Context.Id);
        Assert.Null(await CurrentWork());

        await attachments.RestoreRememberedResolutionAsync(cleared!);
        Assert.Equal(b.Context.Id, await CurrentWork());
    }

    [Fact]
    public async Task A_file_link_is_relinked_to_the_moved_file()
    {
        await using var profile = new TempProfile();
        var attachments = new AttachedNotePersistenceService(profile.Store);
        var moved = ContextResolutionTests.File(@"C:\archive\todo.txt", 11);
        // The context starts linked to the file under docs. The relink target keeps the same
        // second argument to File and changes only the path.
        var linked = await attachments.CreateAsync(Notepad, ContextResolutionTests.File(@"C:\docs\todo.txt", 11));

        Assert.True(await attachments.TryRelinkFileEvidenceAsync(linked.Context.Id, moved));

        await using var read = await profile.Store.OpenSessionAsync();
        // Assert.Single shows the relink replaced the existing link rather than adding a second
        // one.
        var link = Assert.Single(await read.ExternalLinks.ListForContextAsync(linked.Context.Id));
        Assert.True(ExternalContextFileEvidenceCodec.TryDecode(link, out var evidence));
        Assert.Equal(moved, evidence);
        // A normal relink stamps a verification time and is not marked as forced.
        Assert.True(link.LastVerifiedUtc is not null && !link.LastRelinkWasForced);
    }

    [Fact]
    public async Task Workspace_state_subnotes_and_versions_persist()
    {
        await using var profile = new TempProfile();
        var parent = await profile.AddNoteAsync("parent");
        var workspace = new WorkspacePersistenceService(profile.Store, profile.Directory);
        // CreateSubnoteAsync returns the child note, the parent-child relation and the parent's
        // updated document. The document is checked below for a subnoteReference block.
        var (child, relation, parentDocument) = await workspace.CreateSubnoteAsync(parent.Id, "Child");
        // The version is taken while the text is still "parent", before the edit in the session
        // below, so restoring it brings that text back.
        var version = await workspace.CreateVersionAsync(parent, NoteVersionReason.Manual, "v1");
        await using (var session = await profile.Store.OpenSessionAsync(writable: true))
        {
            // ZoomPercent is written as 500. The read-back below gives 200, so this value is
            // limited on its way through the store.
            await session.WorkspaceState.UpsertAsync(new WorkspaceState
            {
                OpenTabIds = [parent.Id, child.Id], ActiveTabId = child.Id, ZoomPercent = 500, Theme = WorkspaceTheme.Dark,
                ContextSessions = [new WorkspaceContextSessionState { ContextKey = "general", OpenTabIds = [parent.Id] }],
            });
            var note = await session.Notes.GetAsync(parent.Id);
            note!.Text = "parent changed";
            await session.Notes.UpdateAsync(note);
            await session.CommitAsync();
        }

        // Restoring also records a BeforeRestore version of the current text, which the last
        // assertion looks for.
        var restored = await workspace.RestoreVersionAsync(version.Id);

        await using var read = await profile.Store.OpenSessionAsync();
        var state = await read.WorkspaceState.GetAsync();
        Assert.Equal([parent.Id, child.Id], state!.OpenTabIds);
        Assert.Equal(child.Id, state.ActiveTabId);
        Assert.Equal(200, state.ZoomPercent);
        Assert.Equal(WorkspaceTheme.Dark, state.Theme);
        Assert.Equal([parent.Id], Assert.Single(state.ContextSessions).OpenTabIds);
        Assert.Equal(child.Id, Assert.Single(await read.NoteRelations.ListChildrenAsync(parent.Id)).ChildNoteId);
        Assert.Contains(parentDocument.Blocks, block => block.Type == "subnoteReference" && block.Payload?.NoteId == child.Id);
        Assert.Equal("parent", restored.Text);
        Assert.Contains(await read.NoteVersions.ListForNoteAsync(parent.Id), item => item.Reason == NoteVersionReason.BeforeRestore);
    }

    [Fact]
    public async Task Recovery_copies_are_listed_until_the_note_is_saved()
    {
        await using var profile = new TempProfile();
        var note = await profile.AddNoteAsync("saved");
        var workspace = new WorkspacePersistenceService(profile.Store, profile.Directory);
        note.Text = "unsaved edit";
        // The edit exists only in memory and in the recovery copy. It is never committed through a
        // session.
        await workspace.WriteRecoveryAsync(note);

        // A fresh service instance still lists the copy, so the recovery lives on disk and in the
        // NoteRecovery table, not in the first service's memory.
        var pending = Assert.Single(await new WorkspacePersistenceService(profile.Store, profile.Directory).ListFileRecoveryAsync());
        Assert.Equal((note.Id, "unsaved edit"), (pending.NoteId, pending.TextProjection));
        await using (var session = await profile.Store.OpenSessionAsync())
            Assert.Single(await session.NoteRecovery.ListAsync());

        // Clearing removes both the file copy and the table row.
        await workspace.ClearRecoveryAsync(note.Id);
        Assert.Empty(await workspace.ListFileRecoveryAsync());
        await using (var session = await profile.Store.OpenSessionAsync())
            Assert.Empty(await session.NoteRecovery.ListAsync());
    }

    [Fact]
    public async Task Deep_search_finds_a_note_by_its_body_until_it_is_trashed_or_deleted()
    {
        await using var profile = new TempProfile();
        var note = await profile.AddNoteAsync("Buy zucchini at the market");
        await profile.AddNoteAsync("Unrelated text");
        var search = new NoteDeepSearchService(profile.Store);
        var request = new NoteSearchRequest("zucchini", NoteSearchScope.All, NoteSearchSortMode.Relevance, NoteSearchTimeFilter.AnyTime, false);

        Assert.Equal(note.Id, Assert.Single(await search.SearchAsync(request)).NoteId);
        // The query's quote is never closed, and the search still finds the note instead of
        // failing.
        Assert.Equal(note.Id, Assert.Single(await search.SearchAsync(request with { Query = "zucchini \"market" })).NoteId);

        await using (var session = await profile.Store.OpenSessionAsync(writable: true))
        {
            var trashed = await session.Notes.GetAsync(note.Id);
            trashed!.LifecycleState = NoteLifecycleState.Trash;
            await session.Notes.UpdateAsync(trashed);
            await session.CommitAsync();
        }

        // A trashed note is not found even with IncludeArchived set, so trash is excluded apart
        // from the archive option.
        Assert.Empty(await search.SearchAsync(request with { IncludeArchived = true }));

        await using (var session = await profile.Store.OpenSessionAsync(writable: true))
        {
            await session.Notes.DeleteAsync(note.Id);
            await session.CommitAsync();
        }

        Assert.Empty(await search.SearchAsync(request));
    }

    [Fact]
    public async Task A_backup_is_restored_through_a_staged_pending_restore_and_a_damaged_one_is_refused()
    {
        await using var profile = new TempProfile();
        var kept = await profile.AddNoteAsync("in the backup");
        var database = new NoteRoostDatabase(profile.DatabasePath);
        var backups = new NoteRoostProfileBackupService(new NoteRoostBackupService(database), profile.Directory);
        var archive = await backups.CreateBackupAsync();
        await profile.AddNoteAsync("after the backup");

        // The damaged archive is the first half of a real backup's bytes.
        var damaged = Path.Combine(profile.Directory, "damaged.nrbackup");
        var bytes = await File.ReadAllBytesAsync(archive);
        await File.WriteAllBytesAsync(damaged, bytes[..(bytes.Length / 2)]);
        // Staging validates the archive and throws InvalidDataException for the truncated copy,
        // and it leaves no pending-restore file behind.
        await Assert.ThrowsAsync<InvalidDataException>(() => backups.StageRestoreAsync(damaged));
        Assert.False(File.Exists(backups.PendingRestorePath));

        await backups.StageRestoreAsync(archive);
        // Pooled connections are closed so the pending restore can replace the database file that
        // the profile's store had open.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Assert.NotNull(await backups.ApplyPendingRestoreAsync());

        var reopened = new SqliteRoostDataStore(new NoteRoostDatabase(profile.DatabasePath));
        await using var read = await reopened.OpenSessionAsync();
        // Only the note that existed when the backup was made survives; the note added afterwards
        // is gone.
        Assert.Equal([kept.Id], (await read.Notes.ListAsync()).Select(note => note.Id));
    }

    [Fact]
    public async Task A_legacy_notes_file_is_imported_once()
    {
        await using var profile = new TempProfile();
        await File.WriteAllTextAsync(
            Path.Combine(profile.Directory, NoteRoostDataPaths.LegacyFileName),
            """[{"id":"6f1c8f0e-4a53-4a8f-9a54-0d6a3a1f0c11","text":"legacy note"}]""");

        // On initialize the store finds the legacy JSON file in the profile directory, imports its
        // one note and keeps a backup copy of the file.
        await profile.Store.InitializeAsync();
        Assert.Equal(LegacyImportStatus.Imported, profile.Store.LastLegacyImportResult!.Status);
        Assert.True(File.Exists(Path.Combine(profile.Directory, NoteRoostDataPaths.LegacyBackupFileName)));

        var again = new SqliteRoostDataStore(new NoteRoostDatabase(profile.DatabasePath));
        await again.InitializeAsync();
        // A second store over the same database does not import again, so exactly one note exists
        // afterwards.
        Assert.NotEqual(LegacyImportStatus.Imported, again.LastLegacyImportResult!.Status);
        await using var read = await again.OpenSessionAsync();
        Assert.Equal("legacy note", Assert.Single(await read.Notes.ListAsync()).Text);
    }

    [Fact]
    public void Data_paths_keep_a_development_build_off_the_production_profile()
    {
        // The arguments to ResolveDataDirectory are an explicit directory or null, the local data
        // root, the build location, and a final string. With "1" as that final string, the
        // production folder is accepted from a development build.
        var root = Path.Combine(Path.GetTempPath(), "local-app-data");
        var build = Path.Combine(Path.GetTempPath(), "dev-build");
        var production = Path.Combine(root, "NoteRoost");

        // No explicit directory from an ordinary build location gives the separate -Dev folder
        // under the root.
        Assert.Equal(Path.Combine(root, "NoteRoost-Dev"), NoteRoostDataPaths.ResolveDataDirectory(null, root, build, null));
        Assert.Equal(Path.GetFullPath("/tmp/other"), NoteRoostDataPaths.ResolveDataDirectory("/tmp/other", root, build, null));
        // Naming the production folder explicitly from a development build throws
        // DevelopmentProductionProfileException unless the final argument is "1".
        Assert.Throws<DevelopmentProductionProfileException>(() => NoteRoostDataPaths.ResolveDataDirectory(production, root, build, null));
        Assert.Equal(production, NoteRoostDataPaths.ResolveDataDirectory(production, root, build, "1"));
        // A build under root/WindowsApps counts as a production install and gets the production
        // folder with no explicit directory.
        Assert.Equal(production, NoteRoostDataPaths.ResolveDataDirectory(null, root, Path.Combine(root, "WindowsApps", "NoteRoost"), null));
    }
}
