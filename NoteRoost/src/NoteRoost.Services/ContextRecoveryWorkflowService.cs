/*
 * Keeps at most one "which Context?" recovery dialog open at a time. Begin reserves a fresh token
 * under a lock, then filters and orders the saved Context sources into candidate rows and builds
 * the dialog's text from the observed file, the window and the resolution kind. ClearSession marks
 * the open token stale when the foreground window changes. TryConsume ends the recovery for a
 * matching token and reports false if that token was marked stale. Only TryConsume with the right
 * token frees the slot, so until then every later Begin returns null.
 */
using System.Globalization;
using NoteRoost.ViewModels;
using Roost.Core.FileIdentity;
using Roost.Windows.WindowTracking;

namespace NoteRoost.Services;

/// <summary>
/// Opens the "which Context?" recovery one at a time: builds the dialog's model from the observed window and
/// file and the saved Contexts, and hands out a request token that the answer must give back. An answer counts
/// only for the recovery that is open and only while the foreground window it was asked for stays the same.
/// </summary>
internal sealed class ContextRecoveryWorkflowService
{
    /// <summary>
    /// Makes each check-and-set of the token and the stale flag a single step.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// The token of the open recovery. It is null when no recovery is open, the only state in which
    /// Begin succeeds.
    /// </summary>
    private Guid? _openToken;
    /// <summary>
    /// Set by ClearSession while a recovery is open; reset whenever a recovery starts or ends.
    /// </summary>
    private bool _openTokenStale;

    /// <summary>Starts a recovery; null while another recovery dialog is open.</summary>
    public ContextRecoveryWorkflow? Begin(
        ContextRecoveryOperation operation,
        ExternalWindowSnapshot window,
        FileIdentitySnapshot? fileObservation,
        RuntimeContextResolutionResult baseResolution,
        RuntimeContextCandidate[] candidates,
        IReadOnlyList<ContextRecoverySource> sources,
        Func<Guid, Task> openPreviewNoteAsync,
        Guid? noteId)
    {
        ArgumentNullException.ThrowIfNull(window);
        ArgumentNullException.ThrowIfNull(baseResolution);
        // The token is reserved before any model is built, so a second Begin that arrives during
        // building already finds a recovery open.
        var token = Guid.NewGuid();
        lock (_gate)
        {
            if (_openToken is not null)
                return null;
            _openToken = token;
            _openTokenStale = false;
        }

        // These are the Contexts that the resolution named as recovery or diagnostic candidates.
        // An empty set means no filter, and every source is offered.
        var offered = baseResolution.RecoveryCandidateContextIds.Concat(baseResolution.DiagnosticCandidateContextIds).ToHashSet();
        // For a move with a given note id, Contexts that already hold the note are left out. The
        // rest are listed by most recent update first, so a Context updated today comes before one
        // updated last week.
        var choices = sources
            .Where(source => offered.Count == 0 || offered.Contains(source.Context.Id))
            .Where(source => operation != ContextRecoveryOperation.MoveExistingNote
                || noteId is null || source.Notes.All(note => note.Id != noteId))
            .OrderByDescending(source => source.Context.UpdatedUtc)
            .Select(source => Candidate(source, fileObservation, openPreviewNoteAsync))
            .ToArray();
        // With conflicting evidence, choosing a Context replaces its file link, so the dialog is
        // flagged as a conditional replacement.
        var conflict = baseResolution.Kind is RuntimeContextResolutionKind.ConflictingEvidence or RuntimeContextResolutionKind.IdentityConflict;
        // Observed file details take precedence. A missing or blank file name falls back to the
        // window title, and a missing path falls back to the window's resolved path, then to
        // empty. Remembering is offered only when the observation has a native file id or a
        // normalized path.
        var dialog = new ContextRecoveryDialogViewModel(
            token,
            Headline(operation, baseResolution.Kind),
            Explanation(baseResolution.Kind, choices.Length),
            Value(fileObservation?.Recognition.FileName) ?? window.VisibleWindowTitle,
            Value(fileObservation?.Identity.NormalizedPath) ?? window.ResolvedFilePath ?? string.Empty,
            LocationStatus(fileObservation),
            fileObservation?.Identity.NativeFileId.IsPresent == true
                ? "Native file identity recorded"
                : "Native file identity unavailable" + Detail(fileObservation?.Identity.NativeFileId.Detail),
            fileObservation?.Recognition.LastWriteUtc.TryGetValue(out var written) == true
                ? written.LocalDateTime.ToString("g", CultureInfo.CurrentCulture)
                : "Unknown",
            fileObservation?.Recognition.Size.TryGetValue(out var size) == true ? FormatSize(size) : "Unknown",
            canRemember: fileObservation is not null
                && (fileObservation.Identity.NativeFileId.IsPresent || fileObservation.Identity.NormalizedPath.IsPresent),
            canCreateNewContext: true,
            isConditionalReplacement: conflict,
            choices,
            isMoveOperation: operation == ContextRecoveryOperation.MoveExistingNote);
        // The workflow carries the dialog, with its token, together with the inputs the dialog was
        // built from.
        return new ContextRecoveryWorkflow(operation, dialog, window, fileObservation!, baseResolution, candidates, noteId);
    }

