/*
 * Defines the row and item view models behind a workspace view: breadcrumb links, embedded subnote
 * rows, an outline of headings and embedded notes, and saved note versions. Items mostly format
 * display text; their commands call delegates supplied by the owner, passing the item's note,
 * block or version id, so the owner decides what opening, popping out, removing or restoring does.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using Roost.Core.Models;

namespace NoteRoost.ViewModels;

public sealed record WorkspaceImportedAsset(Guid AssetId, string Path);

public sealed class WorkspaceBreadcrumbItem
{
    public WorkspaceBreadcrumbItem(Guid noteId, string title, Func<Guid, Task>? open = null)
    {
        NoteId = noteId;
        Title = title;
        // With no open delegate the command completes at once and does nothing.
        OpenCommand = new AsyncRelayCommand(() => open?.Invoke(NoteId) ?? Task.CompletedTask);
    }

    public Guid NoteId { get; }
    public string Title { get; }
    public ICommand OpenCommand { get; }
}

public sealed class WorkspaceSubnoteItemViewModel : ObservableObject
{
    private readonly Func<Guid, Task> _openSplit;
    private readonly Func<Guid, Task> _popOut;
    private readonly Func<string, Guid, Task> _remove;

    public WorkspaceSubnoteItemViewModel(
        GeneralNoteViewModel note,
        string referenceBlockId,
        string preview,
        int depth,
        Func<Guid, Task> openSplit,
        Func<Guid, Task> popOut,
        Func<string, Guid, Task> remove)
    {
        Note = note;
        ReferenceBlockId = referenceBlockId;
        Preview = preview;
        Depth = depth;
        _openSplit = openSplit;
        _popOut = popOut;
        _remove = remove;
        // Title, IsArchived and Status are computed from the wrapped note, so this handler
        // re-raises them when the note reports a change to the properties they read.
        note.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName is "Title" or "DisplayTitle")
                OnPropertyChanged(nameof(Title));
            if (args.PropertyName is "IsArchived" or "IsActive")
            {
                OnPropertyChanged(nameof(IsArchived));
                OnPropertyChanged(nameof(Status));
            }
        };
        // OpenCommand and OpenSplitCommand run the same delegate.
        OpenCommand = new AsyncRelayCommand(() => _openSplit(NoteId));
        OpenSplitCommand = new AsyncRelayCommand(() => _openSplit(NoteId));
        PopOutCommand = new AsyncRelayCommand(() => _popOut(NoteId));
        RemoveCommand = new AsyncRelayCommand(() => _remove(ReferenceBlockId, NoteId));
    }

    public GeneralNoteViewModel Note { get; }
    public Guid NoteId => Note.Id;
    public string ReferenceBlockId { get; }
    public string Title => Note.DisplayTitle;
    public string Preview { get; }
    public int Depth { get; }
    public bool IsArchived => Note.IsArchived;
    public bool IsTrashed => Note.IsTrashed;
    /// <summary>
    /// Archived wins when both flags are set; neither flag gives an empty string.
    /// </summary>
    public string Status => IsArchived ? "Archived" : IsTrashed ? "Trash" : string.Empty;
    /// <summary>
    /// 14 units of left margin per depth level, e.g. depth 2 gives 28.
    /// </summary>
    public Thickness Indent => new(Depth * 14, 0, 0, 0);
    public ICommand OpenCommand { get; }
    public ICommand OpenSplitCommand { get; }
    public ICommand PopOutCommand { get; }
    public ICommand RemoveCommand { get; }
}

public sealed class WorkspaceStructureItemViewModel
{
    private readonly string _title;
    public ObservableCollection<WorkspaceStructureItemViewModel> Children { get; } = [];
    public WorkspaceStructureItemViewModel(
        WorkspaceStructureItemKind kind,
        string blockId,
        string title,
        int level,
        WorkspaceSubnoteItemViewModel? embeddedNote = null)
    {
        Kind = kind;
        BlockId = blockId;
        _title = title;
        Level = level;
        EmbeddedNote = embeddedNote;
    }
    public WorkspaceStructureItemKind Kind { get; }
    public string BlockId { get; }
    /// <summary>
    /// Items with an embedded note show that note's current title, falling back to the title given
    /// at construction when there is none.
    /// </summary>
    public string Title => EmbeddedNote?.Title ?? _title;
    public int Level { get; }
    public WorkspaceSubnoteItemViewModel? EmbeddedNote { get; }
    public bool IsHeading => Kind == WorkspaceStructureItemKind.Heading;
    public bool IsEmbeddedNote => Kind == WorkspaceStructureItemKind.EmbeddedNote;
    public bool IsUnsectioned => Kind == WorkspaceStructureItemKind.Unsectioned;
    /// <summary>
    /// Levels 1 and below get no indent from level, each further level adds 14, and embedded notes
    /// add another 14, e.g. a level-3 heading gives 28 and an embedded note at level 2 gives 28.
    /// </summary>
    public Thickness Indent => new(Math.Max(0, Level - 1) * 14 + (IsEmbeddedNote ? 14 : 0), 0, 0, 0);
}

public sealed class WorkspaceVersionViewModel
{
    private readonly Func<Guid, Task> _restore;
    private readonly Func<Guid, Task> _restoreAsNew;
    private readonly Func<Guid, Task> _delete;

    public WorkspaceVersionViewModel(
        NoteVersion version,
        Func<Guid, Task> restore,
        Func<Guid, Task> restoreAsNew,
        Func<Guid, Task> delete)
    {
        Model = version;
        _restore = restore;
        _restoreAsNew = restoreAsNew;
        _delete = delete;
        RestoreCommand = new AsyncRelayCommand(() => _restore(Model.Id));
        RestoreAsNewCommand = new AsyncRelayCommand(() => _restoreAsNew(Model.Id));
        DeleteCommand = new AsyncRelayCommand(() => _delete(Model.Id));
    }

    public NoteVersion Model { get; }
    /// <summary>
    /// Local time in the current culture's general short date and time pattern.
    /// </summary>
    public string Timestamp => Model.CreatedUtc.LocalDateTime.ToString("g");
    /// <summary>
    /// A non-null Label takes precedence; otherwise the reason maps to fixed text, with "Version"
    /// for any other value.
    /// </summary>
    public string Reason => Model.Label ?? Model.Reason switch
    {
        NoteVersionReason.Manual => "Manual version",
        NoteVersionReason.BeforeDestructiveEdit => "Before destructive edit",
        NoteVersionReason.BeforeLargePaste => "Before large paste",
        NoteVersionReason.BeforeEmbeddedConversion => "Move to Embedded Note",
        NoteVersionReason.BeforeRestore => "Before restore",
        NoteVersionReason.SessionSnapshot => "Editing session",
        _ => "Version"
    };
    /// <summary>
    /// Projections over 120 characters are cut to 117 plus an ellipsis, so the preview never
    /// exceeds 120, e.g. 200 characters become 117 plus "...".
    /// </summary>
    public string Preview => Model.TextProjection.Length > 120
        ? Model.TextProjection[..117] + "..."
        : Model.TextProjection;
    public ICommand RestoreCommand { get; }
    public ICommand RestoreAsNewCommand { get; }
    public ICommand DeleteCommand { get; }
}
