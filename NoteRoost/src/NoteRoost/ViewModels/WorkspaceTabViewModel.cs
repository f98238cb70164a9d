/*
 * Keeps a Workspace tab's view of a note in step with that note and groups tabs into per-context
 * sessions. Each tab subscribes to the note's property changes and its document session. It turns
 * those events into its own change notifications, save-state text and derived data: character and
 * word counts, an outline, and a heading tree of embedded notes. The derived document is cached by
 * session revision, and a historical overlay reads a separate preview document instead. A context
 * session owns a list of tabs and one active tab, and exposes layout values and display labels
 * built from its context and the active tab's note. Detach removes the tab's two subscriptions to
 * the note.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Input;
using Roost.Core.Models;
using NoteRoost.Services;

namespace NoteRoost.ViewModels;

public sealed class WorkspaceTabViewModel : ObservableObject
{
    private bool _isActive;
    private bool _isSelected;
    private string _saveState = "Saved";
    private string _displaySaveState = "Saved automatically";
    private int _line = 1;
    private int _column = 1;
    private int _wordCount;
    /// <summary>
    /// Cached document used for derived data, valid only while _derivedDocumentRevision equals the
    /// session's current revision.
    /// </summary>
    private RichTextDocument? _derivedDocument;
    /// <summary>
    /// Non-null only during UpdateDocument, so a Changed event raised inside that call can reuse
    /// the document just published instead of reloading it.
    /// </summary>
    private RichTextDocument? _publishingDocument;
    /// <summary>
    /// Starts at -1 and, with a null _derivedDocument, means nothing is cached yet.
    /// </summary>
    private long _derivedDocumentRevision = -1;
    private bool _hasLoadedMetadata;
    private int _characterCount;
    private Guid? _activeExternalContextId;
    /// <summary>
    /// Written only through the init accessor of IsReadOnly.
    /// </summary>
    private readonly bool _forcedReadOnly;
    /// <summary>
    /// Lazily filled preview document for a historical overlay; LoadAllVersionPreviewBodyAsync can
    /// replace it.
    /// </summary>
    private RichTextDocument? _previewDocument;
    private readonly Guid? _readContextId;
    /// <summary>
    /// The handlers are kept in fields so Detach can remove the exact delegates that were added.
    /// </summary>
    private readonly PropertyChangedEventHandler _onNotePropertyChanged;
    private readonly EventHandler<NoteDocumentSessionChangedEventArgs> _onDocumentSessionChanged;

    /// <summary>A tab of <paramref name="kind"/> shown in the context <paramref name="contextId"/> rather than the note's own.</summary>
    public WorkspaceTabViewModel(WorkspaceShellViewModel shell, GeneralNoteViewModel note, WorkspaceTabKind kind, Guid? contextId)
        : this(note)
    {
        // The chained constructor has already subscribed and run RefreshDerived by the time Kind
        // and the context are assigned.
        ArgumentNullException.ThrowIfNull(shell);
        Kind = kind;
        _readContextId = contextId;
    }

    public WorkspaceTabViewModel(GeneralNoteViewModel note)
    {
        Note = note;
        // nameof(Title) and nameof(DisplayTitle) name this tab's properties, but their strings
        // match the note's properties of the same names, so the note's title changes are relayed.
        note.PropertyChanged += _onNotePropertyChanged = (_, args) =>
        {
            if (args.PropertyName is nameof(Title) or nameof(DisplayTitle) or nameof(GeneralNoteViewModel.IsExternalFileDirty))
            {
                OnPropertyChanged(nameof(Title));
                OnPropertyChanged(nameof(DisplayTitle));
            }

            // Each of these note flags feeds IsReadOnly or its message and action, so all four
            // dependent properties are re-announced together.
            if (args.PropertyName is nameof(GeneralNoteViewModel.IsArchived) or nameof(GeneralNoteViewModel.IsTrashed) or nameof(GeneralNoteViewModel.IsActive) or nameof(GeneralNoteViewModel.HasUnsupportedRichText))
            {
                OnPropertyChanged(nameof(IsReadOnly));
                OnPropertyChanged(nameof(ReadOnlyMessage));
                OnPropertyChanged(nameof(CanRestoreLifecycle));
                OnPropertyChanged(nameof(ReadOnlyActionLabel));
            }
        };

        note.DocumentSession.Changed += _onDocumentSessionChanged = (_, args) =>
        {
            // The session's save state is copied verbatim; only the display text is mapped.
            SaveState = args.SaveState;
            UpdateDisplaySaveState(args.SaveState);
            if (args.Kind == NoteDocumentSessionChangeKind.ContentChanged)
            {
                // When the change comes from this tab's own UpdateDocument, the published document
                // is passed as the snapshot; otherwise null makes RefreshDerived load through the
                // revision cache.
                RefreshDerived(_publishingDocument);
            }
        };
        // Init properties such as IsHistoricalOverlay are not yet set here, so this first pass
        // derives from the note's own document.
        RefreshDerived();
    }

    public GeneralNoteViewModel Note { get; }
    public Guid NoteId => Note.Id;
    public string Title => Note.Title;
    /// <summary>
    /// The trailing " *" marks an external file with unsaved changes.
    /// </summary>
    public string DisplayTitle => Note.IsExternalFileDirty ? Note.DisplayTitle + " *" : Note.DisplayTitle;
    public bool IsEmbeddedNote => Note.LibraryParentNoteId != null;
    public string ContextLine => !Note.IsAttached ? "General Note" : Note.ContextLabel;
    /// <summary>
    /// For example, an attached note with no executable whose context is the active one, and that
    /// shows automatically, reads "External application · Active · Automatic visibility".
    /// </summary>
    public string ContextStatus => !Note.IsAttached ? "No external Context" : $"{Note.ApplicationExecutable ?? "External application"} · {(Note.ContextId == _activeExternalContextId ? "Active" : "Inactive")} · {(Note.AutoShowWithContext ? "Automatic visibility" : "Manual visibility")}";
    public WorkspaceTabKind Kind { get; } = WorkspaceTabKind.Edit;
    /// <summary>The Workspace context that shows this tab: the note's own, or <see cref="NoteContexts.Browse"/> for a preview.</summary>
    public Guid? ContextId => Kind == WorkspaceTabKind.Read ? _readContextId : Note.ContextId;
    /// <summary>
    /// The note-driven part changes over time and is announced by the note handler; the forced part
    /// is fixed at construction.
    /// </summary>
    public bool IsReadOnly { get => _forcedReadOnly || Note.IsArchived || Note.IsTrashed || Note.HasUnsupportedRichText; init => _forcedReadOnly = value; }
    /// <summary>True when the tab shows a past version over the note instead of its current text.</summary>
    public bool IsHistoricalOverlay { get; init; }
    /// <summary>Leaves a read view and returns to where the user came from.</summary>
    public ICommand? ReadReturnCommand { get; init; }
    /// <summary>The version shown by a historical overlay tab.</summary>
    public WorkspaceVersionPreviewRequest? VersionPreview { get; init; }
    public bool CanRestoreLifecycle => Note.IsArchived || Note.IsTrashed;
    /// <summary>
    /// Checked in order: archived wins over trashed, which wins over unsupported content; a tab
    /// that is only forced read-only gets an empty message.
    /// </summary>
    public string ReadOnlyMessage => Note.IsArchived ? "This note is archived." : Note.IsTrashed ? "This note is in Trash." : Note.HasUnsupportedRichText ? "This note contains unsupported document content and is preserved read-only." : string.Empty;
    public string ReadOnlyActionLabel => "Restore Note";

    public bool IsActive { get => _isActive; set => SetProperty(ref _isActive, value); }
    public bool IsSelected { get => _isSelected; set => SetProperty(ref _isSelected, value); }
    public string SaveState { get => _saveState; private set => SetProperty(ref _saveState, value); }
    public string DisplaySaveState
    {
        get => _displaySaveState;
        private set
        {
            // HasSaveFailure is re-announced only when the display text changes. That text flips
            // exactly when SaveState moves into or out of "Error", and SaveState is assigned first
            // in the session handler.
            if (!SetProperty(ref _displaySaveState, value))
                return;
            OnPropertyChanged(nameof(HasSaveFailure));
        }
    }

    public bool HasSaveFailure => SaveState == "Error";
    public int Line { get => _line; set => SetProperty(ref _line, Math.Max(1, value)); }
    public int Column { get => _column; set => SetProperty(ref _column, Math.Max(1, value)); }
    public int WordCount { get => _wordCount; private set => SetProperty(ref _wordCount, value); }
    public int CharacterCount
    {
        get => _characterCount;
        private set => SetProperty(ref _characterCount, value);
    }

    public ObservableCollection<RichOutlineItem> Outline { get; } = new();
    public ObservableCollection<WorkspaceBreadcrumbItem> Breadcrumbs { get; } = new();
    public ObservableCollection<WorkspaceSubnoteItemViewModel> Subnotes { get; } = new();
    public ObservableCollection<WorkspaceStructureItemViewModel> StructureItems { get; } = new();
    public ObservableCollection<WorkspaceVersionViewModel> Versions { get; } = new();
    /// <summary>
    /// Maps asset ids to file paths for this tab; ResolveAssetPath returns null for an unknown id.
    /// </summary>
    private readonly Dictionary<Guid, string> _assetPaths = new();

    public RichTextDocument LoadDocument()
    {
        // A null source or a document that fails to deserialize to a value falls back to an empty
        // document. Either result is cached, so later calls return the same instance.
        if (IsHistoricalOverlay && VersionPreview is { } preview)
            return _previewDocument ??= (preview.PreviewSourceText is { } source ? RichTextDocumentCodec.Deserialize(source).Document : null)
                ?? new RichTextDocument();
        // The note path is not cached here; when the editor document is null, the note's plain
        // text is wrapped as a document.
        return Note.LoadEditorDocument().Document ?? RichTextDocumentCodec.FromPlainText(Note.Text);
    }

    /// <summary>
    /// Builds the whole body of the previewed version from its text, for a version stored without formatted content.
    /// </summary>
    public Task LoadAllVersionPreviewBodyAsync()
    {
        // Replaces any cached preview with the version's plain-text projection and derives from
        // it; the work is synchronous and the returned task is already complete.
        if (VersionPreview is not { } preview)
            return Task.CompletedTask;
        _previewDocument = RichTextDocumentCodec.FromPlainText(preview.Version.TextProjection);
        RefreshDerived(_previewDocument);
        return Task.CompletedTask;
    }

    internal RichTextDocument LoadDerivedDocument()
    {
        // Overlays bypass the revision cache because LoadDocument keeps its own preview cache.
        if (IsHistoricalOverlay)
            return LoadDocument();
        // A stored document is reused only if it was loaded at the session's current revision; any
        // new revision forces a reload.
        var revision = Note.DocumentSession.Revision;
        if (_derivedDocument is not null && _derivedDocumentRevision == revision)
            return _derivedDocument;

        _derivedDocument = LoadDocument();
        _derivedDocumentRevision = revision;
        return _derivedDocument;
    }

    /// <summary>Stops following the note when the tab is closed, so the closed tab no longer refreshes and can be freed.</summary>
    internal void Detach()
    {
        // Without this, the note would keep the closed tab reachable and keep raising refreshes on
        // it.
        Note.PropertyChanged -= _onNotePropertyChanged;
        Note.DocumentSession.Changed -= _onDocumentSessionChanged;
    }

    internal bool HasLoadedMetadata => _hasLoadedMetadata;
    internal void MarkMetadataLoaded() => _hasLoadedMetadata = true;

    public void UpdateDocument(RichTextDocument document, object source, NoteTextHistoryUpdate historyUpdate = NoteTextHistoryUpdate.Clear)
    {
        // Cleared in finally so a throwing update cannot leave a stale document for later Changed
        // events.
        _publishingDocument = document;
        try
        {
            Note.UpdateEditorDocument(document, true, source, historyUpdate);
        }
        finally
        {
            _publishingDocument = null;
        }
    }

    public void UpdateCaret(int line, int column)
    {
        Line = line;
        Column = column;
    }

    public void UpdateActiveExternalContext(Guid? contextId)
    {
        // Repeated calls with the same id raise no notification.
        if (_activeExternalContextId == contextId)
            return;

        _activeExternalContextId = contextId;
        OnPropertyChanged(nameof(ContextStatus));
    }

    public void ReplaceAssetPaths(IEnumerable<(Guid AssetId, string Path)> paths)
    {
        // Drops every earlier mapping; for duplicate ids within paths the last path wins.
        _assetPaths.Clear();
        foreach (var (assetId, path) in paths)
            _assetPaths[assetId] = path;
    }

    public void RegisterAssetPath(Guid assetId, string path) => _assetPaths[assetId] = path;

    public string? ResolveAssetPath(Guid assetId) =>
        _assetPaths.TryGetValue(assetId, out var path) ? path : null;

    public void RefreshDerived(RichTextDocument? snapshot = null)
    {
        var sessionRevision = Note.DocumentSession.Revision;
        // Skips work when this exact snapshot was already derived at the current revision, such as
        // a second event for the same published document.
        if (snapshot is not null && _derivedDocument == snapshot && _derivedDocumentRevision == sessionRevision)
            return;

        var document = snapshot ?? LoadDerivedDocument();
        if (snapshot is not null)
        {
            // An explicit snapshot becomes the cached derived document for the current revision.
            _derivedDocument = snapshot;
            _derivedDocumentRevision = sessionRevision;
        }

        var plainText = RichTextDocumentCodec.ToPlainText(document);
        CharacterCount = plainText.Length;
        // Splitting on whitespace with empty entries removed counts "  two  words " as 2 and empty
        // text as 0.
        WordCount = plainText.Split(null as char[], StringSplitOptions.RemoveEmptyEntries).Length;

        Outline.Clear();
        foreach (var item in RichDocumentOperations.BuildOutline(document))
            Outline.Add(item);

        StructureItems.Clear();
        // The stack holds the chain of open headings; a new heading pops every entry of equal or
        // deeper level and becomes a child of what remains. For levels 1, 2, 2, 1, the first
        // heading is a root, both level-2 headings are its children, and the last level-1 heading
        // is a new root.
        var headingStack = new List<WorkspaceStructureItemViewModel>();
        WorkspaceStructureItemViewModel? unsectioned = null;
        foreach (var block in document.Blocks)
        {
            if (block.Type == "heading")
            {
                // Outlining a one-block document reuses the outline builder to get this heading's
                // title and level.
                var heading = RichDocumentOperations.BuildOutline(
                    new RichTextDocument { Blocks = [block] }).First();
                while (headingStack.Count > 0 && headingStack[^1].Level >= heading.Level)
                    headingStack.RemoveAt(headingStack.Count - 1);

                var item = new WorkspaceStructureItemViewModel(WorkspaceStructureItemKind.Heading, block.Id, heading.Title, heading.Level);
                if (headingStack.Count == 0) StructureItems.Add(item);
                else headingStack[^1].Children.Add(item);
                headingStack.Add(item);
            }
            else if (block.Type == "subnoteReference" && block.Payload?.NoteId is { } childId)
            {
                // The first subnote with the same note id whose reference block is either unset or
                // this block is linked to the item.
                var child = Subnotes.FirstOrDefault(item => item.NoteId == childId &&
                                                          (string.IsNullOrEmpty(item.ReferenceBlockId) || item.ReferenceBlockId == block.Id));
                // The title falls back from the subnote's title to the block payload's title to a
                // fixed label. The level is that of the enclosing heading, or 1 when there is
                // none.
                var item = new WorkspaceStructureItemViewModel(WorkspaceStructureItemKind.EmbeddedNote, block.Id, child?.Title ?? block.Payload.Title ?? "Untitled Embedded Note", Math.Max(1, headingStack.LastOrDefault()?.Level ?? 1), child);
                if (headingStack.Count > 0) headingStack[^1].Children.Add(item);
                else
                {
                    // One "Unsectioned" group per refresh collects embedded notes that come before
                    // any heading. It enters the tree once, at the position of the first such
                    // note.
                    unsectioned ??= new WorkspaceStructureItemViewModel(WorkspaceStructureItemKind.Unsectioned, string.Empty, "Unsectioned", 1);
                    if (!StructureItems.Contains(unsectioned)) StructureItems.Add(unsectioned);
                    unsectioned.Children.Add(item);
                }
            }
        }
        // Both counts are computed on read, so announcing them is the only way bound views see new
        // values.
        OnPropertyChanged(nameof(EmbeddedNoteCount));
        OnPropertyChanged(nameof(VersionCount));
    }

    /// <summary>
    /// Counts embedded notes at every depth of the heading tree, including those in the Unsectioned
    /// group.
    /// </summary>
    public int EmbeddedNoteCount => Flatten(StructureItems).Count(item => item.IsEmbeddedNote);
    public int VersionCount => Versions.Count;

    /// <summary>
    /// Yields items depth-first, each parent before its children.
    /// </summary>
    private static IEnumerable<WorkspaceStructureItemViewModel> Flatten(IEnumerable<WorkspaceStructureItemViewModel> items)
    {
        foreach (var item in items)
        {
            yield return item;
            foreach (var child in Flatten(item.Children))
                yield return child;
        }
    }

    private void UpdateDisplaySaveState(string state)
    {
        // Every state other than "Error", including in-progress ones, displays as saved.
        DisplaySaveState = state == "Error" ? "Save failed" : "Saved automatically";
    }
}

/// <summary>What a Workspace tab is for.</summary>
public enum WorkspaceTabKind
{
    /// <summary>The note itself, editable.</summary>
    Edit,
    /// <summary>A read-only view of the note (a version preview).</summary>
    Read
}

/// <summary>
/// A request to show <paramref name="Version"/> of <paramref name="Note"/> read-only in the Browse context;
/// <paramref name="ReturnCommand"/> leaves the preview.
/// </summary>
public sealed record WorkspaceVersionPreviewRequest(GeneralNoteViewModel Note, NoteVersion Version, ICommand? ReturnCommand)
{
    /// <summary>
    /// Previews always open in the Browse context, whatever the note's own context is.
    /// </summary>
    public Guid? ContextId => NoteContexts.Browse;
    /// <summary>The version's serialized formatted document, or null when it holds plain text only.</summary>
    public string? PreviewSourceText => Version.ContentFormat == NoteContentFormat.RoostRichText ? Version.FormattedContent : null;
}

public sealed class WorkspaceContextSessionViewModel : ObservableObject
{
    /// <summary>
    /// Shared by all sessions; each activation takes the next number from it, so comparing
    /// LastActivated values orders sessions by most recent activation.
    /// </summary>
    private static long _activationSequence;

    private WorkspaceTabViewModel? _activeTab;
    private WorkspaceTabViewModel? _splitTab;
    private bool _isSelected;
    private bool _isExternalActive;
    private bool _isHidden;
    private long _lastActivated;
    private string _displayName;
    private bool _sidebarVisible = true;
    private double _splitRatio = 0.5;
    private double _sidebarWidth = 250;

    public WorkspaceContextSessionViewModel(Guid? contextId, string displayName)
    {
        ContextId = contextId;
        // The "N" format gives the GUID as 32 digits without hyphens; the null context, meaning
        // General notes, is keyed "general".
        ContextKey = contextId?.ToString("N") ?? "general";
        _displayName = string.IsNullOrWhiteSpace(displayName) ? "General" : displayName.Trim();
    }

    public ObservableCollection<WorkspaceTabViewModel> Tabs { get; } = new();
    public string ContextKey { get; }
    public Guid? ContextId { get; }
    public string DisplayName
    {
        get => _displayName;
        private set
        {
            if (!SetProperty(ref _displayName, value))
                return;

            OnPropertyChanged(nameof(SwitcherLabel));
        }
    }

    /// <summary>
    /// A blank name keeps the current one, but the tooltip is re-announced either way.
    /// </summary>
    public void UpdateDisplayName(string displayName)
    {
        if (!string.IsNullOrWhiteSpace(displayName))
            DisplayName = displayName.Trim();
        OnPropertyChanged(nameof(ContextTooltip));
    }

    public WorkspaceTabViewModel? ActiveTab
    {
        get => _activeTab;
        set
        {
            // Reassigning the same tab does nothing. Otherwise the old tab is cleared before the
            // new one is marked, so at most one tab of this session is flagged by this setter.
            if (ReferenceEquals(_activeTab, value))
                return;

            if (_activeTab is not null)
            {
                _activeTab.IsActive = false;
                _activeTab.IsSelected = false;
            }

            _activeTab = value;
            if (_activeTab is not null)
            {
                _activeTab.IsActive = true;
                _activeTab.IsSelected = true;
            }

            OnPropertyChanged();
            OnPropertyChanged(nameof(ContextDetail));
            OnPropertyChanged(nameof(ContextTooltip));
            // ApplicationDisplayName and the labels built on it depend on the active tab's note,
            // so they are re-announced on every switch.
            OnPropertyChanged(nameof(ApplicationDisplayName));
            OnPropertyChanged(nameof(SwitcherLabel));
        }
    }

    public WorkspaceTabViewModel? SplitTab
    {
        get => _splitTab;
        set => SetProperty(ref _splitTab, value);
    }
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (SetProperty(ref _isSelected, value))
                OnPropertyChanged(nameof(SwitcherLabel));
        }
    }
    public bool IsHidden { get => _isHidden; set => SetProperty(ref _isHidden, value); }
    public long LastActivated { get => _lastActivated; private set => SetProperty(ref _lastActivated, value); }

    public void MarkActivated() => LastActivated = Interlocked.Increment(ref _activationSequence);

    public bool IsExternalActive
    {
        get => _isExternalActive;
        set
        {
            if (!SetProperty(ref _isExternalActive, value))
                return;

            OnPropertyChanged(nameof(ActivityLabel));
            OnPropertyChanged(nameof(ContextDetail));
            OnPropertyChanged(nameof(ContextTooltip));
            OnPropertyChanged(nameof(SwitcherLabel));
        }
    }

    public bool SidebarVisible { get => _sidebarVisible; set => SetProperty(ref _sidebarVisible, value); }
    /// <summary>
    /// Keeps each split pane at least 20 percent wide: 0.9 becomes 0.8 and 0.1 becomes 0.2.
    /// </summary>
    public double SplitRatio { get => _splitRatio; set => SetProperty(ref _splitRatio, Math.Clamp(value, 0.2, 0.8)); }
    /// <summary>
    /// Widths outside 210 to 360 are clamped, so 500 becomes 360.
    /// </summary>
    public double SidebarWidth { get => _sidebarWidth; set => SetProperty(ref _sidebarWidth, Math.Clamp(value, 210, 360)); }

    public string ActivityLabel => IsExternalActive ? "Active now" : "Not active now";
    public string ContextIcon => ContextId is null ? "◇" : "▣";
    public string ContextDetail
    {
        get
        {
            var application = ContextId is null ? "General Notes" : ApplicationDisplayName;
            // For the General session the detail is " · General Notes" with no activity suffix.
            var status = ContextId is null ? string.Empty : IsExternalActive ? " · Active now" : " · Return to this app to reactivate";
            return " · " + application + status;
        }
    }

    internal string ClampedDisplayName => NoteTitleSanitizer.CollapseForDisplay(_displayName);
    public string ContextTooltip => ClampedDisplayName + ContextDetail;
    public string ApplicationDisplayName => FriendlyApplicationName(ActiveTab?.Note.ApplicationExecutable);
    /// <summary>
    /// For example, a selected session named Budget whose active tab's note comes from excel.exe
    /// reads "● Budget — Excel".
    /// </summary>
    public string SwitcherLabel => ContextId is null
        ? $"{(IsSelected ? "●" : "○")} General"
        : $"{(IsSelected ? "●" : "○")} {ClampedDisplayName} — {ApplicationDisplayName}";

    private static string FriendlyApplicationName(string? executable)
    {
        // Only the file name counts: "EXCEL.EXE" yields "EXCEL", which lowercases to "excel" and
        // maps to "Excel". A missing executable gives "Application", and unknown names are
        // returned in their original case.
        var name = Path.GetFileNameWithoutExtension(executable ?? string.Empty);
        if (string.IsNullOrWhiteSpace(name))
            return "Application";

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
}
