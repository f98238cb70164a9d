/*
 * Defines the result and outcome records for moving a Note to another Context and for saving a
 * remembered resolution, plus two InvalidOperationException subclasses that keep the data behind a
 * refused attachment on properties that callers can inspect.
 */
using Roost.Core.FileIdentity;
using Roost.Core.Matching;
using Roost.Core.Models;
using Roost.Data;

namespace Roost.Data.Services;

public sealed record NoteContextMoveResult(
    RoostNote Note,
    Guid? PreviousContextId,
    RoostContext Context,
    IReadOnlyList<ContextMatcher> Matchers);

public sealed record RememberedResolutionPersistenceOutcome(
    AttachmentPersistenceStatus Status,
    RuntimeContextResolutionResult Resolution,
    RememberedResolutionChange? Change = null,
    string? Reason = null)
{
    /// <summary>
    /// Succeeded needs both a Saved status and a non-null Change, so a Saved outcome with no Change
    /// still reports false.
    /// </summary>
    public bool Succeeded => Status == AttachmentPersistenceStatus.Saved && Change is not null;
}

public sealed class UnsafeContextResolutionException : InvalidOperationException
{
    /// <summary>
    /// The message shows only resolution.Kind, while the full resolution stays available through
    /// Resolution.
    /// </summary>
    public UnsafeContextResolutionException(RuntimeContextResolutionResult resolution)
        : base($"Context resolution '{resolution.Kind}' does not permit attachment.")
    {
        Resolution = resolution;
    }

    public RuntimeContextResolutionResult Resolution { get; }
}

public sealed class AmbiguousContextMatchException : InvalidOperationException
{
    /// <summary>
    /// The message gives the number of matching ids, so two ids read "2 saved Contexts match…".
    /// </summary>
    public AmbiguousContextMatchException(
        WindowContextCandidate candidate,
        IReadOnlyList<Guid> matchingContextIds)
        : base($"{matchingContextIds.Count} saved Contexts match the accepted process and title. "
            + "ClingNote refused to choose one.")
    {
        Candidate = candidate;
        MatchingContextIds = matchingContextIds;
    }

    public WindowContextCandidate Candidate { get; }

    public IReadOnlyList<Guid> MatchingContextIds { get; }
}
