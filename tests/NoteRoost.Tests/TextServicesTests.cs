/*
 * Checks four text-side services against files under a per-test temporary directory.
 * ExternalMarkdownFileService reads and saves external files with fingerprint checks.
 * DebouncedSaveCoordinator coalesces and flushes saves by key. AutomaticBackupScheduler and
 * AutomaticBackupPolicy decide whether a backup runs. ManagedAssetService imports images and
 * tracks which notes reference them. Every test puts its database or files under _root, and
 * Dispose clears SQLite pools before deleting that tree.
 */
using System.Text;
using Microsoft.Data.Sqlite;
using NoteRoost.Services;
using Roost.Core.Models;
using Roost.Data;
using Roost.Data.Services;

namespace NoteRoost.Tests;

public sealed class TextServicesTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own directory and no files
    /// are shared between tests.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("noteroost-text-").FullName;

    public void Dispose()
    {
        // Pooled SQLite connections can keep the database file open, which would make the
        // recursive delete fail.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public async Task MarkdownFileOpensWithItsEncodingAndSaveRefusesAFileChangedOnDisk()
    {
        var path = Path.Combine(_root, "notes.md");
        // Writes UTF-16 little-endian with its byte order mark, so the read has to honour the mark
        // to return the accented text intact.
        await File.WriteAllBytesAsync(path, Encoding.Unicode.GetPreamble().Concat(Encoding.Unicode.GetBytes("# Título\n")).ToArray());

        var read = await ExternalMarkdownFileService.TryReadAsync(path);
        Assert.Equal(ExternalFileReadOutcome.Loaded, read.Outcome);
        Assert.Equal("# Título\n", read.Content);

        // The file changes after the read, so the fingerprint from that read no longer matches;
        // the save must report Conflict and leave the other content on disk.
        await File.WriteAllTextAsync(path, "changed elsewhere");
        var conflict = await ExternalMarkdownFileService.TrySaveAsync(path, "mine", read.Fingerprint);
        Assert.Equal(ExternalFileSaveOutcome.Conflict, conflict.Outcome);
        Assert.Equal("changed elsewhere", await File.ReadAllTextAsync(path));

        // Retrying with the fingerprint from the conflict result succeeds, and the bytes written
        // are exactly "mine" with no byte order mark.
        var saved = await ExternalMarkdownFileService.TrySaveAsync(path, "mine", conflict.Fingerprint);
        Assert.Equal(ExternalFileSaveOutcome.Saved, saved.Outcome);
        Assert.Equal("mine"u8.ToArray(), await File.ReadAllBytesAsync(path));

        // The service is expected to reject these bytes and report Failed rather than Loaded.
        await File.WriteAllBytesAsync(path, [0x41, 0x00, 0x42]);
        Assert.Equal(ExternalFileReadOutcome.Failed, (await ExternalMarkdownFileService.TryReadAsync(path)).Outcome);
        File.Delete(path);
        // Once the file is deleted, the save reports Missing.
        Assert.Equal(ExternalFileSaveOutcome.Missing, (await ExternalMarkdownFileService.TrySaveAsync(path, "x", saved.Fingerprint)).Outcome);
    }

    [Fact]
    public async Task DebouncedSavesCoalesceReportFailuresAndFlushWhatIsPending()
    {
        // With a 50 ms delay, five schedules under one key in a tight loop fall in one window, so
        // only the last callback, which records 5, should run.
        await using var saves = new DebouncedSaveCoordinator(TimeSpan.FromMilliseconds(50));
        var written = new List<int>();
        var done = new TaskCompletionSource();
        for (var edit = 1; edit <= 5; edit++)
        {
            // A for-loop variable is shared by all closures; without this copy every callback
            // would see 6.
            var value = edit;
            saves.Schedule("note:a", _ => { lock (written) written.Add(value); done.TrySetResult(); return Task.CompletedTask; });
        }

        await done.Task.WaitAsync(TimeSpan.FromSeconds(5));
        // The extra wait gives any further callback time to run before the assertion.
        await Task.Delay(150);
        Assert.Equal(new[] { 5 }, written);

        var failures = new List<SaveFailedEventArgs>();
        var attempts = 0;
        // The five-minute delay keeps timers from firing, so only the explicit flushes below run
        // these saves.
        var slow = new DebouncedSaveCoordinator(TimeSpan.FromMinutes(5));
        slow.SaveFailed += (_, args) => failures.Add(args);
        // The first attempt throws; the failure comes back through SaveFailed, and FlushAsync does
        // not throw.
        slow.Schedule("note:b", _ => ++attempts == 1 ? throw new IOException("disk full") : Task.CompletedTask);
        slow.Schedule("placement:b", _ => { lock (written) written.Add(6); return Task.CompletedTask; });

        await slow.FlushAsync("note:b");
        var failure = Assert.Single(failures);
        Assert.Equal("note:b", failure.Key);
        Assert.IsType<IOException>(failure.Exception);

        // attempts reaching 2 shows the failed note:b save stayed pending and ran again;
        // placement:b runs too and appends 6.
        await slow.FlushAllAsync(CancellationToken.None);
        Assert.Equal(2, attempts);
        Assert.Equal(new[] { 5, 6 }, written);
        // slow is not under await using, so it is disposed here.
        await slow.DisposeAsync();
    }

    [Fact]
    public async Task AutomaticBackupIsCreatedWhenDueAndSkippedWhenOffRecentOrShortOfSpace()
    {
        var database = new NoteRoostDatabase(Path.Combine(_root, NoteRoostDataPaths.DatabaseFileName));
        await database.InitializeAsync();
        var backups = new NoteRoostProfileBackupService(new NoteRoostBackupService(database), _root);
        var results = new List<AutomaticBackupResult>();
        var enabled = false;
        Action? tick = null;
        // The factory stores the check callback instead of starting a timer, so the test triggers
        // checks through tick; NoSchedule is the inert handle handed back.
        using var scheduler = new AutomaticBackupScheduler(
            new AutomaticBackupPolicy(backups), () => enabled, results.Add,
            scheduleFactory: (check, _, _) => { tick = check; return new NoSchedule(); });

        // The check reports through results.Add asynchronously, so this polls until a new entry
        // appears and returns the newest one.
        async Task<AutomaticBackupResult> CheckAsync()
        {
            var count = results.Count;
            tick!();
            while (results.Count == count) await Task.Delay(10);
            return results[^1];
        }

        Assert.Equal(AutomaticBackupOutcome.Disabled, (await CheckAsync()).Outcome);
        enabled = true;
        var created = await CheckAsync();
        Assert.True(created.Created);
        // A second check right after a backup is created is NotDue.
        Assert.Equal(AutomaticBackupOutcome.NotDue, (await CheckAsync()).Outcome);

        var tomorrow = DateTimeOffset.UtcNow + AutomaticBackupPolicy.Interval;
        // A clock one full interval ahead makes a backup due, and a free-space reading of 1024 is
        // too little, giving InsufficientSpace.
        var full = new AutomaticBackupPolicy(backups, () => tomorrow, () => 1024);
        Assert.Equal(AutomaticBackupOutcome.InsufficientSpace, (await full.TryCreateIfDueAsync(true)).Outcome);
    }

    [Fact]
    public async Task PastedImageIsStoredOnceAndItsNoteReferenceCanBeRemoved()
    {
        var store = new SqliteRoostDataStore(new NoteRoostDatabase(Path.Combine(_root, NoteRoostDataPaths.DatabaseFileName)));
        await store.InitializeAsync();
        var note = new RoostNote { Text = "image" };
        await using (var session = await store.OpenSessionAsync(writable: true))
        {
            await session.Notes.AddAsync(note);
            await session.CommitAsync();
        }

        // The importer reads dimensions from these header bytes; the assertions expect width 3 and
        // height 2.
        var png = new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13, 0x49, 0x48, 0x44, 0x52, 0, 0, 0, 3, 0, 0, 0, 2, 8, 6, 0, 0, 0 };
        var assets = new ManagedAssetService(store);
        var asset = await assets.ImportAsync(new MemoryStream(png), "clip.png", "image/png");
        // The same bytes under another file name return the same asset Id, so identical content is
        // stored once.
        var again = await assets.ImportAsync(new MemoryStream(png), "other.png", "image/png");
        Assert.Equal(asset.Id, again.Id);
        Assert.Equal(3, asset.Width);
        Assert.Equal(2, asset.Height);
        Assert.Equal(png, await File.ReadAllBytesAsync(assets.ResolvePath(asset)));
        Assert.StartsWith(Path.Combine(_root, "assets"), assets.ResolvePath(asset));

        // A reference links the note to the asset under block key "block-1"; it is later removed
        // by note and that block key, not by asset.
        await assets.AddReferenceAsync(note.Id, asset, "block-1", 0);
        await using (var session = await store.OpenSessionAsync())
            Assert.Equal(asset.Id, Assert.Single(await session.ManagedAssets.ListForNoteAsync(note.Id)).Id);

        await assets.RemoveReferenceAsync(note.Id, "block-1");
        await using (var session = await store.OpenSessionAsync())
            Assert.Empty(await session.ManagedAssets.ListForNoteAsync(note.Id));
    }

    /// <summary>
    /// Scheduler handle with no timer behind it, so Dispose has nothing to release.
    /// </summary>
    private sealed class NoSchedule : IAutomaticBackupSchedule
    {
        public void Dispose()
        {
        }
    }
}
