/*
 * Keeps workspace settings and unsaved-note recovery copies in step with the store. Each workspace
 * save overlays the current shell layout from Home onto the workspace snapshot. It also carries
 * forward reminder and backup fields that live only in _persistedWorkspaceState. Saves are either
 * written at once through PersistWorkspaceStateNowAsync or scheduled on _saves under a string key.
 * Recovery copies are screened by HandleRecoveryAsync into _pendingRecoveryDecisions and shown as
 * a queue, and each entry is later resolved by ApplyRecoveryChoiceAsync. RunOnUi moves work onto
 * the captured UI context, and DisposeAsync shuts down before unhooking events and disposing
 * _saves.
 */
using Roost.Core.FileIdentity;
using Roost.Core.Models;
using Roost.Core.Persistence;
using Roost.Data.Services;
using NoteRoost.Services;
using NoteRoost.ViewModels;

namespace NoteRoost.Services;

public sealed partial class NoteRoostApplicationCoordinator : IAsyncDisposable
{
	/// <summary>
	/// Both extension sets compare case-insensitively, so ".MD" matches ".md"; each entry includes
	/// the leading dot.
	/// </summary>
	private static readonly HashSet<string> ImportMarkdownExtensions = new(StringComparer.OrdinalIgnoreCase)
	{
		".md", ".markdown"
	};

	private static readonly HashSet<string> ImportPlainTextExtensions = new(StringComparer.OrdinalIgnoreCase)
	{
		".txt", ".log", ".sql", ".json", ".xml", ".yaml", ".yml", ".csv", ".ps1", ".py", ".js", ".ts", ".css", ".html", ".htm"
	};

	private static readonly TimeSpan LargeImportVisualReadyTimeout = TimeSpan.FromSeconds(30);

	/// <summary>
	/// DisposeAsync detaches this handler from both Workspace.StateChanged and ShellLayoutChanged,
	/// so layout and workspace changes both lead to a scheduled save.
	/// </summary>
	private void OnWorkspaceStateChanged(object? sender, EventArgs e)
	{
		ScheduleWorkspaceStateSave();
	}

	/// <summary>
	/// Starts from the workspace's own snapshot and overlays pane sizes and visibility from Home.
	/// It then copies reminder and backup fields from the last persisted state, so a save triggered
	/// by a layout change carries those values forward.
	/// </summary>
	private WorkspaceState SnapshotWorkspaceState()
	{
		var state = Home.Workspace.Snapshot();
		state.ShellLeftPaneWidth = Home.LeftPaneWidth;
		state.ShellRightPaneWidth = Home.WorkspaceRightPaneWidth;
		state.ShellLibraryRightPaneWidth = Home.PersistedLibraryRightPaneWidth;
		state.ShellLeftPaneVisible = Home.LeftPaneUserExpanded;
		state.ShellRightPaneVisible = Home.RightPaneUserExpanded;
		state.ShellLibraryPreviewVisible = Home.LibraryPreviewUserExpanded;
		state.ShellNoteSwitcherVisible = Home.IsNoteSwitcherVisible;
		state.LastVisibleLibraryPage = Home.LastVisibleLibraryPageName;
		state.PreTrialProReminderCount = _persistedWorkspaceState.PreTrialProReminderCount;
		state.PreTrialProRemindersSuppressed = _persistedWorkspaceState.PreTrialProRemindersSuppressed;
		state.PostTrialProReminderCount = _persistedWorkspaceState.PostTrialProReminderCount;
		state.PostTrialProRemindersSuppressed = _persistedWorkspaceState.PostTrialProRemindersSuppressed;
		state.AutomaticBackupsEnabled = _persistedWorkspaceState.AutomaticBackupsEnabled;
		state.AutomaticBackupFailureCount = _persistedWorkspaceState.AutomaticBackupFailureCount;
		state.LastAutomaticBackupFailureUtc = _persistedWorkspaceState.LastAutomaticBackupFailureUtc;
		return state;
	}

	/// <summary>
	/// Changes the persisted field before saving so the snapshot includes the new value. On failure
	/// it restores the old value and refreshes the view before rethrowing, so memory and display
	/// match the store. Passing the current value does nothing.
	/// </summary>
	public async Task SetAutomaticBackupsEnabledAsync(bool enabled)
	{
		if (_persistedWorkspaceState.AutomaticBackupsEnabled == enabled)
		{
			return;
		}

		var previous = _persistedWorkspaceState.AutomaticBackupsEnabled;
		_persistedWorkspaceState.AutomaticBackupsEnabled = enabled;
		try
		{
			await PersistWorkspaceStateNowAsync().ConfigureAwait(true);
			Home.RefreshAutomaticBackupState(_persistedWorkspaceState);
		}
		catch
		{
			_persistedWorkspaceState.AutomaticBackupsEnabled = previous;
			Home.RefreshAutomaticBackupState(_persistedWorkspaceState);
			throw;
		}
	}

