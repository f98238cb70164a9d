/*
 * Holds private, immutable records that carry file-link health, remembered context and undo state,
 * and resolved window targets inside the coordinator, plus a key whose comparer matches executable
 * names ignoring case but titles exactly.
 */
using System.Runtime.CompilerServices;
using NoteRoost.ViewModels;
using Roost.Core.Models;
using Roost.Core.FileIdentity;

namespace NoteRoost.Services;

public sealed partial class NoteRoostApplicationCoordinator : IAsyncDisposable
{
    private sealed record FileLinkHealthSnapshot(
        DateTimeOffset? LastVerifiedUtc,
        RuntimeContextResolutionKind? LastResolutionKind,
        string? LastResolutionReason);

    private sealed record RememberedContextState(
        ExternalContextLink Link,
        FileIdentitySnapshot Evidence);

    private sealed record RememberedUndoState(
        Guid ContextId,
        ExternalContextLink RestoreLink);

    private sealed record ResolvedWindowTarget(
        FileIdentitySnapshot FileObservation,
        RuntimeContextResolutionResult Resolution,
        RuntimeContextResolutionResult BaseResolution,
        ContextRecoveryCommitRequest? AppliedSessionChoice);

    /// <summary>
    /// Default record equality compares both fields case-sensitively, so collections keyed by this
    /// need LegacyMatcherKeyComparer.Instance.
    /// </summary>
    private readonly record struct LegacyMatcherKey(
        string ProcessExecutableName,
        string NormalizedWindowTitle);

    private sealed class LegacyMatcherKeyComparer : IEqualityComparer<LegacyMatcherKey>
    {
        public static LegacyMatcherKeyComparer Instance { get; } = new();

        /// <summary>
        /// For example, "Notepad.exe"/"Doc" equals "notepad.exe"/"Doc" but not "notepad.exe"/"doc".
        /// </summary>
        public bool Equals(LegacyMatcherKey left, LegacyMatcherKey right)
            => string.Equals(
                   left.ProcessExecutableName,
                   right.ProcessExecutableName,
                   StringComparison.OrdinalIgnoreCase)
               && string.Equals(
                   left.NormalizedWindowTitle,
                   right.NormalizedWindowTitle,
                   StringComparison.Ordinal);

        /// <summary>
        /// Hashing each field with the comparer its Equals uses keeps equal keys in one bucket, and
        /// StringComparer.GetHashCode throws on null fields.
        /// </summary>
        public int GetHashCode(LegacyMatcherKey value)
            => HashCode.Combine(
                StringComparer.OrdinalIgnoreCase.GetHashCode(value.ProcessExecutableName),
                StringComparer.Ordinal.GetHashCode(value.NormalizedWindowTitle));
    }
}
