using System.Collections.Immutable;
using Roost.Core.Matching;
using Roost.Core.Models;

namespace Roost.Core.FileIdentity;

/// <summary>A saved Context as the resolver sees it: its matchers and its stored file evidence.</summary>
public sealed record RuntimeContextCandidate(
    Guid ContextId,
    IReadOnlyList<ContextMatcher> Matchers,
    FileIdentitySnapshot? FileEvidence = null);

public enum RuntimeContextResolutionKind
{
    /// <summary>Exactly one saved Context is the current work.</summary>
    Resolved = 0,
    /// <summary>No saved Context matches; a new one may be created when a window is known.</summary>
    NoMatchingContext = 1,
    /// <summary>Several saved Contexts match the window; the user must choose.</summary>
    AmbiguousMatch = 2,
    /// <summary>Several saved Contexts hold evidence of the observed file.</summary>
    MultipleCurrentContexts = 3,
    /// <summary>The file evidence names one Context and the window matchers another.</summary>
    ConflictingEvidence = 4,
    /// <summary>A saved Context's file path now holds another native file.</summary>
    IdentityConflict = 5,
    /// <summary>File evidence could not be acquired; no fallback to window matching.</summary>
    EvaluationFailed = 6,
    /// <summary>Neither a window nor a file was observed.</summary>
    InsufficientEvidence = 7,
    /// <summary>A new Context was created for the observation (kept for the data layer's callers).</summary>
    CreatedNew = 8,
    ConditionallyResolved = 10,
    TemporarilyUnavailableNoEvidenceMatch = 11,
    UnsupportedLocation = 12,
    UnsupportedTarget = 13,
    MissingTemporary = 14,
    HiddenSwitchesContext = 15
}

public enum RuntimeCandidateSetClassification
{
    /// <summary>No saved Context was named.</summary>
    Empty = 0,
    Unique = 1,
    Multiple = 2,
    /// <summary>File evidence and window matchers named different Contexts.</summary>
    Conflicting = 3
}

/// <summary>The saved Contexts a resolution was decided among.</summary>
public sealed record RuntimeCandidateSet(RuntimeCandidateSetClassification Classification)
{
    internal static RuntimeCandidateSet Of(int count) => new(
        count switch { 0 => RuntimeCandidateSetClassification.Empty, 1 => RuntimeCandidateSetClassification.Unique, _ => RuntimeCandidateSetClassification.Multiple });
}

/// <summary>The outcome of resolving the current window and file against the saved Contexts.</summary>
public sealed record RuntimeContextResolutionResult
{
    public required RuntimeContextResolutionKind Kind { get; init; }

    public Guid? ResolvedContextId { get; init; }

    /// <summary>A note may be attached to <see cref="ResolvedContextId"/> without asking.</summary>
    public bool CanAttach { get; init; }

    /// <summary>The resolved Context may become the active Context automatically.</summary>
    public bool CanActivate { get; init; }

    /// <summary>No saved Context matches and a window is known, so a new Context may be created.</summary>
    public bool MayCreateNewContext { get; init; }

    /// <summary>The Contexts the decision was about (the ambiguous or conflicting ones).</summary>
    public ImmutableArray<Guid> DiagnosticCandidateContextIds { get; init; } = [];

    /// <summary>Contexts whose file link may need recovery or an explicit choice.</summary>
    public ImmutableArray<Guid> RecoveryCandidateContextIds { get; init; } = [];

    public string? DiagnosticReason { get; init; }

    /// <summary>The file identity verdict that decided the outcome, when file evidence decided it.</summary>
    public FileIdentityPolicyDecision? DecisivePolicy { get; init; }

    /// <summary>How many saved Contexts the deciding evidence named, for diagnostics.</summary>
    public RuntimeCandidateSet? CandidateSet { get; init; }

    /// <summary>True when window matchers decided because no file evidence named a Context.</summary>
    public bool UsedLegacyFallback { get; init; }