	public async Task RecordAutomaticBackupResultAsync(AutomaticBackupResult result)
	{
		// Disabled and NotDue are not backup attempts, so they neither reset nor add to the
		// failure count.
		if (result.Outcome is AutomaticBackupOutcome.Disabled or AutomaticBackupOutcome.NotDue)
		{
			return;
		}

		// A created backup resets the streak; otherwise the count grows, e.g. three failures in a
		// row give 3 and the next success returns it to 0.
		if (result.Created)
		{
			_persistedWorkspaceState.AutomaticBackupFailureCount = 0;
			_persistedWorkspaceState.LastAutomaticBackupFailureUtc = null;
		}
		else
		{
			_persistedWorkspaceState.AutomaticBackupFailureCount += 1;
			_persistedWorkspaceState.LastAutomaticBackupFailureUtc = DateTimeOffset.UtcNow;
			_log.Write($"Automatic backup failed: outcome={result.Outcome}.");
		}

		await PersistWorkspaceStateNowAsync().ConfigureAwait(true);
		Home.RefreshAutomaticBackupState(_persistedWorkspaceState);
	}

	/// <summary>
	/// Writes immediately with CancellationToken.None. _persistedWorkspaceState is replaced only
	/// after the upsert succeeds. ConfigureAwait(true) resumes on the caller's context, so callers
	/// can touch Home right after awaiting.
	/// </summary>
	private async Task PersistWorkspaceStateNowAsync()
	{
		var snapshot = SnapshotWorkspaceState();
		await using var session = await _store.OpenSessionAsync(cancellationToken: CancellationToken.None).ConfigureAwait(true);
		await session.WorkspaceState.UpsertAsync(snapshot).ConfigureAwait(true);
		_persistedWorkspaceState = snapshot;
	}

	private void ScheduleWorkspaceStateSave()
	{
		// The snapshot is taken now, so the deferred write stores the state as it was at the
		// change rather than when the save runs. It does not update _persistedWorkspaceState.
		var snapshot = SnapshotWorkspaceState();
		_saves.Schedule("workspace:state", async cancellationToken =>
		{
			await using var session = await _store.OpenSessionAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
			await session.WorkspaceState.UpsertAsync(snapshot, cancellationToken).ConfigureAwait(false);
		});
	}

	private async Task HandleRecoveryAsync(IReadOnlyList<NoteRecovery> recoveries, CancellationToken cancellationToken)
	{
		var actionable = new List<PendingRecoveryDecision>();
		foreach (var recovery in recoveries)
		{
			// A copy whose note is no longer loaded, or whose text and formatted content both
			// equal the saved note, has nothing to recover and is deleted.
			if (!_notes.TryGetValue(recovery.NoteId, out var note))
			{
				await _workspacePersistence.ClearRecoveryAsync(recovery.NoteId, cancellationToken).ConfigureAwait(false);
				continue;
			}

			var persisted = note.SnapshotNote();
			var matches = persisted.Text == recovery.TextProjection &&
				persisted.FormattedContent == recovery.FormattedContent;
			if (matches)
			{
				await _workspacePersistence.ClearRecoveryAsync(recovery.NoteId, cancellationToken).ConfigureAwait(false);
				continue;
			}

			Roost.Core.Models.RichTextDocument document;
			if (recovery.ContentFormat == NoteContentFormat.RoostRichText)
			{
				var loaded = Roost.Core.Models.RichTextDocumentCodec.Deserialize(recovery.FormattedContent);
				// An unreadable rich-text copy stays in the store but is not offered, so the saved
				// note is untouched.
				if (!loaded.IsSupported || loaded.Document is null)
				{
					_log.Write($"A corrupt or unsupported recovery copy for Note {recovery.NoteId:D} was retained.");
					RunOnUi(() => Home.StatusMessage = "A recovery copy could not be read safely. The last saved note was not changed.");
					continue;
				}

				document = loaded.Document;
			}
			else
			{
				document = Roost.Core.Models.RichTextDocumentCodec.FromPlainText(recovery.TextProjection);
			}

			actionable.Add(new PendingRecoveryDecision(recovery, note, document));
		}

		// Rebuilt on every run, so entries from an earlier pass drop out; a repeated note id keeps
		// the last copy.
		_pendingRecoveryDecisions.Clear();
		foreach (var item in actionable)
		{
			_pendingRecoveryDecisions[item.Recovery.NoteId] = item;
		}

		// Sent even when the list is empty, which clears any queue the view already showed.
		RunOnUi(() => Home.SetPendingRecoveryItems(actionable.Select(item =>
		{
			var id = item.Recovery.NoteId;
			var title = RecoveryDisplayTitle(item.Note);
			var kindLabel = item.Note.IsAttached ? "Attached note" : "General note";
			var contextLabel = item.Note.IsAttached ? item.Note.ContextName ?? "Attached work" : "General Notes";
			var timestamp = item.Recovery.UpdatedUtc;
			var body = RecoveryPreview(item.Recovery.TextProjection);
			return new RecoveryNoteItemViewModel(id, title, kindLabel, contextLabel, timestamp, body);
		})));

		if (actionable.Count == 0)
		{
			return;
		}

		// The prompt appears only when at least one copy is actionable; accepting opens the queue
		// and raises WorkspaceActivationRequested.
		if (RunOnUi(() => _prompt.ReviewRecovery(actionable.Count)))
		{
			RunOnUi(Home.OpenRecoveryQueue);
			WorkspaceActivationRequested?.Invoke(this, EventArgs.Empty);
		}
	}

