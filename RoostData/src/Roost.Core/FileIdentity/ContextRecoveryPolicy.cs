using Roost.Core.Matching;

namespace Roost.Core.FileIdentity;

/// <summary>A Context the user chose to remember for a file, with the file evidence of that choice.</summary>
public sealed record RememberedContextMapping(Guid ContextId, FileIdentitySnapshot Evidence);

/// <summary>The action that needed an explicit Context choice.</summary>
public enum ContextRecoveryOperation
{
    ResolveCurrentWork = 0,
    CreateAttachedNote = 1,
    AttachExistingNote = 2,
    MoveExistingNote = 3,
    AssignCurrentWorkSession = 4
}

/// <summary>
/// A Context chosen for one window target while it stays open, with the window and file
/// it was chosen for.
/// </summary>
public sealed record ContextSessionResolution(
    Guid ContextId,
    WindowContextCandidate Candidate,
    FileIdentitySnapshot? FileObservation,
    bool ConditionalReplacementConfirmed);

/// <summary>
/// Only AttachSelected carries a selected Context, which Validate checks.
/// </summary>
public enum ContextRecoveryCommitKind
{
    /// <summary>Attach to the selected existing Context.</summary>
    AttachSelected = 0,
    CreateNewContext = 1,
    /// <summary>Undo a conditional temporary resolution.</summary>
    TemporaryUndo = 2
}

public enum ContextRecoverySelectionScope
{
    /// <summary>Use the choice for this action only.</summary>
    Once = 0,
    /// <summary>Use the choice while the same window session lasts.</summary>
    Session = 1,
    /// <summary>Apply the choice and remember it for this file.</summary>
    Remember = 2
}

/// <summary>
/// An explicit recovery choice, with what the user saw when making it, so the data layer can
/// refuse it when the window, the file or the saved Contexts changed in the meantime.
/// </summary>
public sealed record ContextRecoveryCommitRequest(
    Guid RequestToken,
    ContextRecoveryCommitKind Kind,
    ContextRecoverySelectionScope Scope,
    WindowContextCandidate Candidate,
    FileIdentitySnapshot? FileObservation,
    RuntimeContextResolutionKind ResolutionKind,
    IReadOnlyList<RuntimeContextCandidate> Candidates,
    Guid? SelectedContextId,
    bool ConditionalReplacementConfirmed,
    IReadOnlyList<Guid>? RecoveryCandidateContextIds);

public enum ContextRecoveryValidationKind
{
    Valid = 0,
    /// <summary>The observed file, or a Context's stored file evidence, changed since the request.</summary>
    EvidenceChanged = 1,
    /// <summary>The window changed or the selected Context is gone.</summary>
    StaleRequest = 2,
    /// <summary>Attaching over conflicting evidence needs the user's explicit confirmation.</summary>
    ConfirmationRequired = 3
}

public sealed record ContextRecoveryValidationResult(bool IsValid, ContextRecoveryValidationKind Kind, string? Reason = null)
{
    public static ContextRecoveryValidationResult Valid { get; } = new(true, ContextRecoveryValidationKind.Valid);

    internal static ContextRecoveryValidationResult Invalid(ContextRecoveryValidationKind kind, string reason)
        => new(false, kind, reason);
}

/// <summary>Rules for remembered choices and for committing explicit recovery choices.</summary>
public static class ContextRecoveryPolicy
{
    /// <summary>True for outcomes that need the user's explicit choice.</summary>
    public static bool IsInteractive(RuntimeContextResolutionKind kind) => kind is
        RuntimeContextResolutionKind.AmbiguousMatch
        or RuntimeContextResolutionKind.MultipleCurrentContexts
        or RuntimeContextResolutionKind.ConflictingEvidence
        or RuntimeContextResolutionKind.IdentityConflict
        or RuntimeContextResolutionKind.TemporarilyUnavailableNoEvidenceMatch
        or RuntimeContextResolutionKind.UnsupportedTarget
        or RuntimeContextResolutionKind.HiddenSwitchesContext;