    /// <summary>Ends the open recovery; true when the answer belongs to it and its window is still current.</summary>
    public bool TryConsume(Guid requestToken)
    {
        lock (_gate)
        {
            // An unknown or old token changes nothing, and the open recovery stays open.
            if (_openToken != requestToken)
                return false;
            // A matching token ends the recovery even when it is stale; only the return value
            // tells a current answer from a stale one.
            var current = !_openTokenStale;
            _openToken = null;
            _openTokenStale = false;
            return current;
        }
    }

    /// <summary>The foreground window changed: an answer to the open recovery no longer applies.</summary>
    public void ClearSession()
    {
        lock (_gate)
        {
            // With no recovery open there is nothing to mark, so the next Begin starts with a
            // fresh flag anyway.
            if (_openToken is not null)
                _openTokenStale = true;
        }
    }

    /// <summary>
    /// Builds one candidate row. Its note previews all share the same preview callback, and its
    /// badge compares the Context's saved file evidence with the current observation.
    /// </summary>
    private static ContextRecoveryCandidateViewModel Candidate(
        ContextRecoverySource source, FileIdentitySnapshot? observation, Func<Guid, Task> openPreviewNoteAsync)
    {
        var notes = source.Notes
            .Select(note => new ContextRecoveryNotePreviewViewModel(
                note.Id, note.DisplayTitle, note.ContentPreview, note.IsEmbeddedNote ? "Embedded note" : "Attached note", openPreviewNoteAsync))
            .ToArray();
        return new ContextRecoveryCandidateViewModel(
            source.Context.Id,
            source.Context.DisplayName,
            Value(source.FileEvidence?.Recognition.FileName) ?? string.Empty,
            Value(source.FileEvidence?.Identity.NormalizedPath) ?? string.Empty,
            EvidenceBadge(source.FileEvidence, observation),
            notes.Length,
            source.Context.UpdatedUtc.LocalDateTime.ToString("g", CultureInfo.CurrentCulture),
            source.IsOpenInWorkspace,
            notes);
    }

    /// <summary>
    /// Missing saved evidence gets its own label before any comparison. Otherwise the policy
    /// classification maps to a label, and any classification not listed reads "Cannot verify".
    /// </summary>
    private static string EvidenceBadge(FileIdentitySnapshot? stored, FileIdentitySnapshot? observed)
    {
        if (stored is null)
            return "No saved file evidence";
        return FileIdentityPolicyEvaluator.Evaluate(stored, observed).Classification switch
        {
            FileIdentityPolicyClassification.SameFile => "Same file",
            FileIdentityPolicyClassification.MoveOrRenameConfirmed => "Same file, moved or renamed",
            FileIdentityPolicyClassification.SamePath => "Same path",
            FileIdentityPolicyClassification.LikelyChanged => "Same path, different file",
            FileIdentityPolicyClassification.ExplicitMismatch or FileIdentityPolicyClassification.UnrelatedDocumentType => "Different file",
            _ => "Cannot verify",
        };
    }

