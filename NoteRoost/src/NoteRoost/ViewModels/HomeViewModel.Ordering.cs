/*
 * Keeps the home screen's note list in order, filters it and refreshes it, and defines the row
 * view models the library and recovery lists bind to. RemoveNote and RefreshOrdering change
 * GeneralNotes in place and then refresh GeneralNotesView, whose filter is FilterNote. Order gives
 * the general list's order, while OrderLibrary and OrderAttachmentGroups follow the shared
 * _librarySortMode field. LibraryNoteItemViewModel wraps a GeneralNoteViewModel and passes its
 * change notices on to its own derived properties.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Input;
using System.Windows.Threading;
using NoteRoost.Services;

namespace NoteRoost.ViewModels;

public sealed partial class HomeViewModel : ObservableObject
{
    private static readonly TimeSpan SearchDebounceDelay = TimeSpan.FromMilliseconds(200);

    /// <summary>
    /// An unknown id removes nothing, but the view is still refreshed.
    /// </summary>
    internal void RemoveNote(Guid id)
    {
        var note = GeneralNotes.FirstOrDefault(item => item.Id == id);
        if (note is not null)
        {
            GeneralNotes.Remove(note);
        }
        RefreshCollectionView(GeneralNotesView);
    }

    /// <summary>
    /// Moves items into place instead of rebuilding the collection. Positions before i are already
    /// final, so IndexOf finds each item at i or later. Example: [C, A, B] ordered as [A, B, C]
    /// moves A from 1 to 0 (giving [A, C, B]), then B from 2 to 1.
    /// </summary>
    internal void RefreshOrdering()
    {
        var ordered = Order(GeneralNotes).ToArray();
        for (var i = 0; i < ordered.Length; i++)
        {
            var currentIndex = GeneralNotes.IndexOf(ordered[i]);
            if (currentIndex != i)
            {
                GeneralNotes.Move(currentIndex, i);
            }
        }

        RefreshCollectionView(GeneralNotesView);
    }

    /// <summary>
    /// Rejects anything that is not a normal surface note. A blank or whitespace-only search shows
    /// every such note. Otherwise the title or the body must contain the text, ignoring case under
    /// the current culture.
    /// </summary>
    private bool FilterNote(object item)
    {
        if (item is not GeneralNoteViewModel note || !IsNormalSurfaceNote(note))
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(SearchText))
        {
            return true;
        }

        return note.DisplayTitle.Contains(SearchText, StringComparison.CurrentCultureIgnoreCase)
            || note.Text.Contains(SearchText, StringComparison.CurrentCultureIgnoreCase);
    }

    /// <summary>
    /// Notes with a SortOrder come first, in ascending order, and null ones come last. Example:
    /// SortOrder 2, null, 1 gives 1, 2, null. Ties, including all nulls, go newest-updated first,
    /// then by Id, so the order is total.
    /// </summary>
    private static IOrderedEnumerable<GeneralNoteViewModel> Order(IEnumerable<GeneralNoteViewModel> notes)
    {
        return notes
            .OrderBy(note => note.SortOrder is null ? 1 : 0)
            .ThenBy(note => note.SortOrder ?? int.MaxValue)
            .ThenByDescending(note => note.Model.UpdatedUtc)
            .ThenBy(note => note.Id);
    }

    /// <summary>
    /// As a record struct it compares both Page and ContextId by value.
    /// </summary>
    private readonly record struct LibrarySelectionKey(HomePage Page, Guid? ContextId);

    /// <summary>
    /// Views that are not dispatcher-bound, or calls already on the owning thread, refresh at once.
    /// Otherwise the refresh is queued, and the caller returns before it runs.
    /// </summary>
    private static void RefreshCollectionView(ICollectionView view)
    {
        if (view is not DispatcherObject dispatcherObject || dispatcherObject.Dispatcher.CheckAccess())
        {
            view.Refresh();
            return;
        }

        dispatcherObject.Dispatcher.BeginInvoke(new Action(view.Refresh));
    }

    /// <summary>
    /// A group's name is the first note's ContextName, with null treated as empty. Date modes rank
    /// each group by its newest note (Max) for descending orders and its oldest note (Min) for
    /// ascending ones. Ties fall back to name, then the Guid key. The default arm covers
    /// newest-modified and any other mode value.
    /// </summary>
    private IEnumerable<IGrouping<Guid, GeneralNoteViewModel>> OrderAttachmentGroups(
        IEnumerable<IGrouping<Guid, GeneralNoteViewModel>> groups)
    {
        static string Name(IGrouping<Guid, GeneralNoteViewModel> group) => group.First().ContextName ?? string.Empty;
        return _librarySortMode switch
        {
            LibrarySortMode.TitleAscending => groups.OrderBy(Name, StringComparer.CurrentCultureIgnoreCase).ThenBy(group => group.Key),
            LibrarySortMode.TitleDescending => groups.OrderByDescending(Name, StringComparer.CurrentCultureIgnoreCase).ThenBy(group => group.Key),
            LibrarySortMode.ModifiedOldest => groups.OrderBy(group => group.Min(note => note.Model.UpdatedUtc)).ThenBy(Name, StringComparer.CurrentCultureIgnoreCase).ThenBy(group => group.Key),
            LibrarySortMode.CreatedNewest => groups.OrderByDescending(group => group.Max(note => note.Model.CreatedUtc)).ThenBy(Name, StringComparer.CurrentCultureIgnoreCase).ThenBy(group => group.Key),
            LibrarySortMode.CreatedOldest => groups.OrderBy(group => group.Min(note => note.Model.CreatedUtc)).ThenBy(Name, StringComparer.CurrentCultureIgnoreCase).ThenBy(group => group.Key),
            _ => groups.OrderByDescending(group => group.Max(note => note.Model.UpdatedUtc)).ThenBy(Name, StringComparer.CurrentCultureIgnoreCase).ThenBy(group => group.Key)
        };
    }

    /// <summary>
    /// Same modes as OrderAttachmentGroups, applied to single notes. Each mode breaks ties by Id,
    /// and any unlisted mode sorts by newest update.
    /// </summary>
    private IOrderedEnumerable<GeneralNoteViewModel> OrderLibrary(IEnumerable<GeneralNoteViewModel> notes)
    {
        return _librarySortMode switch
        {
            LibrarySortMode.ModifiedOldest => notes.OrderBy(note => note.Model.UpdatedUtc).ThenBy(note => note.Id),
            LibrarySortMode.CreatedNewest => notes.OrderByDescending(note => note.Model.CreatedUtc).ThenBy(note => note.Id),
            LibrarySortMode.CreatedOldest => notes.OrderBy(note => note.Model.CreatedUtc).ThenBy(note => note.Id),
            LibrarySortMode.TitleAscending => notes.OrderBy(note => note.DisplayTitle, StringComparer.CurrentCultureIgnoreCase).ThenBy(note => note.Id),
            LibrarySortMode.TitleDescending => notes.OrderByDescending(note => note.DisplayTitle, StringComparer.CurrentCultureIgnoreCase).ThenBy(note => note.Id),
            _ => notes.OrderByDescending(note => note.Model.UpdatedUtc).ThenBy(note => note.Id)
        };
    }

    /// <summary>
    /// Also raises the result-state notices, because the counts feed those labels.
    /// </summary>
    private void RaiseLibraryCounts()
    {
        OnPropertyChanged(nameof(PinnedNoteCount));
        OnPropertyChanged(nameof(ArchivedNoteCount));
        OnPropertyChanged(nameof(TrashNoteCount));
        RaiseLibraryResultState();
    }

    /// <summary>
    /// Notifies every derived library label together, so bindings re-read them after the list
    /// changes.
    /// </summary>
    private void RaiseLibraryResultState()
    {
        OnPropertyChanged(nameof(ResultCount));
        OnPropertyChanged(nameof(LibraryHeaderCountLabel));
        OnPropertyChanged(nameof(HasLibraryResults));
        OnPropertyChanged(nameof(ShowLibraryEmptyState));
        OnPropertyChanged(nameof(LibraryEmptyStateTitle));
        OnPropertyChanged(nameof(LibraryEmptyStateDetail));
    }
}

/// <summary>
/// A library list row that can hold nested child rows for embedded notes.
/// </summary>
public sealed class LibraryNoteItemViewModel : ObservableObject
{
    /// <summary>
    /// Called with the note id and the new state each time IsExpanded really changes.
    /// </summary>
    private readonly Action<Guid, bool>? _expansionChanged;
    private readonly int _embeddedCount;
    private bool _isExpanded;
    private bool _isSelected;

    public LibraryNoteItemViewModel(
        GeneralNoteViewModel note,
        string relationshipBreadcrumb,
        bool isEmbedded,
        Action<LibraryNoteItemViewModel> select,
        IEnumerable<LibraryNoteItemViewModel>? children = null,
        bool isExpanded = false,
        Action<Guid, bool>? expansionChanged = null,
        int? embeddedCount = null)
    {
        Note = note;
        RelationshipBreadcrumb = relationshipBreadcrumb;
        IsEmbedded = isEmbedded;
        SelectCommand = new RelayCommand(_ => select(this));
        Children = new ObservableCollection<LibraryNoteItemViewModel>(children ?? Array.Empty<LibraryNoteItemViewModel>());
        // Unless a count is given, each child counts itself plus its own embedded total. Example:
        // two children, one of which holds 3, gives (1+3)+(1+0) = 5.
        _embeddedCount = embeddedCount ?? Children.Sum(child => 1 + child.EmbeddedCount);
        _isExpanded = isExpanded;
        _expansionChanged = expansionChanged;
        // Passes the note's changes on to this row's derived properties. A change to the title or
        // display title refreshes Title. A change to either date refreshes all three date strings.
        note.PropertyChanged += (_, args) =>
        {
            switch (args.PropertyName)
            {
                case nameof(GeneralNoteViewModel.Title):
                case nameof(GeneralNoteViewModel.DisplayTitle):
                    OnPropertyChanged(nameof(Title));
                    break;
                case nameof(GeneralNoteViewModel.ContentPreview):
                    OnPropertyChanged(nameof(Preview));
                    break;
                case nameof(GeneralNoteViewModel.UpdatedDisplay):
                case nameof(GeneralNoteViewModel.UpdatedShortDate):
                    OnPropertyChanged(nameof(UpdatedDisplay));
                    OnPropertyChanged(nameof(UpdatedShortDisplay));
                    OnPropertyChanged(nameof(TypeAndTime));
                    break;
            }
        };
    }

    public GeneralNoteViewModel Note { get; }
    public Guid NoteId => Note.Id;
    public string Title => Note.DisplayTitle;
    public string Preview => Note.ContentPreview;
    public string RelationshipBreadcrumb { get; }
    public bool IsEmbedded { get; }
    public string UpdatedDisplay => "Modified " + Note.UpdatedDisplay;
    public string UpdatedShortDisplay => Note.UpdatedShortDate;
    /// <summary>
    /// Embedded takes priority over attached. The time is shown in local time using the current
    /// culture's general short pattern.
    /// </summary>
    public string TypeAndTime => (IsEmbedded ? "Embedded" : Note.IsAttached ? "Attached note" : "General note") + " · Modified " + Note.Model.UpdatedUtc.LocalDateTime.ToString("g", CultureInfo.CurrentCulture);
    public ObservableCollection<LibraryNoteItemViewModel> Children { get; }
    public int EmbeddedCount => _embeddedCount;
    public bool HasEmbeddedNotes => EmbeddedCount > 0;
    public string EmbeddedSummary => EmbeddedCount == 1 ? "1 embedded" : $"{EmbeddedCount} embedded";

    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            // SetProperty returns false when the value is unchanged, so the callback does not fire
            // for redundant sets.
            if (!SetProperty(ref _isExpanded, value)) return;
            _expansionChanged?.Invoke(NoteId, value);
        }
    }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // Only real selection changes are written to the diagnostic journal, with the note id,
            // the new state and the UTC time.
            if (!SetProperty(ref _isSelected, value)) return;
            CrashDiagnosticJournal.Record(
                "library-row-selection-state",
                ("noteId", NoteId),
                ("isSelected", value),
                ("timestampUtc", DateTimeOffset.UtcNow));
        }
    }

    public ICommand SelectCommand { get; }
}

/// <summary>
/// A read-only row describing a note that a recovery save can restore.
/// </summary>
public sealed class RecoveryNoteItemViewModel
{
    public RecoveryNoteItemViewModel(Guid noteId, string title, string typeLabel, string contextLabel, DateTimeOffset recoveryUpdatedUtc, string recoveredPreview)
    {
        NoteId = noteId;
        // A blank or whitespace title is shown as "Untitled note".
        Title = string.IsNullOrWhiteSpace(title) ? "Untitled note" : title;
        TypeLabel = typeLabel;
        ContextLabel = contextLabel;
        RecoveryUpdatedUtc = recoveryUpdatedUtc;
        RecoveredPreview = recoveredPreview;
    }

    public Guid NoteId { get; }
    public string Title { get; }
    public string TypeLabel { get; }
    public string ContextLabel { get; }
    public DateTimeOffset RecoveryUpdatedUtc { get; }
    /// <summary>
    /// Shows the recovery time in local time with the short "g" pattern.
    /// </summary>
    public string RecoveryTimestampLabel => $"Recovery saved {RecoveryUpdatedUtc.LocalDateTime:g}";
    public string RecoveredPreview { get; }
}