    /// <summary>
    /// Turns an ambiguous or unmatched result into the remembered Context when exactly one
    /// remembered choice holds evidence of the observed file.
    /// </summary>
    public static RuntimeContextResolutionResult ApplyRememberedChoice(
        RuntimeContextResolutionResult baseResolution,
        FileIdentitySnapshot? observation,
        IEnumerable<RememberedContextMapping> rememberedMappings)
    {
        ArgumentNullException.ThrowIfNull(baseResolution);
        // Only ambiguous or unmatched outcomes without an attachable Context are overridden. With
        // no observation, or any other outcome, the base result is returned unchanged.
        if (observation is null || baseResolution.CanAttach || baseResolution.Kind is not (
                RuntimeContextResolutionKind.AmbiguousMatch
                or RuntimeContextResolutionKind.MultipleCurrentContexts
                or RuntimeContextResolutionKind.NoMatchingContext))
            return baseResolution;

        // A mapping counts only when the evaluator accepts the observed file against the evidence
        // stored with that choice.
        var matches = rememberedMappings
            .Select(mapping => (mapping.ContextId, Decision: FileIdentityPolicyEvaluator.Evaluate(mapping.Evidence, observation)))
            .Where(match => match.Decision.Guidance == FileIdentityPolicyGuidance.Accept)
            .ToArray();
        // Counts distinct Context ids. Mappings A, A give one and apply A. Mappings A, B, or none,
        // leave the outcome unchanged.
        if (matches.Select(match => match.ContextId).Distinct().Count() != 1)
            return baseResolution;

        // The diagnostic candidates of the base result are kept so they stay visible after the
        // override.
        return RuntimeContextResolutionResult.ResolvedTo(
                matches[0].ContextId,
                $"Remembered choice applied to {baseResolution.Kind}.",
                matches[0].Decision) with
            {
                DiagnosticCandidateContextIds = baseResolution.DiagnosticCandidateContextIds,
            };
    }

    /// <summary>Checks that an explicit recovery choice still fits the current observation.</summary>
    public static ContextRecoveryValidationResult Validate(
        ContextRecoveryCommitRequest request,
        WindowContextCandidate candidate,
        FileIdentitySnapshot? fileObservation,
        RuntimeContextResolutionResult resolution,
        IReadOnlyList<RuntimeContextCandidate> runtimeCandidates)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(candidate);
        ArgumentNullException.ThrowIfNull(resolution);
        ArgumentNullException.ThrowIfNull(runtimeCandidates);

        // The window is checked first, so a changed window reports StaleRequest even when the
        // evidence also changed.
        if (!SameWindow(request.Candidate, candidate))
            return ContextRecoveryValidationResult.Invalid(
                ContextRecoveryValidationKind.StaleRequest,
                "The foreground window changed since the choice was offered.");
        // Both null counts as unchanged. A file appearing or disappearing since the offer counts
        // as changed.
        if (request.FileObservation?.Identity != fileObservation?.Identity)
            return ContextRecoveryValidationResult.Invalid(
                ContextRecoveryValidationKind.EvidenceChanged,
                "The file evidence changed since the choice was offered.");

        // ToDictionary throws if two runtime candidates share a ContextId.
        var current = runtimeCandidates.ToDictionary(runtime => runtime.ContextId);
        foreach (var offered in request.Candidates)
        {
            // Offered Contexts that are gone are skipped here. Only AttachSelected later requires
            // its selection to still exist.
            if (current.TryGetValue(offered.ContextId, out var now) && now.FileEvidence != offered.FileEvidence)
                return ContextRecoveryValidationResult.Invalid(
                    ContextRecoveryValidationKind.EvidenceChanged,
                    "A saved Context's file evidence changed since the choice was offered.");
        }