    /// <summary>
    /// A move always gets the move headline, whatever the resolution kind.
    /// </summary>
    private static string Headline(ContextRecoveryOperation operation, RuntimeContextResolutionKind kind) => operation switch
    {
        ContextRecoveryOperation.MoveExistingNote => "Move this note to which Context?",
        _ when kind is RuntimeContextResolutionKind.ConflictingEvidence or RuntimeContextResolutionKind.IdentityConflict
            => "This file does not match its saved Context",
        _ when kind == RuntimeContextResolutionKind.NoMatchingContext => "Choose a Context for this work",
        _ => "Which Context is this?",
    };

    /// <summary>
    /// The count is the length of the filtered choice list, so 3 gives "3 saved Contexts fit this
    /// window...". NoMatchingContext and other unlisted kinds get the default text.
    /// </summary>
    private static string Explanation(RuntimeContextResolutionKind kind, int choiceCount) => kind switch
    {
        RuntimeContextResolutionKind.AmbiguousMatch or RuntimeContextResolutionKind.MultipleCurrentContexts
            => $"{choiceCount} saved Contexts fit this window. Choose the one this work belongs to.",
        RuntimeContextResolutionKind.ConflictingEvidence or RuntimeContextResolutionKind.IdentityConflict
            => "The file's identity and the window point to different saved Contexts. Using one of them replaces its file link.",
        RuntimeContextResolutionKind.TemporarilyUnavailableNoEvidenceMatch
            => "The file could not be checked right now. Choose a Context, or save without attaching.",
        _ => "No saved Context is certain for this work. Choose one, create a new Context, or save without attaching.",
    };

    private static string LocationStatus(FileIdentitySnapshot? observation)
    {
        if (observation is null)
            return "No file detected";
        // A file reported missing wins over its location kind.
        if (observation.Acquisition.Existence.TryGetValue(out var existence) && existence == FileExistenceState.Missing)
            return "File not found";
        // The location reads as unknown when its kind wasn't acquired or is a value not listed
        // here.
        return observation.Acquisition.LocationKind.TryGetValue(out var location) ? location switch
        {
            FileLocationKind.Local => "Local file",
            FileLocationKind.Removable => "Removable drive",
            FileLocationKind.Network => "Network location",
            _ => "Unknown location",
        } : "Unknown location";
    }

    /// <summary>
    /// Absent, unread or whitespace-only evidence becomes null, so callers can fall back with ??.
    /// </summary>
    private static string? Value(FileEvidence<string>? evidence)
        => evidence is not null && evidence.TryGetValue(out var value) && !string.IsNullOrWhiteSpace(value) ? value : null;

    /// <summary>
    /// Gives " (detail)" to follow the unavailable-identity text, or nothing when there is no
    /// detail.
    /// </summary>
    private static string Detail(string? detail) => string.IsNullOrWhiteSpace(detail) ? string.Empty : $" ({detail})";

    /// <summary>
    /// Uses binary units with at most one decimal: 1023 gives "1023 bytes", 1536 gives "1.5 KB" and
    /// 5,242,880 gives "5 MB".
    /// </summary>
    private static string FormatSize(long bytes) => bytes switch
    {
        < 1024 => $"{bytes} bytes",
        < 1024 * 1024 => $"{bytes / 1024.0:0.#} KB",
        _ => $"{bytes / (1024.0 * 1024.0):0.#} MB",
    };
}