    internal static RuntimeContextResolutionResult ResolvedTo(
        Guid contextId,
        string reason,
        FileIdentityPolicyDecision? policy = null) => new()
    {
        Kind = RuntimeContextResolutionKind.Resolved,
        ResolvedContextId = contextId,
        CanAttach = true,
        CanActivate = true,
        DiagnosticCandidateContextIds = [contextId],
        DiagnosticReason = reason,
        DecisivePolicy = policy,
    };
}

/// <summary>
/// Decides which saved Context the current work belongs to. File evidence decides first
/// (same native file id, else same normalized path); without it all required window matchers
/// (process executable and normalized window title, case-insensitive) must match.
/// </summary>
public static class RuntimeContextResolver
{
    public static RuntimeContextResolutionResult Resolve(
        WindowContextCandidate? candidate,
        FileIdentitySnapshot? fileObservation,
        IEnumerable<RuntimeContextCandidate> runtimeCandidates)
    {
        ArgumentNullException.ThrowIfNull(runtimeCandidates);
        // The candidates are materialized once because they are walked by the evidence loop, the
        // window matching and the final recovery list.
        RuntimeContextCandidate[] candidates = runtimeCandidates.ToArray();

        // Only a failure of both the native id and the path stops resolution, and it returns
        // before window matching. A failed file read therefore never falls back to window titles.
        // When just one of them failed, evaluation still goes ahead.
        if (fileObservation is not null
            && fileObservation.Identity.NativeFileId.State == FileEvidenceState.Failed
            && fileObservation.Identity.NormalizedPath.State == FileEvidenceState.Failed)
            return new RuntimeContextResolutionResult
            {
                Kind = RuntimeContextResolutionKind.EvaluationFailed,
                DiagnosticReason = "File identity evidence could not be acquired.",
            };

        var fileMatches = new List<(Guid Id, FileIdentityPolicyDecision Decision)>();
        var identityConflicts = new List<Guid>();
        var excluded = new HashSet<Guid>();
        foreach (var runtime in candidates)
        {
            // A Context without stored evidence can never match by file, but it can still match by
            // window.
            if (runtime.FileEvidence is null || fileObservation is null)
                continue;
            var decision = FileIdentityPolicyEvaluator.Evaluate(runtime.FileEvidence, fileObservation);
            if (decision.Guidance == FileIdentityPolicyGuidance.Accept)
                fileMatches.Add((runtime.ContextId, decision));
            else if (decision.Classification == FileIdentityPolicyClassification.LikelyChanged)
                identityConflicts.Add(runtime.ContextId);
            // Exclusion is tracked apart from identity conflicts. Any rejected decision that
            // reports an identity mismatch keeps that Context out of window matching, so it cannot
            // be picked by its title alone.
            if (decision.Guidance != FileIdentityPolicyGuidance.Accept && decision.HasIdentityMismatch)
                excluded.Add(runtime.ContextId);
        }

        // Window matches are computed even when file evidence decides, because they are needed to
        // detect ConflictingEvidence.
        Guid[] windowMatches = candidate is null
            ? []
            : candidates.Where(runtime => !excluded.Contains(runtime.ContextId)
                    && MatchesWindow(runtime, candidate, fileObservation))
                .Select(runtime => runtime.ContextId)
                .ToArray();

        // More than one file match outranks every other outcome, window matches included.
        if (fileMatches.Count > 1)
            return new RuntimeContextResolutionResult
            {
                Kind = RuntimeContextResolutionKind.MultipleCurrentContexts,
                CandidateSet = RuntimeCandidateSet.Of(fileMatches.Count),
                DiagnosticCandidateContextIds = [.. fileMatches.Select(match => match.Id)],
                RecoveryCandidateContextIds = [.. fileMatches.Select(match => match.Id)],
                DiagnosticReason = $"{fileMatches.Count} saved Contexts hold evidence of this file.",
            };

        if (fileMatches.Count == 1)
        {
            var (fileContextId, decision) = fileMatches[0];
            // This is a conflict only when window matches exist and none of them is the file's
            // Context. If the window matches include the file's Context among others, it still
            // resolves to that Context.
            if (windowMatches.Length > 0 && !windowMatches.Contains(fileContextId))
                return new RuntimeContextResolutionResult
                {
                    Kind = RuntimeContextResolutionKind.ConflictingEvidence,
                    CandidateSet = new(RuntimeCandidateSetClassification.Conflicting),
                    DiagnosticCandidateContextIds = [fileContextId, .. windowMatches],
                    RecoveryCandidateContextIds = [fileContextId, .. windowMatches],
                    DiagnosticReason = "File evidence and window matchers name different Contexts.",
                    DecisivePolicy = decision,
                };
            return RuntimeContextResolutionResult.ResolvedTo(
                fileContextId,
                $"File identity matched ({decision.Classification}).",
                decision) with { CandidateSet = RuntimeCandidateSet.Of(1) };
        }

        // A changed identity blocks the window fallback entirely, even for Contexts that were not
        // excluded.
        if (identityConflicts.Count > 0)
            return new RuntimeContextResolutionResult
            {
                Kind = RuntimeContextResolutionKind.IdentityConflict,
                CandidateSet = RuntimeCandidateSet.Of(identityConflicts.Count),
                DiagnosticCandidateContextIds = [.. identityConflicts],
                RecoveryCandidateContextIds = [.. identityConflicts],
                DiagnosticReason = "The saved file path now holds another native file.",
            };

        // With no window, a new Context is never offered. The kind only records whether a file was
        // seen at all.
        if (candidate is null)
            return new RuntimeContextResolutionResult
            {
                Kind = fileObservation is null
                    ? RuntimeContextResolutionKind.InsufficientEvidence
                    : RuntimeContextResolutionKind.NoMatchingContext,
                DiagnosticReason = fileObservation is null
                    ? "No window or file was observed."
                    : "No saved Context holds evidence of this file.",
            };

        if (windowMatches.Length == 1)
            return RuntimeContextResolutionResult.ResolvedTo(windowMatches[0], "The required window matchers matched.") with
            {
                CandidateSet = RuntimeCandidateSet.Of(1),
                UsedLegacyFallback = true,
            };

        if (windowMatches.Length > 1)
            return new RuntimeContextResolutionResult
            {
                Kind = RuntimeContextResolutionKind.AmbiguousMatch,
                CandidateSet = RuntimeCandidateSet.Of(windowMatches.Length),
                UsedLegacyFallback = true,
                DiagnosticCandidateContextIds = [.. windowMatches],
                RecoveryCandidateContextIds = [.. windowMatches],
                DiagnosticReason = $"{windowMatches.Length} saved Contexts match the window.",
            };

        // The recovery candidates are the excluded Contexts whose windows would otherwise have
        // matched, so the user can relink one of them.
        return new RuntimeContextResolutionResult
        {
            Kind = RuntimeContextResolutionKind.NoMatchingContext,
            MayCreateNewContext = true,
            CandidateSet = RuntimeCandidateSet.Of(0),
            UsedLegacyFallback = true,
            RecoveryCandidateContextIds = [.. candidates
                .Where(runtime => excluded.Contains(runtime.ContextId)
                    && MatchesWindow(runtime, candidate, fileObservation))
                .Select(runtime => runtime.ContextId)],
            DiagnosticReason = "No saved Context matches the window.",
        };
    }

    /// <summary>True when the candidate has required matchers and all of them match.</summary>
    private static bool MatchesWindow(
        RuntimeContextCandidate runtime,
        WindowContextCandidate window,
        FileIdentitySnapshot? fileObservation)
    {
        // A Context with no required matchers never matches by window. A matcher kind the switch
        // does not handle yields null and fails the match.
        var required = runtime.Matchers.Where(matcher => matcher.IsRequired).ToArray();
        return required.Length > 0 && required.All(matcher => Equal(matcher.Value, matcher.Kind switch
        {
            MatcherKind.ProcessExecutable => window.ProcessExecutableName,
            MatcherKind.NormalizedWindowTitle => window.NormalizedWindowTitle,
            MatcherKind.FileLocator when fileObservation?.Identity.NormalizedPath.TryGetValue(out var path) == true
                => path,
            _ => null,
        }));
    }

    private static bool Equal(string expected, string? actual)
        => actual is not null && string.Equals(expected.Trim(), actual.Trim(), StringComparison.OrdinalIgnoreCase);
}