	private async Task HandleQueuedRecoveryDecisionAsync(Guid noteId)
	{
		await HandleQueuedRecoveryDecisionAsync(noteId, CancellationToken.None).ConfigureAwait(false);
	}

	private async Task HandleQueuedRecoveryDecisionAsync(Guid noteId, CancellationToken cancellationToken)
	{
		// Ids already resolved or never queued are ignored.
		if (!_pendingRecoveryDecisions.TryGetValue(noteId, out var selected))
		{
			return;
		}

		var persisted = selected.Note.SnapshotNote();
		var choice = RunOnUi(() => _prompt.ChooseRecovery(
			RecoveryDisplayTitle(selected.Note),
			Preview(persisted.Text),
			Preview(selected.Recovery.TextProjection),
			_pendingRecoveryDecisions.Count));
		// KeepForLater leaves both the queue entry and the stored copy in place.
		if (choice != RecoveryChoice.KeepForLater)
		{
			await ApplyRecoveryChoiceAsync(noteId, choice, cancellationToken).ConfigureAwait(false);
		}
	}

	private async Task ApplyRecoveryChoiceAsync(Guid noteId, RecoveryChoice choice)
	{
		await ApplyRecoveryChoiceAsync(noteId, choice, CancellationToken.None).ConfigureAwait(false);
	}

	private async Task ApplyRecoveryChoiceAsync(Guid noteId, RecoveryChoice choice, CancellationToken cancellationToken)
	{
		if (choice == RecoveryChoice.KeepForLater || !_pendingRecoveryDecisions.TryGetValue(noteId, out var selected))
		{
			return;
		}

		// Discard deletes the stored copy. Any other choice loads the decoded document into the
		// editor with undo history cleared, marked rich text only for RoostRichText copies, and
		// then flushes the note.
		if (choice == RecoveryChoice.Discard)
		{
			await _workspacePersistence.ClearRecoveryAsync(selected.Recovery.NoteId, cancellationToken).ConfigureAwait(false);
		}
		else
		{
			RunOnUi(() =>
			{
				selected.Note.UpdateEditorDocument(
					selected.Document,
					selected.Recovery.ContentFormat == NoteContentFormat.RoostRichText,
					this,
					NoteTextHistoryUpdate.Clear);
			});
			await FlushNoteAsync(selected.Note.Id).ConfigureAwait(false);
		}

		_pendingRecoveryDecisions.Remove(selected.Recovery.NoteId);
		RunOnUi(() => Home.ResolvePendingRecoveryNote(selected.Recovery.NoteId));

		var remaining = _pendingRecoveryDecisions.Count;
		if (remaining != 0)
		{
			// Picks singular or plural text, e.g. 1 gives "1 additional recovery copy is still
			// waiting." and 2 gives "2 additional recovery copies are still waiting."
			RunOnUi(() => Home.StatusMessage = $"{remaining} additional recovery cop{(remaining == 1 ? "y is" : "ies are")} still waiting.");
		}
	}

	private static string RecoveryDisplayTitle(GeneralNoteViewModel note)
	{
		var title = NoteTitleSanitizer.Sanitize(note.Title);
		// Falls back to "Untitled note" when the sanitized title is empty or whitespace.
		return string.IsNullOrWhiteSpace(title) ? "Untitled note" : title;
	}

	private static string RecoveryPreview(string value)
	{
		var text = value ?? string.Empty;
		// Keeps line breaks and caps at 4000 characters, e.g. 5000 characters become 3997 plus
		// "...", exactly 4000.
		return text.Length <= 4000 ? text : text[..3997] + "...";
	}

	private static string Preview(string value)
	{
		// Splitting with no separators splits on whitespace; joining with single spaces collapses
		// runs and trims the ends before the 180-character cap (177 plus "...").
		var text = string.Join(' ', (value ?? string.Empty).Split(default(char[]), StringSplitOptions.RemoveEmptyEntries));
		return text.Length <= 180 ? text : text[..177] + "...";
	}

