/*
 * View models and small records for a dialog that lets the user pick one of several saved contexts
 * for a file, plus result types for related file-link and format checks. The dialog view model is
 * built once with fixed display text and a copied list of candidates. Only its selection changes
 * afterwards, and the flags that depend on it are re-announced with it. Each candidate can show or
 * hide its note previews. Each preview turns a caller-supplied async callback into a command that
 * opens that note. The user's answer comes back as a decision record.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Input;
using Roost.Core.FileIdentity;

namespace NoteRoost.ViewModels
{
    /// <summary>
    /// When only an action is given, the scope is its default, there is no candidate and the
    /// replacement is not confirmed.
    /// </summary>
    public sealed record ContextRecoveryDialogDecision(
        ContextRecoveryDialogAction Action,
        ContextRecoverySelectionScope Scope = default,
        ContextRecoveryCandidateViewModel? Candidate = null,
        bool ConditionalReplacementConfirmed = false)
    {
        /// <summary>
        /// A single shared instance; because records compare by value, any decision built with just
        /// the cancel action and defaults is equal to it.
        /// </summary>
        public static ContextRecoveryDialogDecision Cancelled { get; } = new(ContextRecoveryDialogAction.Cancel);
    }

    public sealed class ContextRecoveryDialogViewModel : ObservableObject
    {
        private ContextRecoveryCandidateViewModel? _selectedCandidate;

        /// <summary>
        /// The candidates sequence is copied into a new collection here, so later changes to the
        /// caller's sequence do not reach the dialog.
        /// </summary>
        internal ContextRecoveryDialogViewModel(
            Guid requestToken,
            string headline,
            string explanation,
            string fileName,
            string fullPath,
            string locationStatus,
            string nativeIdentityStatus,
            string modifiedDisplay,
            string sizeDisplay,
            bool canRemember,
            bool canCreateNewContext,
            bool isConditionalReplacement,
            IEnumerable<ContextRecoveryCandidateViewModel> candidates,
            bool isMoveOperation = false)
        {
            RequestToken = requestToken;
            Headline = headline;
            Explanation = explanation;
            FileName = fileName;
            FullPath = fullPath;
            LocationStatus = locationStatus;
            NativeIdentityStatus = nativeIdentityStatus;
            ModifiedDisplay = modifiedDisplay;
            SizeDisplay = sizeDisplay;
            CanRemember = canRemember;
            CanCreateNewContext = canCreateNewContext;
            IsConditionalReplacement = isConditionalReplacement;
            IsMoveOperation = isMoveOperation;
            Candidates = new ObservableCollection<ContextRecoveryCandidateViewModel>(candidates);
        }

        /// <summary>
        /// Internal, so only code in this assembly can read it; the bound properties below are all
        /// public.
        /// </summary>
        internal Guid RequestToken { get; }
        public string Headline { get; }
        public string Explanation { get; }
        public string FileName { get; }
        public string FullPath { get; }
        public string LocationStatus { get; }
        public string NativeIdentityStatus { get; }
        public string ModifiedDisplay { get; }
        public string SizeDisplay { get; }
        public bool CanRemember { get; }
        public bool CanCreateNewContext { get; }
        public bool IsConditionalReplacement { get; }
        public bool IsMoveOperation { get; }
        /// <summary>
        /// A move operation hides this option and the session choice, and changes the label of the
        /// main button.
        /// </summary>
        public bool ShowSaveWithoutAttaching => !IsMoveOperation;
        public bool ShowSessionChoice => !IsMoveOperation;
        /// <summary>
        /// For example, with IsMoveOperation true the button reads "Move to this Context";
        /// otherwise it reads "Use this Context once".
        /// </summary>
        public string PrimaryChoiceLabel =>
            IsMoveOperation
                ? "Move to this Context"
                : "Use this Context once";
        public ObservableCollection<ContextRecoveryCandidateViewModel> Candidates { get; }

        public ContextRecoveryCandidateViewModel? SelectedCandidate
        {
            get => _selectedCandidate;
            set
            {
                // Leaves early when SetProperty reports no change, so the dependent notifications
                // are not raised for a repeated value.
                if (!SetProperty(ref _selectedCandidate, value))
                    return;

                // These two properties are computed from the selection, so they raise no
                // notifications of their own and must be announced here.
                OnPropertyChanged(nameof(HasSelectedCandidate));
                OnPropertyChanged(nameof(CanRememberSelected));
            }
        }

        public bool HasSelectedCandidate => SelectedCandidate is not null;
        /// <summary>
        /// True only when remembering is allowed and a candidate is selected; with CanRemember true
        /// but nothing selected it is false.
        /// </summary>
        public bool CanRememberSelected => CanRemember && HasSelectedCandidate;
    }

    public sealed class ContextRecoveryCandidateViewModel : ObservableObject
    {
        private bool _isPreviewVisible;

        internal ContextRecoveryCandidateViewModel(
            Guid contextKey,
            string displayName,
            string savedFileName,
            string savedPath,
            string evidenceBadge,
            int noteCount,
            string lastUsedDisplay,
            bool isOpenInWorkspace,
            IEnumerable<ContextRecoveryNotePreviewViewModel> notes)
        {
            ContextKey = contextKey;
            DisplayName = displayName;
            SavedFileName = savedFileName;
            SavedPath = savedPath;
            EvidenceBadge = evidenceBadge;
            NoteCount = noteCount;
            LastUsedDisplay = lastUsedDisplay;
            IsOpenInWorkspace = isOpenInWorkspace;
            Notes = new ObservableCollection<ContextRecoveryNotePreviewViewModel>(notes);
            // The command ignores its parameter and goes through the property setter, so each
            // toggle also updates the preview button label.
            TogglePreviewCommand = new RelayCommand(_ => IsPreviewVisible = !IsPreviewVisible);
        }

        internal Guid ContextKey { get; }
        public string DisplayName { get; }
        public string SavedFileName { get; }
        public string SavedPath { get; }
        public string EvidenceBadge { get; }
        public int NoteCount { get; }
        public string LastUsedDisplay { get; }
        public bool IsOpenInWorkspace { get; }
        public ObservableCollection<ContextRecoveryNotePreviewViewModel> Notes { get; }

        public bool IsPreviewVisible
        {
            get => _isPreviewVisible;
            set
            {
                if (!SetProperty(ref _isPreviewVisible, value))
                    return;

                OnPropertyChanged(nameof(PreviewActionLabel));
            }
        }

        /// <summary>
        /// Recomputed on each read; the setter above announces it whenever visibility actually
        /// changes.
        /// </summary>
        public string PreviewActionLabel => IsPreviewVisible
            ? "Hide note previews"
            : "Preview notes";
        public ICommand TogglePreviewCommand { get; }
    }

    public sealed class ContextRecoveryNotePreviewViewModel
    {
        internal ContextRecoveryNotePreviewViewModel(
            Guid noteKey,
            string title,
            string bodyPreview,
            string kind,
            Func<Guid, System.Threading.Tasks.Task> open)
        {
            NoteKey = noteKey;
            Title = title;
            BodyPreview = bodyPreview;
            Kind = kind;
            // The callback receives this preview's NoteKey each time the command runs, and the
            // command awaits the task it returns.
            OpenCommand = new AsyncRelayCommand(() => open(NoteKey));
        }

        internal Guid NoteKey { get; }
        public string Title { get; }
        public string BodyPreview { get; }
        public string Kind { get; }
        public ICommand OpenCommand { get; }
    }

    public sealed record DetectedTargetDescriptor(
        string DisplayName,
        string Application,
        string Qualifier,
        DetectedTargetType TargetType,
        bool CanCreateContext);

    public sealed record FileLinkAttentionItem(
        Guid ContextId,
        string DisplayName,
        string Path,
        DateTimeOffset? LastVerifiedUtc)
    {
        /// <summary>
        /// Lets bindings test for a verification time without a null check.
        /// </summary>
        public bool HasLastVerified => LastVerifiedUtc is not null;

        /// <summary>
        /// Null when no time was recorded; otherwise the value is converted to local time and shown
        /// as a short month, day and 12-hour time with AM/PM in the current culture.
        /// </summary>
        public string? LastVerifiedDisplay =>
            LastVerifiedUtc?.ToLocalTime()
                .ToString("MMM d, h:mm tt", System.Globalization.CultureInfo.CurrentCulture);
    }

    public sealed record FileLinkRelinkResult(FileLinkRelinkOutcome Outcome);

    /// <summary>
    /// When IsLossy is false, Warning may be null.
    /// </summary>
    public sealed record FormatConversionPreview(bool IsLossy, string? Warning);
}