        // CreateNewContext and TemporaryUndo need no selection, so the window and evidence checks
        // are all they get.
        if (request.Kind != ContextRecoveryCommitKind.AttachSelected)
            return ContextRecoveryValidationResult.Valid;
        // The selection must still exist and must have been among the offered candidates.
        if (request.SelectedContextId is not { } selectedId
            || !current.ContainsKey(selectedId)
            || request.Candidates.All(offered => offered.ContextId != selectedId))
            return ContextRecoveryValidationResult.Invalid(
                ContextRecoveryValidationKind.StaleRequest,
                "The selected Context was not offered or no longer exists.");
        // The conflict is judged on the current resolution, not on what the request recorded.
        if (resolution.Kind is RuntimeContextResolutionKind.ConflictingEvidence or RuntimeContextResolutionKind.IdentityConflict
            && !request.ConditionalReplacementConfirmed)
            return ContextRecoveryValidationResult.Invalid(
                ContextRecoveryValidationKind.ConfirmationRequired,
                "Attaching over conflicting file evidence needs confirmation.");
        return ContextRecoveryValidationResult.Valid;
    }

    /// <summary>
    /// Turns a validated "use this Context for this window session" choice into a session
    /// resolution; null when the request is stale or is not a choice of an existing Context.
    /// </summary>
    public static ContextSessionResolution? CreateSessionResolution(
        ContextRecoveryCommitRequest request,
        WindowContextCandidate candidate,
        FileIdentitySnapshot? fileObservation,
        RuntimeContextResolutionResult baseResolution,
        IReadOnlyList<RuntimeContextCandidate> runtimeCandidates)
    {
        // The ! below relies on Validate rejecting an AttachSelected request without
        // SelectedContextId.
        if (request.Kind != ContextRecoveryCommitKind.AttachSelected
            || !Validate(request, candidate, fileObservation, baseResolution, runtimeCandidates).IsValid)
            return null;
        return new ContextSessionResolution(
            request.SelectedContextId!.Value, candidate, fileObservation, request.ConditionalReplacementConfirmed);
    }

    /// <summary>
    /// Applies a session resolution to the current observation. It applies while its Context
    /// exists, the program and file are still the ones it was chosen for, and no other Context
    /// resolves on its own; over an outcome that needed a choice it is
    /// <see cref="RuntimeContextResolutionKind.ConditionallyResolved"/> (undoable).
    /// </summary>
    public static bool TryApplySessionResolution(
        RuntimeContextResolutionResult baseResolution,
        ContextSessionResolution resolution,
        WindowContextCandidate candidate,
        FileIdentitySnapshot? observation,
        IReadOnlyList<RuntimeContextCandidate> candidates,
        out RuntimeContextResolutionResult applied)
    {
        ArgumentNullException.ThrowIfNull(baseResolution);
        ArgumentNullException.ThrowIfNull(resolution);
        applied = baseResolution;
        // A choice made without a file matches only an observation without a file. Otherwise the
        // evaluator must accept the new observation.
        var sameFile = resolution.FileObservation is null
            ? observation is null
            : observation is not null
                && FileIdentityPolicyEvaluator.Evaluate(resolution.FileObservation, observation).Guidance == FileIdentityPolicyGuidance.Accept;
        // Only the executable name is compared, not the title as in Validate, so the choice
        // survives title changes within the same program.
        if (!sameFile
            || !string.Equals(resolution.Candidate.ProcessExecutableName, candidate.ProcessExecutableName, StringComparison.OrdinalIgnoreCase)
            || candidates.All(runtime => runtime.ContextId != resolution.ContextId))
            return false;
        // A Context that resolves on its own wins. The result is true only when it is the
        // session's Context, and applied stays the base result.
        if (baseResolution.CanAttach)
            return baseResolution.ResolvedContextId == resolution.ContextId;

        // Interactive outcomes become ConditionallyResolved so the choice can be undone; others
        // become Resolved. Candidate lists are carried over unchanged.
        applied = RuntimeContextResolutionResult.ResolvedTo(
                resolution.ContextId,
                $"Session choice applied to {baseResolution.Kind}.",
                baseResolution.DecisivePolicy) with
            {
                Kind = IsInteractive(baseResolution.Kind)
                    ? RuntimeContextResolutionKind.ConditionallyResolved
                    : RuntimeContextResolutionKind.Resolved,
                DiagnosticCandidateContextIds = baseResolution.DiagnosticCandidateContextIds,
                RecoveryCandidateContextIds = baseResolution.RecoveryCandidateContextIds,
                CandidateSet = baseResolution.CandidateSet,
            };
        return true;
    }

    /// <summary>
    /// Executable name and normalized title must both match, ignoring case.
    /// </summary>
    private static bool SameWindow(WindowContextCandidate left, WindowContextCandidate right)
        => string.Equals(left.ProcessExecutableName, right.ProcessExecutableName, StringComparison.OrdinalIgnoreCase)
            && string.Equals(left.NormalizedWindowTitle, right.NormalizedWindowTitle, StringComparison.OrdinalIgnoreCase);
}
