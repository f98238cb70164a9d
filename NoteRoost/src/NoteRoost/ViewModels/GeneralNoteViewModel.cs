/*
 * Wraps one note's model, window placement and display settings as a bindable view model for note
 * windows and lists. Property setters write straight into those three shared objects, stamp a
 * timestamp through Touch or TouchDisplay, and raise PropertyChanged for each derived property
 * that depends on the value. They then invoke the callbacks the owner injected so it can persist
 * or re-lay out the note. Commands forward to injected async delegates, and optional delegates
 * fall back to no-ops or a Failed save result. Content edits go through UpdateEditorDocument,
 * ConvertFormat, TryUndoFormatConversion and ReplaceContentFromExternalFile, which keep
 * Model.Text, ContentFormat and FormattedContent consistent, reset the compact-text cache and
 * publish through DocumentSession. The Snapshot methods build fresh instances from the current
 * field values for storage.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using NoteRoost.Services;
using Roost.Core.Models;
using Roost.Windows.Placement;

namespace NoteRoost.ViewModels;

/// <summary>
/// Every mutation goes through the shared Model, Placement and DisplaySettings objects passed to
/// the constructor, so whoever holds those references sees each change immediately.
/// </summary>
public sealed class GeneralNoteViewModel : ObservableObject
{
    /// <summary>
    /// The note callback follows changes to Model content or metadata, the placement callback
    /// follows Placement writes, and the display callback follows DisplaySettings writes. The
    /// presentation callback also fires when a change affects how the window looks: title, anchor,
    /// lock, collapsed, style, always-on-top or presentation mode.
    /// </summary>
    private readonly Action<GeneralNoteViewModel> _noteChanged;
    private readonly Action<GeneralNoteViewModel> _placementChanged;
    private readonly Action<GeneralNoteViewModel> _displayChanged;
    private readonly Action<GeneralNoteViewModel> _presentationChanged;
    /// <summary>
    /// Each action delegate receives this view model as its only argument, so one owner can serve
    /// many notes.
    /// </summary>
    private readonly Func<GeneralNoteViewModel, Task> _openCompact;
    private readonly Func<GeneralNoteViewModel, Task> _close;
    private readonly Func<GeneralNoteViewModel, Task> _delete;
    private readonly Func<GeneralNoteViewModel, Task> _attach;
    private readonly Func<GeneralNoteViewModel, Task> _detach;
    private readonly Func<GeneralNoteViewModel, Task> _moveToContext;
    private readonly Func<GeneralNoteViewModel, Task> _moveToGeneral;
    private readonly Func<GeneralNoteViewModel, Task> _pinToScreen;
    private readonly Func<GeneralNoteViewModel, Task> _returnToFloating;
    private readonly Func<GeneralNoteViewModel, Task> _archive;
    private readonly Func<GeneralNoteViewModel, Task> _restore;
    private readonly Func<GeneralNoteViewModel, Task> _moveToTrash;
    private readonly Func<GeneralNoteViewModel, Task> _permanentlyDelete;
    private readonly Func<GeneralNoteViewModel, Task> _toggleAutoShow;
    private readonly Func<GeneralNoteViewModel, Task> _openWorkspace;
    /// <summary>
    /// The bool is the force flag handed through by SaveExternalFileAsync; the string in the Save
    /// As delegate is the new path.
    /// </summary>
    private readonly Func<GeneralNoteViewModel, bool, Task<ExternalFileSaveResult>> _saveExternalFile;
    private readonly Func<GeneralNoteViewModel, string?, Task<ExternalFileSaveResult>> _saveExternalFileAs;
    private readonly Func<GeneralNoteViewModel, Task<bool>> _reloadExternalFile;

    /// <summary>
    /// Holds the title being typed during a rename; the TitleEditText setter coalesces null, so
    /// this is never null.
    /// </summary>
    private string _titleEditText = string.Empty;
    private string? _saveStatus;
    private bool _isRenamingTitle;
    private string? _titleRenameError;
    private bool _hasUnsupportedRichText;
    private string? _richTextWarning;
    /// <summary>
    /// Written only by ConfigureLibraryParent; a non-null value makes IsEmbeddedNote true.
    /// </summary>
    private Guid? _libraryParentNoteId;
    /// <summary>
    /// Kept exactly as received from ConfigureContext; ContextName applies display collapsing on
    /// each read.
    /// </summary>
    private string? _contextNameRaw;

    public GeneralNoteViewModel(
        RoostNote note,
        NoteWindowPlacement placement,
        NoteDisplaySettings displaySettings,
        Action<GeneralNoteViewModel> noteChanged,
        Action<GeneralNoteViewModel> placementChanged,
        Action<GeneralNoteViewModel> displayChanged,
        Action<GeneralNoteViewModel> presentationChanged,
        Func<GeneralNoteViewModel, Task> openCompact,
        Func<GeneralNoteViewModel, Task> close,
        Func<GeneralNoteViewModel, Task> delete,
        Func<GeneralNoteViewModel, Task>? attach = null,
        Func<GeneralNoteViewModel, Task>? detach = null,
        Func<GeneralNoteViewModel, Task>? pinToScreen = null,
        Func<GeneralNoteViewModel, Task>? returnToFloating = null,
        Func<GeneralNoteViewModel, Task>? archive = null,
        Func<GeneralNoteViewModel, Task>? restore = null,
        Func<GeneralNoteViewModel, Task>? moveToTrash = null,
        Func<GeneralNoteViewModel, Task>? permanentlyDelete = null,
        Func<GeneralNoteViewModel, Task>? toggleAutoShow = null,
        Func<GeneralNoteViewModel, Task>? openWorkspace = null,
        Func<GeneralNoteViewModel, Task>? moveToContext = null,
        Func<GeneralNoteViewModel, Task>? moveToGeneral = null,
        Func<GeneralNoteViewModel, bool, Task<ExternalFileSaveResult>>? saveExternalFile = null,
        Func<GeneralNoteViewModel, string?, Task<ExternalFileSaveResult>>? saveExternalFileAs = null,
        Func<GeneralNoteViewModel, Task<bool>>? reloadExternalFile = null,
        LocalDiagnosticLog? diagnosticLog = null)
    {
        // The three objects are kept by reference rather than copied, so later writes land in the
        // caller's instances.
        Model = note;
        // Each view model owns its own session, and the optional diagnostic log is handed to it.
        DocumentSession = new NoteDocumentSession(diagnosticLog);
        Placement = placement;
        DisplaySettings = displaySettings;
        _noteChanged = noteChanged;
        _placementChanged = placementChanged;
        _displayChanged = displayChanged;
        _presentationChanged = presentationChanged;
        _openCompact = openCompact;
        _close = close;
        _delete = delete;
        // A missing optional delegate becomes a completed no-op, so the bound commands can run
        // without null checks.
        _attach = attach ?? (_ => Task.CompletedTask);
        _detach = detach ?? (_ => Task.CompletedTask);
        _moveToContext = moveToContext ?? (_ => Task.CompletedTask);
        _moveToGeneral = moveToGeneral ?? (_ => Task.CompletedTask);
        _pinToScreen = pinToScreen ?? (_ => Task.CompletedTask);
        _returnToFloating = returnToFloating ?? (_ => Task.CompletedTask);
        _archive = archive ?? (_ => Task.CompletedTask);
        _restore = restore ?? (_ => Task.CompletedTask);
        _moveToTrash = moveToTrash ?? (_ => Task.CompletedTask);
        _permanentlyDelete = permanentlyDelete ?? (_ => Task.CompletedTask);
        _toggleAutoShow = toggleAutoShow ?? (_ => Task.CompletedTask);
        _openWorkspace = openWorkspace ?? (_ => Task.CompletedTask);
        // Without a save delegate, saving reports Failed with the message "Not available." instead
        // of throwing; a missing reload delegate reports false.
        _saveExternalFile = saveExternalFile ?? ((_, _) => Task.FromResult(new ExternalFileSaveResult(
            ExternalFileSaveOutcome.Failed, null, "Not available.")));
        _saveExternalFileAs = saveExternalFileAs ?? ((_, _) => Task.FromResult(new ExternalFileSaveResult(
            ExternalFileSaveOutcome.Failed, null, "Not available.")));
        _reloadExternalFile = reloadExternalFile ?? (_ => Task.FromResult(false));

        // Every command lambda captures this and calls the matching delegate when it executes.
        OpenCommand = new AsyncRelayCommand(() => _openWorkspace(this));
        OpenCompactCommand = new AsyncRelayCommand(() => _openCompact(this));
        HideCommand = new AsyncRelayCommand(() => _close(this));
        DeleteCommand = new AsyncRelayCommand(() => _delete(this));
        AttachCommand = new AsyncRelayCommand(() => _attach(this));
        DetachCommand = new AsyncRelayCommand(() => _detach(this));
        // Only these two commands carry can-execute predicates; RefreshMoveCommandStates raises
        // CanExecuteChanged for them after lifecycle, context or Library-parent changes.
        MoveToContextCommand = new AsyncRelayCommand(() => _moveToContext(this), () => IsActive && !IsEmbeddedNote);
        MoveToGeneralCommand = new AsyncRelayCommand(() => _moveToGeneral(this), () => IsActive && !IsEmbeddedNote && IsAttached);
        PinToScreenCommand = new AsyncRelayCommand(() => _pinToScreen(this));
        ReturnToFloatingCommand = new AsyncRelayCommand(() => _returnToFloating(this));
        // Reads IsPinnedToDesktop when the command runs, not when it is built, so one command
        // alternates between the two delegates.
        ToggleDesktopPinCommand = new AsyncRelayCommand(() => IsPinnedToDesktop ? _returnToFloating(this) : _pinToScreen(this));
        ArchiveCommand = new AsyncRelayCommand(() => _archive(this));
        RestoreCommand = new AsyncRelayCommand(() => _restore(this));
        MoveToTrashCommand = new AsyncRelayCommand(() => _moveToTrash(this));
        PermanentlyDeleteCommand = new AsyncRelayCommand(() => _permanentlyDelete(this));
        ToggleAutoShowCommand = new AsyncRelayCommand(() => _toggleAutoShow(this));
        // The lock and collapse toggles go through their property setters, so change checks,
        // notifications and callbacks all apply.
        SetStyleCommand = new RelayCommand(SetStyle);
        ToggleLockCommand = new RelayCommand(_ => LockPosition = !LockPosition);
        ToggleCollapsedCommand = new RelayCommand(_ => Collapsed = !Collapsed);
        RenameCommand = new RelayCommand(_ => BeginRename());
    }

    internal RoostNote Model { get; }

    internal NoteWindowPlacement Placement { get; }

    internal NoteDisplaySettings DisplaySettings { get; }

    public Guid Id => Model.Id;

    public int? SortOrder => Model.SortOrder;

    public NotePresentationMode PresentationMode => DisplaySettings.PresentationMode;

    /// <summary>
    /// Attachment depends only on whether the model carries a ContextId.
    /// </summary>
    public bool IsAttached => Model.ContextId is not null;

    public bool IsPinnedToDesktop => DisplaySettings.IsPinnedToDesktop;

    /// <summary>
    /// Always equal to IsPinnedToDesktop; it is a second name for the same flag.
    /// </summary>
    public bool IsScreenPinned => IsPinnedToDesktop;

    /// <summary>
    /// Depends on PresentationMode, not on the pin flag. ConfigurePresentation turns ScreenPinned
    /// into Floating, so a desktop-pinned note still reports IsFloating.
    /// </summary>
    public bool IsFloating => PresentationMode == NotePresentationMode.Floating;

    public bool IsGeneral => !IsAttached;

    public bool IsActive => Model.LifecycleState == NoteLifecycleState.Active;

    public bool IsArchived => Model.LifecycleState == NoteLifecycleState.Archived;

    public bool IsTrashed => Model.LifecycleState == NoteLifecycleState.Trash;

    public bool AutoShowWithContext => Model.AutoShowWithContext;

    public bool CanAttach => !IsAttached;

    /// <summary>
    /// Uses the same condition as the MoveToContextCommand predicate.
    /// </summary>
    public bool CanMoveToContext => IsActive && !IsEmbeddedNote;

    /// <summary>
    /// Uses the same active and non-embedded condition as moving to a context;
    /// RefreshMoveCommandStates re-announces it.
    /// </summary>
    public bool CanRename => IsActive && !IsEmbeddedNote;

    public Guid? ContextId => Model.ContextId;

    /// <summary>
    /// Library parent of an embedded child note; null for ordinary notes.
    /// </summary>
    internal Guid? LibraryParentNoteId => _libraryParentNoteId;

    /// <summary>True when this record is an embedded Library child.</summary>
    public bool IsEmbeddedNote => _libraryParentNoteId is not null;

    /// <summary>
    /// Collapses only a name that has visible characters; null or whitespace-only names come back
    /// exactly as stored.
    /// </summary>
    public string? ContextName
    {
        get => !string.IsNullOrWhiteSpace(_contextNameRaw)
            ? NoteTitleSanitizer.CollapseForDisplay(_contextNameRaw)
            : _contextNameRaw;
    }

    public string? ApplicationExecutable { get; private set; }

    public string? CapturedWindowTitle { get; private set; }

    public bool WasOpen => Placement.WasOpen;

    /// <summary>
    /// When the note is attached but has no context name, the label falls back to "window".
    /// </summary>
    public string ContextLabel => IsAttached ? $"Attached to {ContextName ?? "window"}" : string.Empty;

    /// <summary>
    /// Hidden while the note is collapsed, which is why the Collapsed setter also notifies this
    /// property.
    /// </summary>
    public bool ShowContextLabel => IsAttached && !Collapsed;

    public string PopOutContextLabel => IsAttached ? ContextName ?? "window" : string.Empty;

    /// <summary>
    /// The tuple switch covers all four pin and attach combinations; a pinned note attached to a
    /// context named "Notes" reads "Pinned to Desktop - Context: Notes".
    /// </summary>
    public string BehaviorLabel => (IsPinnedToDesktop, IsAttached) switch
    {
        (false, false) => "Floating - General",
        (false, true) => $"Floating - Attached to {ContextName ?? "window"}",
        (true, false) => "Pinned to Desktop - General",
        (true, true) => $"Pinned to Desktop - Context: {ContextName ?? "window"}"
    };

    /// <summary>
    /// ScreenAnchor.None displays as "Custom"; any other anchor shows its enum member name.
    /// </summary>
    public string ScreenAnchorLabel => ScreenAnchor == ScreenAnchor.None ? "Custom" : ScreenAnchor.ToString();

    public bool IsRenamingTitle
    {
        get => _isRenamingTitle;
        private set => SetProperty(ref _isRenamingTitle, value);
    }

    /// <summary>
    /// Null is stored as an empty string. Only a real change clears a pending rename error;
    /// assigning the same text returns before the error is touched.
    /// </summary>
    public string TitleEditText
    {
        get => _titleEditText;
        set
        {
            if (!SetProperty(ref _titleEditText, value ?? string.Empty))
            {
                return;
            }

            if (_titleRenameError is not null)
            {
                TitleRenameError = null;
            }
        }
    }

    public string? TitleRenameError
    {
        get => _titleRenameError;
        private set => SetProperty(ref _titleRenameError, value);
    }

    public bool HasUnsupportedRichText
    {
        get => _hasUnsupportedRichText;
        private set => SetProperty(ref _hasUnsupportedRichText, value);
    }

    public NoteFormatMode NoteFormat => Model.NoteFormat;

    private FormatConversionSnapshot? _pendingFormatConversionUndo;

    public bool HasPendingFormatConversionUndo => _pendingFormatConversionUndo is not null;

    public string? ExternalFilePath => Model.ExternalFilePath;

    public string? ExternalFileFingerprint => Model.ExternalFileFingerprint;

    /// <summary>
    /// An empty path counts the same as no path, so the note is not external-file backed.
    /// </summary>
    public bool IsExternalFileBacked => !string.IsNullOrEmpty(Model.ExternalFilePath);

    private bool _externalFileDirty;

    /// <summary>
    /// The setter also notifies PopOutWindowTitle, because that title gains a trailing " *" while
    /// the note is dirty.
    /// </summary>
    public bool IsExternalFileDirty
    {
        get => _externalFileDirty;
        private set
        {
            if (SetProperty(ref _externalFileDirty, value))
            {
                OnPropertyChanged(nameof(PopOutWindowTitle));
            }
        }
    }

    /// <summary>
    /// Dirty means the fingerprint of the current body, exported as Markdown, differs from the last
    /// synced fingerprint. The document is taken from the argument, else from LoadEditorDocument,
    /// else from the plain text. The LoadEditorDocument fallback also refreshes
    /// HasUnsupportedRichText and RichTextWarning. A note that is not file backed is simply marked
    /// clean.
    /// </summary>
    internal void RefreshExternalFileDirtyState(RichTextDocument? document = null)
    {
        if (!IsExternalFileBacked)
        {
            IsExternalFileDirty = false;
            return;
        }

        var doc = document ?? LoadEditorDocument().Document ?? RichTextDocumentCodec.FromPlainText(Model.Text);
        var md = RichDocumentOperations.ToMarkdown(doc);
        IsExternalFileDirty = ExternalMarkdownFileService.ComputeFingerprint(md) != Model.ExternalFileFingerprint;
    }

    /// <summary>
    /// Called after a successful save: it records the path and fingerprint, clears the dirty flag,
    /// and invokes the note callback so the new link is persisted.
    /// </summary>
    public void MarkExternalFileSynced(string normalizedPath, string fingerprint)
    {
        Model.ExternalFilePath = normalizedPath;
        Model.ExternalFileFingerprint = fingerprint;
        IsExternalFileDirty = false;
        OnPropertyChanged(nameof(ExternalFilePath));
        OnPropertyChanged(nameof(IsExternalFileBacked));
        Touch();
        _noteChanged(this);
    }

    /// <summary>
    /// External file text is the source of truth. Disk is authority: this intentionally clears editor
    /// history so in-app Undo cannot step back into the pre-reload body.
    /// </summary>
    public void ReplaceContentFromExternalFile(RichTextDocument document, string fingerprint)
    {
        // History is cleared before the body is replaced so no undo entry refers to the old text.
        // The body is always stored as RoostRichText whatever its earlier content format, while
        // NoteFormat is left as it was.
        DocumentSession.ClearTextHistory(Id);
        Model.Text = RichTextDocumentCodec.ToPlainText(document);
        // CompactText caches its result from Model.Text, so each writer of the text must drop the
        // cache or the previews go stale.
        _cachedCompactText = null;
        Model.ContentFormat = NoteContentFormat.RoostRichText;
        Model.FormattedContent = RichTextDocumentCodec.Serialize(document);
        Model.ExternalFileFingerprint = fingerprint;
        IsExternalFileDirty = false;
        Touch();
        OnPropertyChanged(nameof(Text));
        OnPropertyChanged(nameof(ContentPreview));
        OnPropertyChanged(nameof(PreviewExcerpt));
        OnPropertyChanged(nameof(HasPreviewText));
        // The session is published to only after the model is fully updated, and the owner's note
        // callback runs last.
        DocumentSession.Publish(this);
        _noteChanged(this);
    }

    /// <summary>
    /// These three methods only forward to the injected delegates, which default to a Failed result
    /// or false.
    /// </summary>
    public Task<ExternalFileSaveResult> SaveExternalFileAsync(bool force = false) => _saveExternalFile(this, force);

    public Task<ExternalFileSaveResult> SaveExternalFileAsAsync(string newPath) => _saveExternalFileAs(this, newPath);

    public Task<bool> ReloadExternalFileAsync() => _reloadExternalFile(this);

    public string? RichTextWarning
    {
        get => _richTextWarning;
        private set => SetProperty(ref _richTextWarning, value);
    }

    /// <summary>
    /// The getter turns a null title into an empty string, and the setter stores any
    /// whitespace-only value as null. For example, setting "   " stores null and DisplayTitle then
    /// reads "Untitled note"; setting it again does nothing because the normalized values match.
    /// </summary>
    public string Title
    {
        get => Model.Title ?? string.Empty;
        set
        {
            var normalized = string.IsNullOrWhiteSpace(value) ? null : value;
            if (Model.Title == normalized)
            {
                return;
            }

            Model.Title = normalized;
            Touch();
            OnPropertyChanged(nameof(Title));
            OnPropertyChanged(nameof(DisplayTitle));
            OnPropertyChanged(nameof(PopOutWindowTitle));
            _noteChanged(this);
            _presentationChanged(this);
        }
    }

    /// <summary>
    /// Display-setting setters stamp only DisplaySettings.UpdatedUtc through TouchDisplay; the
    /// note's own UpdatedUtc and the note callback are not involved.
    /// </summary>
    public ScreenAnchor ScreenAnchor
    {
        get => DisplaySettings.ScreenAnchor;
        set
        {
            if (DisplaySettings.ScreenAnchor == value)
            {
                return;
            }

            DisplaySettings.ScreenAnchor = value;
            TouchDisplay();
            OnPropertyChanged(nameof(ScreenAnchor));
            OnPropertyChanged(nameof(PositionLockActive));
            OnPropertyChanged(nameof(ScreenAnchorLabel));
            OnPropertyChanged(nameof(BehaviorLabel));
            _displayChanged(this);
            _presentationChanged(this);
        }
    }

    public bool LockPosition
    {
        get => DisplaySettings.LockPosition;
        set
        {
            if (DisplaySettings.LockPosition == value)
            {
                return;
            }

            DisplaySettings.LockPosition = value;
            TouchDisplay();
            OnPropertyChanged(nameof(LockPosition));
            OnPropertyChanged(nameof(PositionLockActive));
            _displayChanged(this);
            _presentationChanged(this);
        }
    }

    /// <summary>
    /// Mirrors LockPosition; it is raised alongside anchor and presentation changes so bindings on
    /// it refresh too.
    /// </summary>
    public bool PositionLockActive => LockPosition;

    public bool Collapsed
    {
        get => DisplaySettings.Collapsed;
        set
        {
            if (DisplaySettings.Collapsed == value)
            {
                return;
            }

            DisplaySettings.Collapsed = value;
            TouchDisplay();
            OnPropertyChanged(nameof(Collapsed));
            OnPropertyChanged(nameof(ShowContextLabel));
            _displayChanged(this);
            _presentationChanged(this);
        }
    }

    /// <summary>
    /// The setter normalizes before comparing with the normalized getter, so two inputs that
    /// normalize to the same id cause no change and no callbacks.
    /// </summary>
    public string VisualStyleId
    {
        get => NoteVisualStyleIds.Normalize(DisplaySettings.VisualStyleId);
        set
        {
            var normalized = NoteVisualStyleIds.Normalize(value);
            if (VisualStyleId == normalized)
            {
                return;
            }

            DisplaySettings.VisualStyleId = normalized;
            TouchDisplay();
            OnPropertyChanged(nameof(VisualStyleId));
            _displayChanged(this);
            _presentationChanged(this);
        }
    }

    /// <summary>
    /// Unlike the other display settings, a spellcheck change fires only the display callback and
    /// not the presentation callback.
    /// </summary>
    public NoteSpellcheckMode SpellcheckMode
    {
        get => DisplaySettings.SpellcheckMode;
        set
        {
            if (DisplaySettings.SpellcheckMode == value)
            {
                return;
            }

            DisplaySettings.SpellcheckMode = value;
            TouchDisplay();
            OnPropertyChanged(nameof(SpellcheckMode));
            _displayChanged(this);
        }
    }

    /// <summary>
    /// A blank title shows as "Untitled note"; otherwise the title is collapsed for display.
    /// </summary>
    public string DisplayTitle
    {
        get => !string.IsNullOrWhiteSpace(Model.Title)
            ? NoteTitleSanitizer.CollapseForDisplay(Model.Title)
            : "Untitled note";
    }

    public string PopOutWindowTitle => IsExternalFileDirty ? DisplayTitle + " *" : DisplayTitle;

    /// <summary>
    /// Null becomes an empty string. Only Model.Text is written; ContentFormat, FormattedContent
    /// and the document session are left unchanged.
    /// </summary>
    public string Text
    {
        get => Model.Text;
        set
        {
            value ??= string.Empty;
            if (Model.Text == value)
            {
                return;
            }

            Model.Text = value;
            _cachedCompactText = null;
            Touch();
            OnPropertyChanged(nameof(Text));
            _noteChanged(this);
        }
    }

    /// <summary>
    /// Null means the cache must be rebuilt; each place in this class that writes Model.Text also
    /// resets it.
    /// </summary>
    private string? _cachedCompactText;

    /// <summary>
    /// Splitting with a null separator array breaks on any whitespace, and RemoveEmptyEntries drops
    /// the gaps, so "a\n\n  b\tc" becomes "a b c".
    /// </summary>
    private string CompactText
    {
        get => _cachedCompactText ??= string.Join(
            ' ',
            Model.Text.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>
    /// Stored on the note model rather than in the display settings, so it stamps Touch and fires
    /// the note callback along with the presentation callback.
    /// </summary>
    public bool AlwaysOnTop
    {
        get => Model.AlwaysOnTop;
        set
        {
            if (Model.AlwaysOnTop == value)
            {
                return;
            }

            Model.AlwaysOnTop = value;
            Touch();
            OnPropertyChanged(nameof(AlwaysOnTop));
            _noteChanged(this);
            _presentationChanged(this);
        }
    }

    /// <summary>
    /// The "g" format gives the culture's short date and short time, shown in local time.
    /// </summary>
    public string UpdatedDisplay => Model.UpdatedUtc.LocalDateTime.ToString("g", CultureInfo.CurrentCulture);

    /// <summary>
    /// In a .NET custom format each '/' is replaced by the current culture's date separator.
    /// </summary>
    public string UpdatedShortDate => Model.UpdatedUtc.LocalDateTime.ToString("M/d/yy", CultureInfo.CurrentCulture);

    /// <summary>
    /// Compares local calendar dates. A note changed yesterday reads "Yesterday", one from earlier
    /// this year reads like "Mar 5", and older ones also show the year. A future date is neither
    /// today nor yesterday, so it falls through to the month and day formats.
    /// </summary>
    public string UpdatedFriendlyDisplay
    {
        get
        {
            var date = Model.UpdatedUtc.LocalDateTime.Date;
            var today = DateTime.Now.Date;
            if (date == today)
            {
                return "Today";
            }

            if (date == today.AddDays(-1))
            {
                return "Yesterday";
            }

            return date.Year == today.Year
                ? date.ToString("MMM d", CultureInfo.CurrentCulture)
                : date.ToString("MMM d, yyyy", CultureInfo.CurrentCulture);
        }
    }

    /// <summary>
    /// Text up to 110 characters is returned whole. Longer text is cut to 107 characters plus
    /// "...", so a 150-character body yields exactly 110 characters.
    /// </summary>
    public string ContentPreview
    {
        get
        {
            var compact = CompactText;
            return compact.Length <= 110 ? compact : compact[..107] + "...";
        }
    }

    /// <summary>Maximum length of the whitespace-collapsed excerpt shown on card previews.</summary>
    public const int PreviewExcerptMaxLength = 600;

    /// <summary>
    /// Longer text keeps 599 characters, trims trailing whitespace and adds a single ellipsis
    /// character, so the result never exceeds 600 characters.
    /// </summary>
    public string PreviewExcerpt
    {
        get
        {
            var compact = CompactText;
            if (compact.Length <= PreviewExcerptMaxLength)
            {
                return compact;
            }

            return compact[..(PreviewExcerptMaxLength - 1)].TrimEnd() + "…";
        }
    }

    /// <summary>
    /// Checks the raw Model.Text rather than the cached compact text; the result is the same either
    /// way.
    /// </summary>
    public bool HasPreviewText => !string.IsNullOrWhiteSpace(Model.Text);

    /// <summary>
    /// An attached note with context "Notes" and executable "app.exe" displays "Notes · app.exe";
    /// with a blank executable it shows only the context name.
    /// </summary>
    public string SourceDisplay
    {
        get
        {
            if (!IsAttached)
            {
                return "General Note";
            }

            return $"{ContextName ?? "Attached Context"}{(string.IsNullOrWhiteSpace(ApplicationExecutable) ? "" : $" · {ApplicationExecutable}")}";
        }
    }

    /// <summary>
    /// Null entries are filtered out before joining. The last slot prefers Archived over Trash over
    /// the open state. A floating, attached, auto-show, open note that is not always on top reads
    /// "Floating · Auto-show · Open".
    /// </summary>
    public string StatusSummary => string.Join(" · ", new[]
    {
        IsPinnedToDesktop ? "Pinned to Desktop" : "Floating",
        AlwaysOnTop ? "Always on Top" : null,
        IsAttached ? (AutoShowWithContext ? "Auto-show" : "Manual") : null,
        IsArchived ? "Archived" : IsTrashed ? "Trash" : WasOpen ? "Open" : "Hidden"
    }.Where(value => value is not null));

    public string AutoShowActionLabel => AutoShowWithContext ? "Do Not Show Automatically" : "Show Automatically";
    public string DesktopPinTooltip => IsPinnedToDesktop ? "Resume following context" : "Pin to desktop";

    /// <summary>
    /// Set only by ReportSaveFailure and ReportSaveSuccess; null means no pending-save message.
    /// </summary>
    public string? SaveStatus
    {
        get => _saveStatus;
        private set => SetProperty(ref _saveStatus, value);
    }

    public ICommand OpenCommand { get; }
    public ICommand OpenCompactCommand { get; }
    public ICommand HideCommand { get; }
    public ICommand DeleteCommand { get; }
    public ICommand AttachCommand { get; }
    public ICommand DetachCommand { get; }
    public ICommand MoveToContextCommand { get; }
    public ICommand MoveToGeneralCommand { get; }
    public ICommand PinToScreenCommand { get; }
    public ICommand ReturnToFloatingCommand { get; }
    public ICommand ToggleDesktopPinCommand { get; }
    public ICommand ArchiveCommand { get; }
    public ICommand RestoreCommand { get; }
    public ICommand MoveToTrashCommand { get; }
    public ICommand PermanentlyDeleteCommand { get; }
    public ICommand ToggleAutoShowCommand { get; }
    public ICommand SetStyleCommand { get; }
    public ICommand ToggleLockCommand { get; }
    public ICommand ToggleCollapsedCommand { get; }
    public ICommand RenameCommand { get; }

    /// <summary>
    /// These run the same delegates as HideCommand and DeleteCommand, for callers that do not go
    /// through a command binding.
    /// </summary>
    internal Task RequestCloseAsync() => _close(this);

    internal Task RequestDeleteAsync() => _delete(this);

    /// <summary>
    /// Only a real change stamps the placement and fires the placement callback.
    /// </summary>
    internal void SetOpenState(bool isOpen)
    {
        if (Placement.WasOpen == isOpen)
        {
            return;
        }

        Placement.WasOpen = isOpen;
        Placement.UpdatedUtc = DateTimeOffset.UtcNow;
        OnPropertyChanged(nameof(WasOpen));
        _placementChanged(this);
    }

    /// <summary>
    /// Rewrites the attachment, but neither stamps UpdatedUtc nor fires the note callback; it only
    /// refreshes bindings and the move-command states.
    /// </summary>
    internal void ConfigureContext(
        Guid? contextId,
        string? contextName = null,
        string? applicationExecutable = null,
        string? capturedWindowTitle = null)
    {
        Model.ContextId = contextId;
        _contextNameRaw = contextName;
        ApplicationExecutable = applicationExecutable;
        CapturedWindowTitle = capturedWindowTitle;
        OnPropertyChanged(nameof(ContextId));
        OnPropertyChanged(nameof(IsAttached));
        OnPropertyChanged(nameof(IsScreenPinned));
        OnPropertyChanged(nameof(IsFloating));
        OnPropertyChanged(nameof(IsGeneral));
        OnPropertyChanged(nameof(CanAttach));
        OnPropertyChanged(nameof(CanMoveToContext));
        OnPropertyChanged(nameof(ContextName));
        OnPropertyChanged(nameof(ContextLabel));
        OnPropertyChanged(nameof(ShowContextLabel));
        OnPropertyChanged(nameof(PopOutContextLabel));
        OnPropertyChanged(nameof(ApplicationExecutable));
        OnPropertyChanged(nameof(CapturedWindowTitle));
        OnPropertyChanged(nameof(BehaviorLabel));
        OnPropertyChanged(nameof(PositionLockActive));
        RefreshMoveCommandStates();
    }

    /// <summary>
    /// Records Library ownership without widening the public constructor.
    /// </summary>
    internal void ConfigureLibraryParent(Guid? parentNoteId)
    {
        if (_libraryParentNoteId == parentNoteId)
        {
            return;
        }

        _libraryParentNoteId = parentNoteId;
        OnPropertyChanged(nameof(IsEmbeddedNote));
        RefreshMoveCommandStates();
    }

    /// <summary>
    /// Maps ScreenPinned to the desktop pin flag and stores Floating as the mode instead. The flag
    /// is written before the equality check, so it stays set even when the mode is unchanged and
    /// the method returns early without notifying anyone. Docked throws InvalidOperationException,
    /// but only when it differs from the current mode.
    /// </summary>
    internal void ConfigurePresentation(NotePresentationMode mode)
    {
        if (mode == NotePresentationMode.ScreenPinned)
        {
            DisplaySettings.IsPinnedToDesktop = true;
            mode = NotePresentationMode.Floating;
        }

        if (DisplaySettings.PresentationMode == mode)
        {
            return;
        }

        if (mode == NotePresentationMode.Docked)
        {
            throw new InvalidOperationException("Docked presentation is reserved for a future checkpoint.");
        }

        DisplaySettings.PresentationMode = mode;
        TouchDisplay();
        OnPropertyChanged(nameof(PresentationMode));
        OnPropertyChanged(nameof(IsAttached));
        OnPropertyChanged(nameof(IsScreenPinned));
        OnPropertyChanged(nameof(IsFloating));
        OnPropertyChanged(nameof(IsGeneral));
        OnPropertyChanged(nameof(CanAttach));
        OnPropertyChanged(nameof(CanMoveToContext));
        OnPropertyChanged(nameof(BehaviorLabel));
        OnPropertyChanged(nameof(PositionLockActive));
        _displayChanged(this);
        _presentationChanged(this);
    }

    /// <summary>
    /// Neither pin method checks whether the flag already has the target value, so each call stamps
    /// the display settings and fires both callbacks.
    /// </summary>
    internal void PinToCurrentScreenPosition()
    {
        DisplaySettings.IsPinnedToDesktop = true;
        NotifyPresentationChanged();
    }

    internal void ReturnToFloatingAtCurrentPosition()
    {
        DisplaySettings.IsPinnedToDesktop = false;
        NotifyPresentationChanged();
    }

    /// <summary>
    /// Notifies every property that reads the pin flag, including the anchor and lock bindings,
    /// then fires the display and presentation callbacks.
    /// </summary>
    private void NotifyPresentationChanged()
    {
        TouchDisplay();
        OnPropertyChanged(nameof(PresentationMode));
        OnPropertyChanged(nameof(IsScreenPinned));
        OnPropertyChanged(nameof(IsPinnedToDesktop));
        OnPropertyChanged(nameof(DesktopPinTooltip));
        OnPropertyChanged(nameof(IsFloating));
        OnPropertyChanged(nameof(BehaviorLabel));
        OnPropertyChanged(nameof(PositionLockActive));
        OnPropertyChanged(nameof(ScreenAnchor));
        OnPropertyChanged(nameof(ScreenAnchorLabel));
        OnPropertyChanged(nameof(LockPosition));
        _displayChanged(this);
        _presentationChanged(this);
    }

    /// <summary>
    /// There is no equality check, so every call stamps the placement and fires the placement
    /// callback.
    /// </summary>
    internal void UpdatePlacement(WindowBounds bounds, string? monitorDeviceName)
    {
        Placement.Left = bounds.Left;
        Placement.Top = bounds.Top;
        Placement.Width = bounds.Width;
        Placement.Height = bounds.Height;
        Placement.MonitorDeviceName = monitorDeviceName;
        Placement.UpdatedUtc = DateTimeOffset.UtcNow;
        _placementChanged(this);
    }

    /// <summary>
    /// Skips only when both offsets already match. It raises no property notifications, only the
    /// display callback.
    /// </summary>
    internal void UpdateAnchorOffsets(AnchorOffsets offsets)
    {
        if (DisplaySettings.HorizontalAnchorOffset == offsets.Horizontal &&
            DisplaySettings.VerticalAnchorOffset == offsets.Vertical)
        {
            return;
        }

        DisplaySettings.HorizontalAnchorOffset = offsets.Horizontal;
        DisplaySettings.VerticalAnchorOffset = offsets.Vertical;
        TouchDisplay();
        _displayChanged(this);
    }

    /// <summary>
    /// Builds a new instance from the model's current field values, so later reassignments on Model
    /// do not change the snapshot.
    /// </summary>
    internal RoostNote SnapshotNote()
    {
        return new RoostNote
        {
            Id = Model.Id,
            ContextId = Model.ContextId,
            Title = Model.Title,
            Text = Model.Text,
            SortOrder = Model.SortOrder,
            AlwaysOnTop = Model.AlwaysOnTop,
            ContentFormat = Model.ContentFormat,
            FormattedContent = Model.FormattedContent,
            LifecycleState = Model.LifecycleState,
            ArchivedUtc = Model.ArchivedUtc,
            TrashedUtc = Model.TrashedUtc,
            AutoShowWithContext = Model.AutoShowWithContext,
            CreatedUtc = Model.CreatedUtc,
            UpdatedUtc = Model.UpdatedUtc,
            NoteFormat = Model.NoteFormat,
            ExternalFilePath = Model.ExternalFilePath,
            ExternalFileFingerprint = Model.ExternalFileFingerprint
        };
    }

    /// <summary>
    /// Only the timestamp matching the new state is set to now, and the other is cleared. Archiving
    /// sets ArchivedUtc and nulls TrashedUtc, and returning to Active clears both.
    /// </summary>
    internal void SetLifecycle(NoteLifecycleState state)
    {
        Model.LifecycleState = state;
        Model.ArchivedUtc = state == NoteLifecycleState.Archived ? DateTimeOffset.UtcNow : null;
        Model.TrashedUtc = state == NoteLifecycleState.Trash ? DateTimeOffset.UtcNow : null;
        Touch();
        OnPropertyChanged(nameof(IsActive));
        OnPropertyChanged(nameof(IsArchived));
        OnPropertyChanged(nameof(IsTrashed));
        OnPropertyChanged(nameof(StatusSummary));
        RefreshMoveCommandStates();
        _noteChanged(this);
    }

    /// <summary>
    /// Reconciles a windowless (embedded) note with the lifecycle state already committed to storage.
    /// Copies the persisted timestamps instead of stamping new ones and raises no change callbacks.
    /// </summary>
    internal void ApplyPersistedLifecycle(RoostNote persisted)
    {
        Model.LifecycleState = persisted.LifecycleState;
        Model.ArchivedUtc = persisted.ArchivedUtc;
        Model.TrashedUtc = persisted.TrashedUtc;
        Model.UpdatedUtc = persisted.UpdatedUtc;
        OnPropertyChanged(nameof(IsActive));
        OnPropertyChanged(nameof(IsArchived));
        OnPropertyChanged(nameof(IsTrashed));
        OnPropertyChanged(nameof(StatusSummary));
        OnPropertyChanged(nameof(UpdatedDisplay));
        OnPropertyChanged(nameof(UpdatedShortDate));
        OnPropertyChanged(nameof(UpdatedFriendlyDisplay));
        RefreshMoveCommandStates();
    }

    /// <summary>
    /// The casts rely on both properties having been built as AsyncRelayCommand in the constructor.
    /// CanRename is announced here because it shares the active and embedded conditions.
    /// </summary>
    private void RefreshMoveCommandStates()
    {
        ((AsyncRelayCommand)MoveToContextCommand).RaiseCanExecuteChanged();
        ((AsyncRelayCommand)MoveToGeneralCommand).RaiseCanExecuteChanged();
        OnPropertyChanged(nameof(CanRename));
    }

    /// <summary>
    /// Fires the note callback only when the value actually changes.
    /// </summary>
    internal void SetAutoShow(bool enabled)
    {
        if (Model.AutoShowWithContext == enabled)
        {
            return;
        }

        Model.AutoShowWithContext = enabled;
        Touch();
        OnPropertyChanged(nameof(AutoShowWithContext));
        OnPropertyChanged(nameof(AutoShowActionLabel));
        OnPropertyChanged(nameof(StatusSummary));
        _noteChanged(this);
    }

    /// <summary>
    /// The copy stores the normalized style id, so unknown or raw ids are never written out.
    /// </summary>
    internal NoteDisplaySettings SnapshotDisplaySettings()
    {
        return new NoteDisplaySettings
        {
            NoteId = DisplaySettings.NoteId,
            PresentationMode = DisplaySettings.PresentationMode,
            ScreenAnchor = DisplaySettings.ScreenAnchor,
            HorizontalAnchorOffset = DisplaySettings.HorizontalAnchorOffset,
            VerticalAnchorOffset = DisplaySettings.VerticalAnchorOffset,
            LockPosition = DisplaySettings.LockPosition,
            Collapsed = DisplaySettings.Collapsed,
            IsPinnedToDesktop = DisplaySettings.IsPinnedToDesktop,
            VisualStyleId = NoteVisualStyleIds.Normalize(DisplaySettings.VisualStyleId),
            SpellcheckMode = DisplaySettings.SpellcheckMode,
            CreatedUtc = DisplaySettings.CreatedUtc,
            UpdatedUtc = DisplaySettings.UpdatedUtc
        };
    }

    /// <summary>
    /// Copies every placement field one by one into a new instance.
    /// </summary>
    internal NoteWindowPlacement SnapshotPlacement()
    {
        return new NoteWindowPlacement
        {
            Id = Placement.Id,
            NoteId = Placement.NoteId,
            Left = Placement.Left,
            Top = Placement.Top,
            Width = Placement.Width,
            Height = Placement.Height,
            MonitorDeviceName = Placement.MonitorDeviceName,
            WasOpen = Placement.WasOpen,
            CreatedUtc = Placement.CreatedUtc,
            UpdatedUtc = Placement.UpdatedUtc
        };
    }

    /// <summary>
    /// Session shared by this note's open editing surfaces.
    /// </summary>
    public NoteDocumentSession DocumentSession { get; }

    /// <summary>
    /// Shows a pending-save message and tells the session that saving failed.
    /// </summary>
    internal void ReportSaveFailure()
    {
        SaveStatus = "Changes are waiting to be saved.";
        DocumentSession.ReportSaveError(this);
    }

    internal void ReportSaveSuccess()
    {
        SaveStatus = null;
        DocumentSession.ReportSaved(this);
    }

    /// <summary>
    /// Calling it again while already renaming is ignored, so text already typed is not overwritten
    /// by the stored title.
    /// </summary>
    public void BeginRename()
    {
        if (IsRenamingTitle)
        {
            return;
        }

        TitleEditText = Title;
        TitleRenameError = null;
        IsRenamingTitle = true;
    }

    /// <summary>
    /// Commits the editor text through <see cref="NoteTitleSanitizer"/> and exits edit mode. The
    /// sanitizer is lenient, so this never rejects and no failure UI is wired.
    /// </summary>
    public bool CommitRename()
    {
        if (!IsRenamingTitle)
        {
            return true;
        }

        var normalized = NoteTitleSanitizer.Sanitize(TitleEditText);
        Title = normalized.Length == 0 ? Title : normalized;
        TitleEditText = Title;
        TitleRenameError = null;
        IsRenamingTitle = false;
        return true;
    }

    /// <summary>
    /// Discards the typed text by resetting it to the stored title.
    /// </summary>
    public void CancelRename()
    {
        if (!IsRenamingTitle)
        {
            return;
        }

        TitleEditText = Title;
        TitleRenameError = null;
        IsRenamingTitle = false;
    }

    /// <summary>
    /// Plain-text notes always load successfully from Model.Text and clear any warning. For rich
    /// content, an unsupported payload sets HasUnsupportedRichText and a warning, and its Document
    /// is replaced by the plain-text projection while FormattedContent stays untouched. Each call
    /// rewrites both flags.
    /// </summary>
    public RichTextLoadResult LoadEditorDocument()
    {
        if (Model.ContentFormat == NoteContentFormat.PlainText)
        {
            HasUnsupportedRichText = false;
            RichTextWarning = null;
            return new RichTextLoadResult(
                true,
                RichTextDocumentCodec.FromPlainText(Model.Text),
                string.Empty);
        }

        var result = RichTextDocumentCodec.Deserialize(Model.FormattedContent);
        HasUnsupportedRichText = !result.IsSupported;
        RichTextWarning = result.IsSupported
            ? null
            : "This note uses formatted content from a newer or invalid document version. Its plain-text projection is shown read-only so the original payload is not lost.";
        return result.IsSupported
            ? result
            : result with { Document = RichTextDocumentCodec.FromPlainText(Model.Text) };
    }

    /// <summary>
    /// Nothing is written while HasUnsupportedRichText is set, which keeps the stored payload as it
    /// is.
    /// </summary>
    public void UpdateEditorDocument(
        RichTextDocument document,
        bool formattingApplied,
        object? source = null,
        NoteTextHistoryUpdate historyUpdate = NoteTextHistoryUpdate.Clear)
    {
        if (HasUnsupportedRichText)
        {
            return;
        }

        // The prior document must be captured before the model is overwritten; it is built only
        // when the edit is to be recorded.
        RichTextDocument? prior = historyUpdate == NoteTextHistoryUpdate.Record
            ? LoadEditorDocument().Document ?? RichTextDocumentCodec.FromPlainText(Model.Text)
            : null;

        var plainText = RichTextDocumentCodec.ToPlainText(document);
        // Rich format is sticky: once content is RoostRichText it stays so even when this edit
        // applied no formatting.
        var richFormat = formattingApplied || Model.ContentFormat == NoteContentFormat.RoostRichText;
        var formattedContent = richFormat ? RichTextDocumentCodec.Serialize(document) : null;
        // When text, format and payload all match, the method returns before touching history or
        // firing any notifications.
        if (Model.Text == plainText &&
            Model.ContentFormat == (richFormat ? NoteContentFormat.RoostRichText : NoteContentFormat.PlainText) &&
            Model.FormattedContent == formattedContent)
        {
            return;
        }

        // Clear wipes the note's history. Record adds an entry from the prior document to the new
        // one. Any other value leaves history alone.
        if (historyUpdate == NoteTextHistoryUpdate.Clear)
        {
            DocumentSession.ClearTextHistory(Id);
        }
        else if (prior is not null)
        {
            DocumentSession.RecordTextEdit(Id, prior, document);
        }

        Model.Text = plainText;
        _cachedCompactText = null;
        Model.ContentFormat = richFormat ? NoteContentFormat.RoostRichText : NoteContentFormat.PlainText;
        Model.FormattedContent = formattedContent;
        Touch();
        OnPropertyChanged(nameof(Text));
        OnPropertyChanged(nameof(ContentPreview));
        OnPropertyChanged(nameof(PreviewExcerpt));
        OnPropertyChanged(nameof(HasPreviewText));
        // Passes the new document directly so the dirty check does not reload it from the model.
        RefreshExternalFileDirtyState(document);
        // Publishing with the caller's source lets the session tell which editing surface made the
        // change; without one, this view model is used.
        DocumentSession.Publish(source ?? this);
        _noteChanged(this);
    }

    /// <summary>
    /// Returns whether confirmation is needed and what it should say. Converting to PlainText
    /// always warns. Richer to Markdown warns only if some run is underlined. Every other pair, or
    /// the current format itself, needs nothing.
    /// </summary>
    public FormatConversionPreview PreviewFormatConversion(NoteFormatMode target)
    {
        if (target == Model.NoteFormat)
        {
            return new FormatConversionPreview(false, null);
        }

        if (target == NoteFormatMode.PlainText)
        {
            return new FormatConversionPreview(
                true,
                "Convert to Plain Text? Formatting will be removed. Your text will be preserved.");
        }

        if (target == NoteFormatMode.Markdown && Model.NoteFormat == NoteFormatMode.Richer)
        {
            var doc = LoadEditorDocument().Document ?? RichTextDocumentCodec.FromPlainText(Model.Text);
            if (RichTextDocumentCodec.EnumerateBlocks(doc).SelectMany(block => block.Runs).Any(run => run.Underline))
            {
                return new FormatConversionPreview(
                    true,
                    "This note uses underline, which standard Markdown cannot represent. Your content will not be changed, but underline will not round-trip through Markdown text.");
            }
        }

        return new FormatConversionPreview(false, null);
    }

    /// <summary>
    /// Only conversion to PlainText and conversion from PlainText rewrite the content. Richer to
    /// Markdown, or Markdown to Richer, changes just NoteFormat.
    /// </summary>
    public void ConvertFormat(NoteFormatMode target)
    {
        if (target == Model.NoteFormat)
        {
            return;
        }

        // Undo is offered only after lossy Plain Text conversion.
        _pendingFormatConversionUndo = null;

        if (target == NoteFormatMode.PlainText)
        {
            // The snapshot holds all four content fields so TryUndoFormatConversion can restore
            // the exact prior payload.
            _pendingFormatConversionUndo = new FormatConversionSnapshot(
                Model.NoteFormat,
                Model.ContentFormat,
                Model.FormattedContent,
                Model.Text);
            var doc = LoadEditorDocument().Document ?? RichTextDocumentCodec.FromPlainText(Model.Text);
            // Document offsets stop existing once the content is discarded for plain text.
            DocumentSession.ClearTextHistory(Id);
            Model.Text = RichTextDocumentCodec.ToPlainText(doc);
            Model.ContentFormat = NoteContentFormat.PlainText;
            Model.FormattedContent = null;
        }
        else if (Model.NoteFormat == NoteFormatMode.PlainText && target == NoteFormatMode.Markdown)
        {
            // The current plain text is parsed as Markdown; Model.Text then becomes the plain
            // projection of the parsed document.
            var doc = MarkdownDocumentCodec.Parse(Model.Text);
            // Undo spanning a plain-text span would target offsets that no longer map onto the
            // formatted document the user is now shown.
            DocumentSession.ClearTextHistory(Id);
            Model.Text = RichTextDocumentCodec.ToPlainText(doc);
            Model.ContentFormat = NoteContentFormat.RoostRichText;
            Model.FormattedContent = RichTextDocumentCodec.Serialize(doc);
        }
        else if (Model.NoteFormat == NoteFormatMode.PlainText && target == NoteFormatMode.Richer)
        {
            // Wraps the existing text unchanged, so offsets still line up and history is not
            // cleared in this branch.
            var doc = RichTextDocumentCodec.FromPlainText(Model.Text);
            Model.ContentFormat = NoteContentFormat.RoostRichText;
            Model.FormattedContent = RichTextDocumentCodec.Serialize(doc);
        }

        Model.NoteFormat = target;
        _cachedCompactText = null;
        // The content has been rebuilt or kept as it was, so the read-only state from an
        // unsupported payload is reset.
        HasUnsupportedRichText = false;
        Touch();
        OnPropertyChanged(nameof(NoteFormat));
        OnPropertyChanged(nameof(Text));
        OnPropertyChanged(nameof(ContentPreview));
        OnPropertyChanged(nameof(PreviewExcerpt));
        OnPropertyChanged(nameof(HasPreviewText));
        OnPropertyChanged(nameof(HasPendingFormatConversionUndo));
        DocumentSession.Publish(this);
        _noteChanged(this);
    }

    /// <summary>
    /// Returns false when no snapshot is pending or the note is in Trash. The snapshot is consumed
    /// before restoring, so a conversion can be undone once only.
    /// </summary>
    public bool TryUndoFormatConversion()
    {
        var snapshot = _pendingFormatConversionUndo;
        if (snapshot is null || IsTrashed)
        {
            return false;
        }

        _pendingFormatConversionUndo = null;
        // History is cleared because its offsets refer to the converted body rather than the
        // restored one.
        DocumentSession.ClearTextHistory(Id);
        Model.NoteFormat = snapshot.PriorFormat;
        Model.ContentFormat = snapshot.PriorContentFormat;
        Model.FormattedContent = snapshot.PriorFormattedContent;
        Model.Text = snapshot.PriorText;
        _cachedCompactText = null;
        HasUnsupportedRichText = false;
        Touch();
        OnPropertyChanged(nameof(NoteFormat));
        OnPropertyChanged(nameof(Text));
        OnPropertyChanged(nameof(ContentPreview));
        OnPropertyChanged(nameof(PreviewExcerpt));
        OnPropertyChanged(nameof(HasPreviewText));
        OnPropertyChanged(nameof(HasPendingFormatConversionUndo));
        DocumentSession.Publish(this);
        _noteChanged(this);
        return true;
    }

    /// <summary>
    /// Stamps the note's UpdatedUtc and refreshes the three date displays derived from it.
    /// </summary>
    private void Touch()
    {
        Model.UpdatedUtc = DateTimeOffset.UtcNow;
        OnPropertyChanged(nameof(UpdatedDisplay));
        OnPropertyChanged(nameof(UpdatedShortDate));
        OnPropertyChanged(nameof(UpdatedFriendlyDisplay));
    }

    /// <summary>
    /// Stamps only the display settings and raises no property notifications.
    /// </summary>
    private void TouchDisplay()
    {
        DisplaySettings.UpdatedUtc = DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// A null parameter selects "neutral"; the VisualStyleId setter then normalizes whatever string
    /// arrives.
    /// </summary>
    private void SetStyle(object? parameter) => VisualStyleId = parameter?.ToString() ?? "neutral";
}
