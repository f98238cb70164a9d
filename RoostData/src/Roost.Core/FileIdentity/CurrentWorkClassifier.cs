using Roost.Core.Models;

namespace Roost.Core.FileIdentity;

/// <summary>What the current foreground work is, as the home view presents it.</summary>
public enum CurrentWorkKind
{
    /// <summary>No external work is current.</summary>
    NoCurrentWork = 0,
    /// <summary>A saved Context is the current work.</summary>
    AttachedWork = 1,
    /// <summary>A window is current but no saved Context matches it.</summary>
    DetectedUnattachedWork = 2,
    /// <summary>The current work needs an explicit choice or its file link needs attention.</summary>
    RecoveryRequired = 3
}

/// <summary>Classifies a resolution of the current window for the home view.</summary>
public static class CurrentWorkClassifier
{
    /// <summary>
    /// AttachedWork when a Context may be activated, RecoveryRequired when the outcome needs a
    /// choice or attention, otherwise NoCurrentWork (the caller knows whether a window is current).
    /// </summary>
    public static CurrentWorkKind Classify(RuntimeContextResolutionResult resolution)
    {
        ArgumentNullException.ThrowIfNull(resolution);
        // Both are required. A result that may activate but has no resolved id falls through to
        // the kind checks.
        if (resolution.CanActivate && resolution.ResolvedContextId is not null)
            return CurrentWorkKind.AttachedWork;
        // EvaluationFailed and UnsupportedLocation are neither interactive nor attention kinds but
        // still count as RecoveryRequired. DetectedUnattachedWork is never returned here.
        return ContextRecoveryPolicy.IsInteractive(resolution.Kind)
            || FileLinkAttentionPolicy.IsAttentionResolutionKind(resolution.Kind)
            || resolution.Kind is RuntimeContextResolutionKind.EvaluationFailed or RuntimeContextResolutionKind.UnsupportedLocation
                ? CurrentWorkKind.RecoveryRequired
                : CurrentWorkKind.NoCurrentWork;
    }
}

/// <summary>Decides which file links the review list shows.</summary>
public static class FileLinkAttentionPolicy
{
    /// <summary>Outcomes that say a saved file link is doubtful: replaced, conflicting, unreachable or missing.</summary>
    public static bool IsAttentionResolutionKind(RuntimeContextResolutionKind kind) => kind is
        RuntimeContextResolutionKind.IdentityConflict
        or RuntimeContextResolutionKind.ConflictingEvidence
        or RuntimeContextResolutionKind.TemporarilyUnavailableNoEvidenceMatch
        or RuntimeContextResolutionKind.MissingTemporary;

    /// <summary>
    /// An active file Context with stored evidence needs attention when its last recorded
    /// outcome was an attention outcome, or its window matched while its file did not.
    /// </summary>
    public static bool NeedsAttention(
        ContextKind kind,
        bool hasFileEvidence,
        RuntimeContextResolutionKind? lastResolutionKind,
        bool isActive) =>
        isActive
        && kind == ContextKind.ExternalFile
        && hasFileEvidence
        && lastResolutionKind is { } last
        && (IsAttentionResolutionKind(last) || last == RuntimeContextResolutionKind.NoMatchingContext);
}
