using NoteRoost.ViewModels;
using NoteRoost.Views;
using Roost.Core.FileIdentity;
using Roost.Core.Models;
using Wpf = System.Windows;

namespace NoteRoost.Services;

public sealed partial class NoteRoostApplicationCoordinator : IAsyncDisposable
{
    /// <summary>
    /// Explicit user-requested binding of a File-link Context to a
    /// caller-selected file. LastVerifiedUtc is set only when the candidate
    /// is accepted by the identity policy; a forced relink after explicit
    /// confirmation leaves it unset. Storage is not modified before the
    /// chosen file is accepted or the force relink is confirmed.
    /// </summary>
    public async Task<FileLinkRelinkResult> RelinkFileLinkAsync(Guid contextId, string selectedPath)
    {
        // Only external-file contexts that have stored evidence can be relinked. Anything else
        // ends as Cancelled with nothing written.
        if (!_contexts.TryGetValue(contextId, out var info) ||
            info.Context.Kind != ContextKind.ExternalFile ||
            info.FileEvidence is null)
        {
            return new FileLinkRelinkResult(FileLinkRelinkOutcome.Cancelled);
        }

        // Evaluate the selected file's identity before any storage transition.
        var candidateEvidence = _fileIdentityAcquisition.Acquire(selectedPath);
        var decision = FileIdentityPolicyEvaluator.Evaluate(info.FileEvidence, candidateEvidence);

        if (decision.Guidance == FileIdentityPolicyGuidance.Accept)
        {
            // Flush the pending health write before the accept write runs,
            // so an older missing-state payload can never overwrite the
            // newly verified evidence afterward.
            await _saves.FlushAsync(FileLinkHealthKey(contextId)).ConfigureAwait(true);
            // If storage refuses, the in-memory context keeps its old evidence and health.
            if (!await _attachments.TryRelinkFileEvidenceAsync(contextId, candidateEvidence).ConfigureAwait(true))
            {
                return new FileLinkRelinkResult(FileLinkRelinkOutcome.Cancelled);
            }

            // Health is marked verified now only after storage accepted the candidate.
            _contexts[contextId] = info with
            {
                FileEvidence = candidateEvidence,
                Health = new FileLinkHealthSnapshot(
                    DateTimeOffset.UtcNow,
                    null,
                    null),
            };
            RefreshFileLinksAttention();
            _log.Write(
                $"Locate & Relink: Context {contextId:D} relinked to a proven current file " +
                $"(classification={decision.Classification}).");
            return new FileLinkRelinkResult(FileLinkRelinkOutcome.Success);
        }

        var refusalMessage = decision.Classification switch
        {
            FileIdentityPolicyClassification.ExplicitMismatch or FileIdentityPolicyClassification.LikelyChanged or FileIdentityPolicyClassification.UnrelatedDocumentType =>
                "This appears to be a different file than the one originally attached.",
            _ => "ClingNote couldn't verify that this is the same file.",
        };

        _log.Write(
            $"Locate & Relink: Context {contextId:D} selection refused " +
            $"(classification={decision.Classification}, guidance={decision.Guidance}).");

        if (decision.Comparison.NativeFileId != FileEvidenceComparisonState.Mismatch)
        {
            // Only a native file identity mismatch offers a forced relink;
            // other refusals keep the Research/Cancel prompt.
            return new FileLinkRelinkResult(_prompt.ShowRelinkNotVerified(refusalMessage) ? FileLinkRelinkOutcome.RetryRequested : FileLinkRelinkOutcome.Cancelled);
        }

        // Any other choice falls through to the second confirmation.
        switch (_prompt.ShowForceRelinkOffer(refusalMessage))
        {
            case ForceRelinkChoice.ChooseAnotherFile:
                return new FileLinkRelinkResult(FileLinkRelinkOutcome.RetryRequested);
            case ForceRelinkChoice.Cancel:
                return new FileLinkRelinkResult(FileLinkRelinkOutcome.Cancelled);
        }

        if (!_prompt.ShowForceRelinkSecondConfirmation(selectedPath))
        {
            return new FileLinkRelinkResult(FileLinkRelinkOutcome.Cancelled);
        }

        // Flush (not cancel) the pending write so an old missing-write can
        // finish cleanly after this explicit decision.
        await _saves.FlushAsync(FileLinkHealthKey(contextId)).ConfigureAwait(true);
        if (!await _attachments.TryForceRelinkFileEvidenceAsync(contextId, candidateEvidence).ConfigureAwait(true))
        {
            return new FileLinkRelinkResult(FileLinkRelinkOutcome.Cancelled);
        }

        // Any temporary Missing/Deleted state for the old target must no
        // longer bypass exact restore after this explicit relink.
        foreach (var temporary in _temporaryResolutions.Entries
                     .Where(entry => entry.Kind == RuntimeContextResolutionKind.MissingTemporary)
                     .ToArray())
        {
            _temporaryResolutions.ClearTarget(temporary.Key);
        }

        // All health fields are null. A forced relink records no verification time.
        _contexts[contextId] = info with
        {
            FileEvidence = candidateEvidence,
            Health = new FileLinkHealthSnapshot(
                null,
                null,
                null),
        };
        RefreshFileLinksAttention();
        _log.Write(
            $"Locate & Relink: Context {contextId:D} FORCE relinked by explicit user decision " +
            $"(classification={decision.Classification}); LastVerifiedUtc intentionally left unset.");
        return new FileLinkRelinkResult(FileLinkRelinkOutcome.Success);
    }
}
