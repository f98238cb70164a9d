/*
 * Builds and maintains the home screen's note library: flat result lists, context and
 * attachment-grouped trees, the archive list and deep search results, plus the single selected row
 * across all of them. RebuildLibraryModels regenerates row view models from AllNotes, then prunes,
 * restores and re-applies selection. That lets a per-section memory, keyed by page and, on the
 * current-context page only, by context id, survive rebuilds, sort changes and expansion changes.
 * Selection resolves to the row instance visible in the active section, and IsSelected is set by
 * reference, so only that instance is marked. Tree expansion is remembered per note id and copied
 * onto every tree row of that note. Deep search runs asynchronously, and a version counter ensures
 * only the latest request's results are applied.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using NoteRoost.Services;
using Roost.Core.Search;

namespace NoteRoost.ViewModels
{
    public sealed partial class HomeViewModel : ObservableObject
    {
        /// <summary>
        /// Builds a non-embedded row whose embedded-note count comes from _libraryChildrenByParent
        /// (0 when the note has no entry). It then registers the row with TrackLibraryRow, so later
        /// selection passes can reach it even after it leaves every collection.
        /// </summary>
        private LibraryNoteItemViewModel CreateStandaloneRow(
            GeneralNoteViewModel note,
            string breadcrumb,
            Action<LibraryNoteItemViewModel> select,
            bool isExpanded = false,
            Action<Guid, bool>? expansionChanged = null)
        {
            var row = new LibraryNoteItemViewModel(note, breadcrumb, false, select,
                isExpanded: isExpanded, expansionChanged: expansionChanged,
                embeddedCount: _libraryChildrenByParent.GetValueOrDefault(note.Id, []).Count);
            TrackLibraryRow(row);
            return row;
        }

        private void TrackLibraryRow(LibraryNoteItemViewModel row)
        {
            // Only a weak reference is held, so a tracked row that nothing else references can
            // still be collected; NormalizeAttachedLibrarySelection drops the dead entries.
            _libraryRowInstances.Add(new WeakReference<LibraryNoteItemViewModel>(row));
        }

        /// <summary>
        /// Marks only the given row as selected among every live row for an attached note,
        /// including rows kept alive outside the collections, and records the resulting counts to
        /// the crash diagnostic journal.
        /// </summary>
        private void NormalizeAttachedLibrarySelection(LibraryNoteItemViewModel? selected)
        {
            // The reference comparer keeps distinct row instances for the same note apart, while
            // one instance reached from both sources is counted once.
            var rows = new HashSet<LibraryNoteItemViewModel>(ReferenceEqualityComparer.Instance);
            // Walking backward means RemoveAt on a dead entry never shifts entries that have not
            // been visited yet.
            for (int i = _libraryRowInstances.Count - 1; i >= 0; i--)
            {
                if (_libraryRowInstances[i].TryGetTarget(out var row)) rows.Add(row);
                else _libraryRowInstances.RemoveAt(i);
            }
            foreach (var row in EnumerateAllLibraryRows()) rows.Add(row);
            var attachedRows = rows.Where(row => row.Note.IsAttached).ToArray();
            // Each instance is in the set once and only the instance identical to selected passes,
            // so at most one attached row ends up selected; with selected null all are cleared.
            foreach (var row in attachedRows) row.IsSelected = ReferenceEquals(row, selected);
            var selectedRows = attachedRows.Where(row => row.IsSelected).ToArray();
            CrashDiagnosticJournal.Record("attached-selection-invariant", ("selectedCount", selectedRows.Length),
                ("selectedNoteId", selectedRows.SingleOrDefault()?.NoteId), ("targetNoteId", selected?.NoteId),
                ("attachedRowCount", attachedRows.Length));
        }

        /// <summary>
        /// Regenerates flat results only when asked, and at most one tree page (CurrentContext or
        /// AttachedNotes) named by treePage; other pages keep their existing rows. Selection is
        /// remembered first and restored last so it survives the swap of row instances.
        /// </summary>
        private void RebuildLibraryModels(bool rebuildFlatResults = false, HomePage? treePage = null)
        {
            RememberActiveLibrarySelection();
            // Group expansion is captured before AttachedNoteGroups is cleared, so rebuilt groups
            // reopen as they were; a context that had no group before starts collapsed.
            var expansions = AttachedNoteGroups.ToDictionary(group => group.ContextId, group => group.IsExpanded);
            // Row factory: expansion comes from the per-note memory (false when never recorded),
            // changes report to SetLibraryExpansion, and a click commits the selection with
            // remember set to true.
            LibraryNoteItemViewModel BuildNodeForNote(GeneralNoteViewModel note) => CreateStandaloneRow(
                note,
                LibraryMetadata(note),
                row =>
                {
                    SetSelectedLibraryItem(row, true);
                },
                    _libraryExpansionByNoteId.GetValueOrDefault(note.Id),
                    SetLibraryExpansion);

            // Takes top-level, non-embedded notes in library order and builds each once for
            // matching. Roots that pass MatchesSearch are built again as fresh rows carrying the
            // same note, breadcrumb and expansion; the rest become nulls that OfType drops.
            IEnumerable<LibraryNoteItemViewModel> BuildRoots(IEnumerable<GeneralNoteViewModel> notes)
            {
                var roots = notes.Where(note => IsNormalSurfaceNote(note) && !note.IsEmbeddedNote).ToArray();
                return OrderLibrary(roots).Select(BuildNodeForNote)
                    // Visibility filtering must happen after the complete graph is built. Otherwise
                    // selecting a descendant search result can retain its ancestors through their
                    // embedded-note children while discarding unmatched sibling branches.
                    .Select(row => MatchesSearch(row) is false
                        ? null
                        : CreateStandaloneRow(
                            row.Note,
                            row.RelationshipBreadcrumb,
                            selected => SetSelectedLibraryItem(selected, true),
                            row.IsExpanded,
                            SetLibraryExpansion))
                    .OfType<LibraryNoteItemViewModel>();
            }

            if (rebuildFlatResults)
            {
                LibraryResults.Clear();
                // Embedded notes normally appear under their owning tree. When the owner or
                // an intervening note fails the selected filter, graph ancestry disappears.
                // Surface those descendants as atomic search results instead of hiding the
                // exact match until the containing tree is expanded manually.
                foreach (var note in OrderLibrary(AllNotes.Where(note =>
                             IsNormalSurfaceNote(note) && (note.IsEmbeddedNote is false || SelectedPage == HomePage.Search))))
                {
                    // Top-level notes get tracked standalone rows; embedded notes reach this
                    // branch only on the Search page.
                    if (note.IsEmbeddedNote is false)
                    {
                        LibraryResults.Add(BuildNodeForNote(note));
                    }
                    else
                    {
                        // The owner title is found through the parent map and then AllNotes. It
                        // falls back to "Unavailable parent" when there is no mapping or the
                        // parent is no longer in AllNotes.
                        var owner = _libraryParentByChild.TryGetValue(note.Id, out var parentId)
                                    && AllNotes.FirstOrDefault(item => item.Id == parentId) is { } parent
                            ? parent.DisplayTitle
                            : "Unavailable parent";
                        // Embedded flat rows bypass CreateStandaloneRow, so they are not weakly
                        // tracked and carry no expansion callback.
                        LibraryResults.Add(new LibraryNoteItemViewModel(
                            note,
                            EmbeddedLibraryMetadata(note, owner),
                            isEmbedded: true,
                            select: row => { SetSelectedLibraryItem(row, true); }));
                    }
                }
            }
            // Runs on every call, even when flat results were not rebuilt.
            RefreshCollectionView(LibraryResultsView);

            if (treePage == HomePage.CurrentContext)
            {
                CurrentContextNotes.Clear();
                // With no current context, the page stays empty after the clear.
                if (_currentContextId is { } contextId)
                    foreach (var row in BuildRoots(AllNotes.Where(note =>
                                 IsNormalSurfaceNote(note) && note.IsActive && note.ContextId == contextId).ToArray()))
                        CurrentContextNotes.Add(row);
            }
            if (treePage == HomePage.AttachedNotes)
            {
                AttachedNoteGroups.Clear();
                // Only active attached notes that have a context id are grouped, one group per
                // context id, and the groups are ordered by OrderAttachmentGroups.
                foreach (var group in OrderAttachmentGroups(AllNotes
                             .Where(note => IsNormalSurfaceNote(note) && note.IsActive && note.IsAttached &&
                                            note.ContextId is not null)
                             .GroupBy(note => note.ContextId!.Value)))
                {
                    var first = group.First();
                    // A group whose attachment matches the search keeps all of its top-level
                    // notes; every other group retains children only under matching ancestors.
                    var rows = AttachmentGroupMatchesSearch(first) is false
                        ? BuildRoots(group).ToArray()
                        : OrderLibrary(group.Where(note => note.IsEmbeddedNote is false))
                            .Select(BuildNodeForNote).ToArray();
                    // A group whose roots were all filtered out is omitted entirely.
                    if (rows.Length == 0) continue;
                    AttachedNoteGroups.Add(new LibraryAttachmentGroupViewModel(
                        group.Key,
                        first.ContextName ?? "Attached work",
                        first.ApplicationExecutable,
                        rows,
                        expansions.GetValueOrDefault(group.Key),
                        SetAttachmentGroupExpansion));
                }
            }

            // Order matters. Pruning first drops remembered ids that are invalid against the new
            // flat results, then restore looks up the visible row instance in the rebuilt models,
            // and only then is state raised.
            PruneInvalidLibrarySelections();
            RestoreActiveLibrarySelection();
            RaiseLibraryResultState();
            RaiseAttachedBrowseState();
        }
        /// <summary>
        /// Only the current-context page keeps separate memory per context; every other page shares
        /// one remembered selection whatever the context.
        /// </summary>
        private LibrarySelectionKey ActiveLibrarySelectionKey => new(
            SelectedPage,
            SelectedPage == HomePage.CurrentContext ? _currentContextId : null);

        private void EnterSearchPage()
        {
            // Already showing search without the workspace, so there is nothing to switch.
            if (SelectedPage == HomePage.Search && ShowWorkspace is false) return;
            // Must run before SelectedPage changes, because ActiveLibrarySelectionKey is derived
            // from the current page.
            RememberActiveLibrarySelection();
            CloseLibraryPreview();
            // The flag is true only while the two properties change, and finally clears it even if
            // a change handler throws.
            _searchPresentationTransition = true;
            try
            {
                SelectedPage = HomePage.Search;
                ShowWorkspace = false;
            }
            finally
            {
                _searchPresentationTransition = false;
            }
        }

        public void ActivateSearchPageFromFocus()
        {
            EnterSearchPage();
            // Not awaited; a search starts only when there is text to search for.
            if (HasSearchText) _ = RunDeepSearchAsync();
        }

        private async Task RunDeepSearchAsync()
        {
            // Each call supersedes the previous one: it cancels the old token, installs a new
            // source and bumps the version. _searchResultsReady stays false until results are
            // applied.
            _searchCancellation?.Cancel();
            var cancellation = new CancellationTokenSource();
            _searchCancellation = cancellation;
            var version = ++_searchRequestVersion;
            _searchResultsReady = false;
            var request = new NoteSearchRequest(_searchText, _searchScope, _searchSortMode,
                _searchTimeFilter, _searchIncludeArchived);
            IReadOnlyList<Roost.Core.Search.NoteSearchResult> results;
            // ConfigureAwait(true) resumes on the captured context before the collections are
            // touched.
            try { results = await _runDeepSearch(request, cancellation.Token).ConfigureAwait(true); }
            catch (OperationCanceledException) { return; }
            catch { results = []; }
            // A newer request, or CancelSearchForNavigation, has bumped the version since this
            // search began, so its results are stale and dropped.
            if (version != _searchRequestVersion) return;
            lock (_collectionGate)
            {
                SearchResults.Clear();
                // Notes listed in _pendingRecoveryNoteIds are left out of the results.
                foreach (var result in results.Where(result => _pendingRecoveryNoteIds.Contains(result.NoteId) is false))
                    SearchResults.Add(new NoteSearchResultViewModel(result));
            }
            _searchResultsReady = true;
            OnPropertyChanged(nameof(HasSearchResults));
            OnPropertyChanged(nameof(ShowSearchResultsEmpty));
            OnPropertyChanged(nameof(LibraryHeaderCountLabel));
            // The counter advances only when this request is unequal (by !=) to the last applied
            // one, so re-applying an equal request keeps the current scroll position.
            if (_lastAppliedSearchRequest != request)
            {
                SearchResultsScrollResetRevision++;
                OnPropertyChanged(nameof(SearchResultsScrollResetRevision));
            }
            _lastAppliedSearchRequest = request;
        }
        /// <summary>
        /// Changed only by RunDeepSearchAsync, as a number the view can watch for a scroll reset.
        /// </summary>
        public int SearchResultsScrollResetRevision { get; private set; }

        private void OpenSearchResult(NoteSearchResultViewModel result)
        {
            // The result opens only if its note still exists and passes IsNormalSurfaceNote;
            // otherwise nothing happens.
            var note = AllNotes.FirstOrDefault(candidate => candidate.Id == result.NoteId
                                                         && IsNormalSurfaceNote(candidate));
            // Embedded notes are focused or opened in the workspace without being awaited; other
            // notes open as an explicit use.
            if (note is { IsEmbeddedNote: true }) _ = Workspace.FocusOrOpenEmbeddedAsync(note);
            else if (note is not null) OpenWorkspace(note, explicitUse: true);
        }

        private void CancelSearchForNavigation()
        {
            // Stops work in three ways. The debounce timer is stopped, the token is cancelled, and
            // the version is bumped so that even a search that completes anyway is discarded.
            _searchDebounceTimer.Stop();
            _searchCancellation?.Cancel();
            _searchRequestVersion++;

            // Text is cleared only on the Search page or when it is non-blank. It is written to
            // the backing field through SetProperty rather than the SearchText setter, and
            // HasSearchText is raised by hand.
            if (SelectedPage is not HomePage.Search && string.IsNullOrWhiteSpace(_searchText)) return;
            SetProperty(ref _searchText, string.Empty, nameof(SearchText));
            OnPropertyChanged(nameof(HasSearchText));
        }

        private void SetLibrarySort(object? parameter)
        {
            // The parameter's string form is parsed case-insensitively; an unparsable value or the
            // mode already in use changes nothing.
            if (Enum.TryParse<LibrarySortMode>(parameter?.ToString(), ignoreCase: true, out var sortMode) is false
                || sortMode == _librarySortMode) return;
            // Remembered before the order changes so restore can find the same note in its new
            // place.
            RememberActiveLibrarySelection();
            _librarySortMode = sortMode;
            OnPropertyChanged(nameof(LibrarySortMode));
            OnPropertyChanged(nameof(SortMenuLabel));
            // Forest order has visual depth and therefore crosses the adapter boundary.
            // Flat sorts keep the existing in-place ReorderFlatLibraryRows path.
            if (IsTreeLibraryPage(SelectedPage)) RebuildLibraryModels(treePage: SelectedPage);
            else if (SelectedPage == HomePage.GeneralNotes) RebuildGeneralNotesBrowse();
            else ReorderFlatLibraryRows();
        }

        /// <summary>
        /// Maps the new note order back to the existing row instances by NoteId and moves them in
        /// place, so instances and selection survive. Example: [C, A, B] ordered A, B, C gives
        /// Move(1,0) → [A, C, B], then Move(2,1) → [A, B, C], and C is already at index 2.
        /// </summary>
        private void ReorderFlatLibraryRows()
        {
            var rows = OrderLibrary(LibraryResults.Select(row => row.Note))
                .Select(note => LibraryResults.First(row => row.NoteId == note.Id))
                .ToArray();
            for (var i = 0; i < rows.Length; i++)
            {
                var current = LibraryResults.IndexOf(rows[i]);
                if (current != i) LibraryResults.Move(current, i);
            }
            RefreshCollectionView(LibraryResultsView);
            RestoreActiveLibrarySelection();
            RaiseLibraryResultState();
        }

        private static bool IsTreeLibraryPage(HomePage page) =>
            page is HomePage.CurrentContext or HomePage.AttachedNotes;
        private void SetSelectedLibraryItem(LibraryNoteItemViewModel? item, bool remember)
        {
            // The given row may be stale or come from another section. It is swapped for the
            // visible row in the active section with the same note id; if there is none, the
            // selection clears.
            if (item is not null &&
                    FindVisibleLibraryRow(ActiveLibrarySelectionKey, item.NoteId) is { } visible)
            {
                item = visible;
                // Restores pass remember false, so they never rewrite the section memory.
                if (remember)
                    _librarySelectionBySection[ActiveLibrarySelectionKey] = item.NoteId;
            }
            else item = null;
            var changed = SetProperty(ref _selectedLibraryItem, item, nameof(SelectedLibraryItem));
            NormalizeAttachedLibrarySelection(item);
            // Marking is by reference, so other rows for the same note, including workspace
            // context notes, are deselected.
            foreach (var row in EnumerateAllLibraryRows().Concat(WorkspaceContextNotes))
                row.IsSelected = ReferenceEquals(row, item);

            if (changed)
            {
                OnPropertyChanged(nameof(HasLibrarySelection));
            }

            // Selection commits a durable rank in the canonical graph. Loading a Work Note or
            // entering a Context must never update it, even though both may select notes.
            if (changed && remember && item is not null) RecordNoteActivity(item.Note);

            // The inspector follows the committed selection.
            OnPropertyChanged(nameof(LibraryPreviewItem));
            OnPropertyChanged(nameof(HasLibraryPreviewSelection));
            // A preview is requested only for user-committed selections, never for restores.
            if (remember && item is not null) RequestLibraryPreview();
        }

        private void RememberActiveLibrarySelection()
        {
            // Stores only a still-visible selection; otherwise the section keeps whatever id it
            // remembered before.
            if (_selectedLibraryItem is not null &&
                    FindVisibleLibraryRow(ActiveLibrarySelectionKey, _selectedLibraryItem.NoteId) is not null)
                _librarySelectionBySection[ActiveLibrarySelectionKey] = _selectedLibraryItem.NoteId;
        }

        private void RestoreActiveLibrarySelection()
        {
            // When the remembered note is not visible (collapsed, filtered out, or never stored),
            // this clears the current selection but keeps the memory, so a later call can bring it
            // back. It passes remember false, so no activity is recorded and no preview is
            // requested.
            var item = _librarySelectionBySection.TryGetValue(ActiveLibrarySelectionKey, out var noteId)
                ? FindVisibleLibraryRow(ActiveLibrarySelectionKey, noteId) : null;
            SetSelectedLibraryItem(item, false);
        }

        private void PruneInvalidLibrarySelections()
        {
            // Validates each remembered id against flat LibraryResults only, ignoring search
            // matching, and forgets entries whose note has no flat row or no longer meets that
            // section's rule. The keys are copied first so entries can be removed while looping.
            var flatRows = LibraryResults.ToDictionary(row => row.NoteId);
            foreach (var key in _librarySelectionBySection.Keys.ToArray())
                if (flatRows.TryGetValue(_librarySelectionBySection[key], out var row) is false ||
                        IsEligibleForLibrarySection(row, key, false) is false)
                    _librarySelectionBySection.Remove(key);
        }

        private LibraryNoteItemViewModel? FindVisibleLibraryRow(LibrarySelectionKey key, Guid noteId) =>
            VisibleLibraryRows(key).FirstOrDefault(row => row.NoteId == noteId);

        /// <summary>
        /// Tree pages count only rows reached through expanded parents, and on the attached page
        /// only expanded groups; Settings has none and every other page uses flat results. All are
        /// filtered by section and by search.
        /// </summary>
        private IEnumerable<LibraryNoteItemViewModel> VisibleLibraryRows(LibrarySelectionKey key) =>
            key.Page switch
            {
                HomePage.CurrentContext => EnumerateVisibleTree(CurrentContextNotes)
                    .Where(row => IsEligibleForLibrarySection(row, key, true)),
                HomePage.AttachedNotes => AttachedNoteGroups.Where(group => group.IsExpanded)
                    .SelectMany(group => EnumerateVisibleTree(group.Notes))
                    .Where(row => IsEligibleForLibrarySection(row, key, true)),
                HomePage.Settings => [],
                _ => LibraryResults.Where(row => IsEligibleForLibrarySection(row, key, true))
            };

        private bool IsEligibleForLibrarySection(
            LibraryNoteItemViewModel row,
            LibrarySelectionKey key,
            bool includeSearch)
        {
            var note = row.Note;
            // Notes failing IsNormalSurfaceNote are never eligible. On the Search page any row
            // passes the section check when the search text is non-blank, and unlisted pages
            // always fail.
            if (IsNormalSurfaceNote(note) is false) return false;
            var sectionMatch = key.Page switch
            {
                HomePage.CurrentContext => key.ContextId is not null && note.IsActive && note.ContextId == key.ContextId,
                HomePage.AllNotes => note.IsActive,
                HomePage.GeneralNotes => note.IsActive && note.IsGeneral && row.IsEmbedded is false,
                HomePage.AttachedNotes => note.IsActive && note.IsAttached,
                HomePage.PinnedToDesktop => note.IsActive && note.IsPinnedToDesktop,
                HomePage.Search => !string.IsNullOrWhiteSpace(SearchText),
                HomePage.Archived => note.IsArchived,
                HomePage.Trash => note.IsTrashed,
                _ => false
            };
            // With includeSearch false, only the section rule decides and MatchesSearch is
            // skipped.
            return sectionMatch && (includeSearch is false || MatchesSearch(row));
        }

        /// <summary>
        /// Covers every row whatever its expansion, including rows in collapsed groups, so
        /// selection marks reach hidden rows. Weakly tracked orphans and WorkspaceContextNotes are
        /// not included.
        /// </summary>
        private IEnumerable<LibraryNoteItemViewModel> EnumerateAllLibraryRows() =>
            LibraryResults.Concat(EnumerateTree(CurrentContextNotes))
                .Concat(EnumerateTree(ArchivedNotes))
                .Concat(AttachedNoteGroups.SelectMany(group => EnumerateTree(group.Notes)));

        private void RebuildArchivedNotes()
        {
            ArchivedNotes.Clear();
            // A flat list of top-level archived notes; these rows get no expansion callback and
            // start collapsed.
            foreach (var note in OrderLibrary(AllNotes.Where(note => IsNormalSurfaceNote(note) && note.IsArchived && note.IsEmbeddedNote is false)))
                ArchivedNotes.Add(CreateStandaloneRow(note, LibraryMetadata(note), row =>
                {
                    SetSelectedLibraryItem(row, true);
                }));
        }

        /// <summary>
        /// Trash is checked before Archived, so a note with both flags reads "Trash · …". Example:
        /// a trashed attached note with no ContextName gives "Trash · Attached work"; an active
        /// general note gives "General".
        /// </summary>
        private static string LibraryMetadata(GeneralNoteViewModel note)
        {
            var workspace = note.IsAttached ? note.ContextName ?? "Attached work" : "General";
            if (note.IsTrashed) return $"Trash · {workspace}";
            if (note.IsArchived) return $"Archived · {workspace}";
            return note.IsAttached ? $"Attached · {workspace}" : "General";
        }

        /// <summary>
        /// Example: an embedded general note owned by "Budget" gives "Embedded in “Budget” ·
        /// General".
        /// </summary>
        private static string EmbeddedLibraryMetadata(GeneralNoteViewModel note, string owner)
        {
            var workspace = note.IsAttached ? note.ContextName ?? "Attached work" : "General";
            return $"Embedded in “{owner}” · {workspace}";
        }

        /// <summary>
        /// Pre-order walk: each row comes before its children, and a collapsed row's whole subtree
        /// is skipped.
        /// </summary>
        private static IEnumerable<LibraryNoteItemViewModel> EnumerateVisibleTree(
            IEnumerable<LibraryNoteItemViewModel> roots)
        {
            foreach (var row in roots)
            {
                yield return row;
                if (row.IsExpanded is false) continue;
                foreach (var child in EnumerateVisibleTree(row.Children)) yield return child;
            }
        }

        private void SetLibraryExpansion(Guid noteId, bool isExpanded)
        {
            // Remember collapsed descendants before flat Search replaces TreeSource.
            // The generated source is rebuilt fresh; this dictionary is the memory.
            _libraryExpansionByNoteId[noteId] = isExpanded;

            // If assigning IsExpanded below reports back into this method, the flag turns that
            // nested call into a memory write only. Flat LibraryResults rows are not synchronized.
            if (_synchronizingLibraryExpansion) return;
            _synchronizingLibraryExpansion = true;
            try
            {
                // The same embedded Note appears in this section's tree and, during Search,
                // in remembered Current/Attached/Archive trees. Expansion records which
                // Note subtree is open; each visible adapter row presents its own summary.
                foreach (var row in EnumerateTree(CurrentContextNotes)
                    .Concat(EnumerateTree(ArchivedNotes))
                    .Concat(AttachedNoteGroups.SelectMany(group => EnumerateTree(group.Notes))))
                    if (row.NoteId == noteId) row.IsExpanded = isExpanded;
            }
            finally
            {
                _synchronizingLibraryExpansion = false;
            }
            // The section may be hidden, but its preference should remain current
            // if Search or a non-adjacent workspace choice brings the tree forward.
            RestoreActiveLibrarySelection();
        }

        private void SetAttachmentGroupExpansion(Guid contextId, bool isExpanded)
        {
            var group = AttachedNoteGroups.FirstOrDefault(item => item.ContextId == contextId);
            // Assigns only on a real change; restore follows because attached-page visibility
            // depends on group expansion.
            if (group is not null && group.IsExpanded != isExpanded) group.IsExpanded = isExpanded;
            RestoreActiveLibrarySelection();
        }

        /// <summary>
        /// Pre-order walk over every row, expanded or not.
        /// </summary>
        private static IEnumerable<LibraryNoteItemViewModel> EnumerateTree(IEnumerable<LibraryNoteItemViewModel> roots)
        {
            foreach (var row in roots)
            {
                yield return row;
                foreach (var child in EnumerateTree(row.Children)) yield return child;
            }
        }

        private static string FriendlyApplicationName(string executable)
        {
            // A null executable becomes empty and yields "External application". Known names match
            // case-insensitively after the extension is removed; an unknown one such as "tool.exe"
            // comes back as "tool", in its original case.
            var name = Path.GetFileNameWithoutExtension(executable ?? string.Empty);
            if (string.IsNullOrWhiteSpace(name)) return "External application";
            return name.ToLowerInvariant() switch
            {
                "pbidesktop" => "Power BI",
                "excel" => "Excel",
                "winword" => "Word",
                "powerpnt" => "PowerPoint",
                "code" => "Visual Studio Code",
                "chrome" => "Chrome",
                "msedge" => "Microsoft Edge",
                _ => name
            };
        }
        /// <summary>
        /// Appends to GeneralNotes and then reapplies ordering.
        /// </summary>
        internal void AddNote(GeneralNoteViewModel note) { GeneralNotes.Add(note); RefreshOrdering(); }
    }
}