	/// <summary>
	/// The log gets the full exception, while the status bar shows only the message plus a pointer
	/// to the log.
	/// </summary>
	private void ReportOperationFailure(string message, Exception exception)
	{
		_log.Write(message, exception);
		RunOnUi(() => Home.StatusMessage = message + " See the local ClingNote log for details.");
	}

	private void RunOnUi(Action action)
	{
		// Runs inline when no UI context was captured or the caller is already on it; otherwise
		// Send blocks until the UI thread finishes.
		if (_uiContext is null || SynchronizationContext.Current == _uiContext)
		{
			action();
			return;
		}

		_uiContext.Send(_ => action(), null);
	}

	private T RunOnUi<T>(Func<T> action)
	{
		if (_uiContext is null || SynchronizationContext.Current == _uiContext)
		{
			return action();
		}

		T result = default!;
		Exception? failure = null;
		// An exception thrown on the UI thread is captured there and rethrown on the calling
		// thread.
		_uiContext.Send(_ =>
		{
			try { result = action(); }
			catch (Exception exception) { failure = exception; }
		}, null);
		if (failure is not null)
		{
			throw failure;
		}

		return result;
	}

	/// <summary>
	/// These keys name entries in _saves. PreferenceKey uses "general" for a null context, so all
	/// general notes share one key.
	/// </summary>
	private static string NoteKey(Guid id) => $"note:{id:D}";
	private static string PlacementKey(Guid id) => $"placement:{id:D}";
	private static string DisplayKey(Guid id) => $"display:{id:D}";
	private static string PreferenceKey(Guid? contextId) => "preference:" + (contextId?.ToString("D") ?? "general");

	/// <summary>
	/// Only schedules the write, so the returned task is already complete before anything is
	/// stored. UpdatedUtc is taken when the save runs.
	/// </summary>
	private Task PersistLastUsedNoteAsync(Guid? contextId, Guid noteId)
	{
		_saves.Schedule(PreferenceKey(contextId), async cancellationToken =>
		{
			await using var session = await _store.OpenSessionAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
			await session.LastUsedNotes.SetAsync(new LastUsedStandaloneNote
			{
				ContextId = contextId,
				NoteId = noteId,
				UpdatedUtc = DateTimeOffset.UtcNow
			}, cancellationToken).ConfigureAwait(false);
		});
		return Task.CompletedTask;
	}

	private Task ClearLastUsedNoteAsync(Guid? contextId)
	{
		// Uses the same key as PersistLastUsedNoteAsync, so setting and clearing for one context
		// share a single _saves entry.
		_saves.Schedule(PreferenceKey(contextId), async cancellationToken =>
		{
			await using var session = await _store.OpenSessionAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
			await session.LastUsedNotes.ClearAsync(contextId, cancellationToken).ConfigureAwait(false);
		});
		return Task.CompletedTask;
	}

	private static bool TryParseNoteId(string key, out Guid id)
	{
		id = Guid.Empty;
		var separator = key.IndexOf(':');
		// Parses the text after the first colon, so "note:{guid}" yields the id. A key with no
		// colon or an invalid guid returns false with Guid.Empty.
		return separator >= 0 && Guid.TryParse(key[(separator + 1)..], out id);
	}

	/// <summary>
	/// Carries the already decoded document, so applying a choice does not decode the copy again.
	/// </summary>
	private sealed record PendingRecoveryDecision(
		NoteRecovery Recovery,
		GeneralNoteViewModel Note,
		Roost.Core.Models.RichTextDocument Document);

	private sealed record ContextInfo(
		RoostContext Context,
		IReadOnlyList<ContextMatcher> Matchers,
		FileIdentitySnapshot FileEvidence,
		RememberedContextState Remembered)
	{
		/// <summary>
		/// Optional and set through init, so a ContextInfo can exist without health data.
		/// </summary>
		public FileLinkHealthSnapshot? Health { get; init; }
	}

	public async ValueTask DisposeAsync()
	{
		// Calls after _disposed is set return at once.
		if (_disposed)
		{
			return;
		}

		// Shutdown runs before handlers are detached; _saves is disposed last, after no event can
		// schedule more work on it.
		await ShutdownAsync().ConfigureAwait(true);

		_disposed = true;

		_saves.SaveFailed -= OnSaveFailed;
		Home.Workspace.StateChanged -= OnWorkspaceStateChanged;
		Home.ShellLayoutChanged -= OnWorkspaceStateChanged;
		_licenseStateProvider.Changed -= OnLicenseStateChanged;
		await _saves.DisposeAsync().ConfigureAwait(true);
	}
}
