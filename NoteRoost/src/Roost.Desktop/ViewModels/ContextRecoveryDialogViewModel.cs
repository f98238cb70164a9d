/*
 * Holds the inputs gathered for a context-recovery prompt and the workflow state needed to turn
 * the user's choice into a persistence commit. CreateCommit maps the dialog decision onto a commit
 * kind and carries the dialog's request token, the window as a candidate, the file observation,
 * the resolution kind and the runtime candidates.
 */
using NoteRoost.ViewModels;
using Roost.Core.FileIdentity;
using Roost.Core.Models;
using Roost.Windows.WindowTracking;

namespace NoteRoost.Services;

/// <summary>Bundles the inputs for a context-recovery prompt.</summary>
sealed record ContextRecoverySource(
    RoostContext Context,
    IReadOnlyList<ContextMatcher> Matchers,
    FileIdentitySnapshot FileEvidence,
    IReadOnlyList<GeneralNoteViewModel> Notes,
    bool IsOpenInWorkspace);

/// <summary>Window binding, file evidence, and an explicit decision for committing a context recovery.</summary>
sealed record ContextRecoveryWorkflow(
    ContextRecoveryOperation Operation,
    ContextRecoveryDialogViewModel Dialog,
    ExternalWindowSnapshot? Window,
    FileIdentitySnapshot FileObservation,
    RuntimeContextResolutionResult? Resolution,
    IReadOnlyList<RuntimeContextCandidate> RuntimeCandidates,
    Guid? NoteId)
{
    /// <summary>Creates a persistence commit from the selected dialog decision.</summary>
    public ContextRecoveryCommitRequest CreateCommit(ContextRecoveryDialogDecision decision)
    {
        // Both are nullable on the record, but a commit cannot be built without them, so it throws
        // instead of returning a partial request.
        if (Window is null || Resolution is null)
        {
            throw new InvalidOperationException("A file-recovery commit requires a current window and resolution.");
        }

        // Any action other than CreateNewContext maps to AttachSelected; the context key is null
        // when no candidate was chosen, and the last argument is always passed as null here.
        return new ContextRecoveryCommitRequest(
            Dialog.RequestToken,
            decision.Action == ContextRecoveryDialogAction.CreateNewContext
                ? ContextRecoveryCommitKind.CreateNewContext
                : ContextRecoveryCommitKind.AttachSelected,
            decision.Scope,
            Window.ToCandidate(),
            FileObservation,
            Resolution.Kind,
            RuntimeCandidates,
            decision.Candidate?.ContextKey,
            decision.ConditionalReplacementConfirmed,
            null);
    }
}
