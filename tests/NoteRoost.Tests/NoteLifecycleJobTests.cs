/*
 * Runs two persistence jobs against a temporary profile and checks each outcome by reading back
 * through a fresh session. Attaching a loose note to a window candidate links it to a new context
 * and marks its placement open; detaching removes both the link and the context row. A parent and
 * the subnote created under it move together through Archived, Trash and Active, and are then
 * deleted as one group.
 */
using Roost.Core.Matching;
using Roost.Core.Models;
using Roost.Data.Services;

namespace NoteRoost.Tests;

/// <summary>Attaching an existing note and detaching it again; archiving, trashing, restoring and deleting a note with
/// its Embedded Note, through the persistence services the coordinator calls.</summary>
public sealed class NoteLifecycleJobTests
{
    [Fact]
    public async Task An_existing_note_is_attached_to_a_window_and_detached_again()
    {
        await using var profile = new TempProfile();
        var note = await profile.AddNoteAsync("loose");
        var attachments = new AttachedNotePersistenceService(profile.Store);

        // No file observation is passed, so the attach works from the candidate's process name and
        // its two title strings alone.
        var attached = await attachments.TryAttachAsync(note.Id, new WindowContextCandidate("notepad.exe", "todo.txt - Notepad", "todo.txt - notepad"), fileObservation: null);
        Assert.True(attached.Succeeded);
        var contextId = attached.Record!.Context.Id;
        await using (var read = await profile.Store.OpenSessionAsync())
        {
            Assert.Equal(contextId, (await read.Notes.GetAsync(note.Id))!.ContextId);
            Assert.True((await read.Placements.GetForNoteAsync(note.Id))!.WasOpen);
        }

        // Detaching clears the note's ContextId and also deletes the context row the attach
        // created.
        await attachments.DetachAsync(note.Id);
        await using var after = await profile.Store.OpenSessionAsync();
        Assert.Null((await after.Notes.GetAsync(note.Id))!.ContextId);
        Assert.Null(await after.Contexts.GetAsync(contextId));
    }

    [Fact]
    public async Task An_owned_group_is_archived_trashed_restored_and_deleted_together()
    {
        await using var profile = new TempProfile();
        var parent = await profile.AddNoteAsync("parent");
        var workspace = new WorkspacePersistenceService(profile.Store, profile.Directory);
        var (child, _, _) = await workspace.CreateSubnoteAsync(parent.Id, "Child");

        // Opens a new session on each call, so each check reads what the last lifecycle change
        // committed.
        async Task<RoostNote[]> GroupAsync()
        {
            await using var read = await profile.Store.OpenSessionAsync();
            return [(await read.Notes.GetAsync(parent.Id))!, (await read.Notes.GetAsync(child.Id))!];
        }

        await workspace.SetOwnedGroupLifecycleAsync(parent.Id, NoteLifecycleState.Archived);
        Assert.All(await GroupAsync(), note => Assert.True(note.LifecycleState == NoteLifecycleState.Archived && note.ArchivedUtc is not null));
        await workspace.SetOwnedGroupLifecycleAsync(parent.Id, NoteLifecycleState.Trash);
        // Moving to Trash stamps TrashedUtc and clears ArchivedUtc; returning to Active then
        // clears TrashedUtc.
        Assert.All(await GroupAsync(), note => Assert.True(note.LifecycleState == NoteLifecycleState.Trash && note.TrashedUtc is not null && note.ArchivedUtc is null));
        await workspace.SetOwnedGroupLifecycleAsync(parent.Id, NoteLifecycleState.Active);
        Assert.All(await GroupAsync(), note => Assert.True(note.LifecycleState == NoteLifecycleState.Active && note.TrashedUtc is null));

        // Deletion returns one entry per removed note: two, for the parent and its child.
        Assert.Equal(2, (await workspace.DeleteOwnedGroupAsync(parent.Id)).Count);
        await using var after = await profile.Store.OpenSessionAsync();
        Assert.Null(await after.Notes.GetAsync(parent.Id));
        Assert.Null(await after.Notes.GetAsync(child.Id));
    }
}
