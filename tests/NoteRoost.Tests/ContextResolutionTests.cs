using Roost.Core.FileIdentity;
using Roost.Core.Matching;
using Roost.Core.Models;

namespace NoteRoost.Tests;

public sealed class ContextResolutionTests
{
    /// <summary>
    /// Fresh ids on each run, so the tests compare ids with each other and never with fixed values.
    /// </summary>
    private static readonly Guid A = Guid.NewGuid();
    private static readonly Guid B = Guid.NewGuid();

    /// <summary>
    /// Only the path and the native file id vary. Volume 7 is used both as the serial and inside
    /// NativeFileId, and every other field is fixed, so two calls with the same path and id give
    /// equal snapshots (see the Assert.Equal on decoded evidence). A null id makes the native id
    /// Unavailable, which these tests treat as missing identity.
    /// </summary>
    internal static FileIdentitySnapshot File(string path, ulong? fileId)
    {
        const string detail = "test";
        return new FileIdentitySnapshot(
            new FileLocatorEvidence(
                FileEvidence<string>.Present(path),
                FileEvidence<string>.Present(@"C:\"),
                FileEvidence<ulong>.Present(7),
                fileId is { } id ? FileEvidence<NativeFileId>.Present(new NativeFileId(7, id)) : FileEvidence<NativeFileId>.Unavailable(detail)),
            new FileRecognitionMetadata(
                FileEvidence<string>.Present(Path.GetFileName(path)),
                FileEvidence<long>.Present(42),
                FileEvidence<DateTimeOffset>.Present(new DateTimeOffset(2024, 5, 1, 8, 30, 0, TimeSpan.Zero))),
            new FileAcquisitionMetadata(
                FileEvidence<string>.Present(path),
                FileEvidence<FileExistenceState>.Present(FileExistenceState.Exists),
                FileEvidence<string>.Present("NTFS"),
                FileEvidence<FileLocationKind>.Present(FileLocationKind.Local),
                new FileSystemCapabilities(
                    FileCapabilityState.Supported,
                    FileCapabilityState.Supported,
                    FileCapabilityState.Supported,
                    FileCapabilityState.Unsupported,
                    FileCapabilityState.Supported),
                DateTimeOffset.UnixEpoch));
    }

    /// <summary>
    /// Every candidate matches the same executable and differs only by its normalized title and
    /// optional stored file.
    /// </summary>
    private static RuntimeContextCandidate Context(Guid id, string title, FileIdentitySnapshot? file = null) =>
        new(id,
            [
                new ContextMatcher { ContextId = id, Kind = MatcherKind.ProcessExecutable, Value = "winword.exe" },
                new ContextMatcher { ContextId = id, Kind = MatcherKind.NormalizedWindowTitle, Value = title },
            ],
            file);

    /// <summary>
    /// The process name is upper case against the matcher's lower case, and the full title carries
    /// a " - Word" suffix. Matching still succeeds, so these comparisons ignore case.
    /// </summary>
    private static WindowContextCandidate Window(string title) => new("WINWORD.EXE", title + " - Word", title);

    [Fact]
    public void FileEvidenceDecidesFirst()
    {
        // Both Contexts match the window; the native id names A even though the file was renamed.
        var stored = File(@"C:\docs\plan.docx", 11);
        // Same native id 11 under a new name. B's title matcher also fits, yet A must win and the
        // move must be classified MoveOrRenameConfirmed.
        var moved = File(@"C:\docs\plan-final.docx", 11);
        RuntimeContextCandidate[] candidates = [Context(A, "plan", stored), Context(B, "plan")];

        var result = RuntimeContextResolver.Resolve(Window("plan"), moved, candidates);

        Assert.Equal(RuntimeContextResolutionKind.Resolved, result.Kind);
        Assert.Equal(A, result.ResolvedContextId);
        Assert.True(result.CanAttach && result.CanActivate);
        Assert.Equal(FileIdentityPolicyClassification.MoveOrRenameConfirmed, result.DecisivePolicy?.Classification);
    }

    [Fact]
    public void WindowMatchersResolveUniqueAmbiguousOrNone()
    {
        // "budget" and "BUDGET" both match a "budget" window, so that lookup is ambiguous with
        // exactly two candidate ids.
        RuntimeContextCandidate[] candidates = [Context(A, "plan"), Context(B, "budget"), Context(Guid.NewGuid(), "BUDGET")];

        var unique = RuntimeContextResolver.Resolve(Window("PLAN"), null, candidates);
        Assert.Equal((RuntimeContextResolutionKind.Resolved, A), (unique.Kind, unique.ResolvedContextId));

        var ambiguous = RuntimeContextResolver.Resolve(Window("budget"), null, candidates);
        Assert.Equal(RuntimeContextResolutionKind.AmbiguousMatch, ambiguous.Kind);
        Assert.False(ambiguous.CanAttach || ambiguous.MayCreateNewContext);
        Assert.Equal(2, ambiguous.DiagnosticCandidateContextIds.Length);
        Assert.Contains(B, ambiguous.DiagnosticCandidateContextIds);

        var none = RuntimeContextResolver.Resolve(Window("notes"), null, candidates);
        Assert.Equal(RuntimeContextResolutionKind.NoMatchingContext, none.Kind);
        Assert.True(none.MayCreateNewContext);
        // A file with no window never allows a new Context.
        Assert.False(RuntimeContextResolver.Resolve(null, File(@"C:\x.txt", 5), candidates).MayCreateNewContext);
    }

    [Fact]
    public void FileAndWindowNamingDifferentContextsIsAConflict()
    {
        var file = File(@"C:\docs\plan.docx", 11);
        // A's stored file matches while its title "old plan" does not, and B's title matches. The
        // expected result is a conflict listing A before B.
        RuntimeContextCandidate[] candidates = [Context(A, "old plan", file), Context(B, "plan")];

        var result = RuntimeContextResolver.Resolve(Window("plan"), file, candidates);

        Assert.Equal(RuntimeContextResolutionKind.ConflictingEvidence, result.Kind);
        Assert.False(result.CanAttach || result.MayCreateNewContext);
        Assert.Equal([A, B], result.DiagnosticCandidateContextIds.ToArray());
        Assert.True(ContextRecoveryPolicy.IsInteractive(result.Kind));
    }

    [Fact]
    public void RememberedChoiceResolvesOnlyTheSameFile()
    {
        RuntimeContextCandidate[] candidates = [Context(A, "plan"), Context(B, "plan")];
        var observed = File(@"C:\docs\plan.docx", 11);
        var ambiguous = RuntimeContextResolver.Resolve(Window("plan"), observed, candidates);
        Assert.Equal(RuntimeContextResolutionKind.AmbiguousMatch, ambiguous.Kind);

        var applied = ContextRecoveryPolicy.ApplyRememberedChoice(
            ambiguous, observed, [new RememberedContextMapping(B, File(@"C:\DOCS\PLAN.docx", 11))]);
        Assert.Equal((RuntimeContextResolutionKind.Resolved, B, true), (applied.Kind, applied.ResolvedContextId, applied.CanAttach));

        var otherFile = ContextRecoveryPolicy.ApplyRememberedChoice(
            ambiguous, observed, [new RememberedContextMapping(B, File(@"C:\docs\plan.docx", 12))]);
        Assert.Same(ambiguous, otherFile);
    }

    [Fact]
    public void ValidationRefusesAChoiceWhenTheFileChanged()
    {
        var observed = File(@"C:\docs\plan.docx", 11);
        RuntimeContextCandidate[] candidates = [Context(A, "plan"), Context(B, "plan")];
        var resolution = RuntimeContextResolver.Resolve(Window("plan"), observed, candidates);
        // The request records the evidence seen at choice time. Validating against a file with id
        // 99 must report EvidenceChanged.
        var request = new ContextRecoveryCommitRequest(
            Guid.NewGuid(), ContextRecoveryCommitKind.AttachSelected, ContextRecoverySelectionScope.Remember,
            Window("plan"), observed, resolution.Kind, candidates, B, false, resolution.RecoveryCandidateContextIds);

        Assert.True(ContextRecoveryPolicy.Validate(request, Window("plan"), observed, resolution, candidates).IsValid);

        var replaced = File(@"C:\docs\plan.docx", 99);
        var changed = ContextRecoveryPolicy.Validate(request, Window("plan"), replaced, resolution, candidates);
        Assert.False(changed.IsValid);
        Assert.Equal(ContextRecoveryValidationKind.EvidenceChanged, changed.Kind);
    }

    [Fact]
    public void CodecsRoundTripAndStayApart()
    {
        var evidence = File(@"C:\docs\plan.docx", 11);

        // Both codecs encode the same evidence. Neither may decode the other's link, and their
        // provider, kind and id must differ.
        var fileLink = ExternalContextFileEvidenceCodec.CreateLink(A, evidence);
        var manualLink = ManualContextResolutionCodec.Create(A, evidence);

        Assert.True(ExternalContextFileEvidenceCodec.TryDecode(fileLink, out var decoded));
        Assert.Equal(evidence, decoded);
        Assert.Equal(@"C:\docs\plan.docx", fileLink.ExternalPath);
        Assert.True(ManualContextResolutionCodec.TryDecode(manualLink, out var remembered));
        Assert.Equal(evidence, remembered);

        Assert.False(ManualContextResolutionCodec.IsManualResolution(fileLink));
        Assert.False(ExternalContextFileEvidenceCodec.IsFileEvidenceLink(manualLink));
        Assert.False(ManualContextResolutionCodec.TryDecode(fileLink, out _));
        Assert.NotEqual(
            (fileLink.Provider, fileLink.ExternalKind, fileLink.ExternalId),
            (manualLink.Provider, manualLink.ExternalKind, manualLink.ExternalId));
    }
    [Fact]
    public void SessionChoiceAppliesUndoablyUntilAnotherContextResolvesOnItsOwn()
    {
        var observed = File(@"C:\docs\plan.docx", 11);
        RuntimeContextCandidate[] candidates = [Context(A, "plan"), Context(B, "plan")];
        var ambiguous = RuntimeContextResolver.Resolve(Window("plan"), observed, candidates);
        // An ambiguous result stays RecoveryRequired until a session choice is applied.
        Assert.Equal(CurrentWorkKind.RecoveryRequired, CurrentWorkClassifier.Classify(ambiguous));
        var request = new ContextRecoveryCommitRequest(
            Guid.NewGuid(), ContextRecoveryCommitKind.AttachSelected, ContextRecoverySelectionScope.Session,
            Window("plan"), observed, ambiguous.Kind, candidates, B, false, ambiguous.RecoveryCandidateContextIds);

        // A session choice is only made for the window the request was made in; another title
        // gives null.
        Assert.Null(ContextRecoveryPolicy.CreateSessionResolution(request, Window("budget"), observed, ambiguous, candidates));
        var session = ContextRecoveryPolicy.CreateSessionResolution(request, Window("plan"), observed, ambiguous, candidates)!;

        Assert.True(ContextRecoveryPolicy.TryApplySessionResolution(ambiguous, session, Window("plan"), observed, candidates, out var applied));
        // The applied choice is ConditionallyResolved rather than Resolved, yet it still counts as
        // attached work.
        Assert.Equal((RuntimeContextResolutionKind.ConditionallyResolved, B, true), (applied.Kind, applied.ResolvedContextId, applied.CanActivate));
        Assert.Equal(CurrentWorkKind.AttachedWork, CurrentWorkClassifier.Classify(applied));

        // Another file in the same window, or A now holding this file's evidence, ends the choice.
        Assert.False(ContextRecoveryPolicy.TryApplySessionResolution(ambiguous, session, Window("plan"), File(@"C:\docs\plan.docx", 12), candidates, out _));
        // A now holds the observed file's evidence and resolves on its own, which ends B's session
        // choice.
        RuntimeContextCandidate[] relinked = [Context(A, "plan", observed), Context(B, "other")];
        var resolved = RuntimeContextResolver.Resolve(Window("plan"), observed, relinked);
        Assert.False(ContextRecoveryPolicy.TryApplySessionResolution(resolved, session, Window("plan"), observed, relinked, out _));
    }

    [Fact]
    public void TemporaryResolutionsEndWithTheirTarget()
    {
        var registry = new TemporaryTargetResolutionRegistry();
        var process = new TargetProcessInstance(40, DateTimeOffset.UnixEpoch);
        var observed = File(@"C:\docs\plan.docx", 11);
        // A key from a file with a native id is identity-backed, a title-only key is not, and a
        // file without a native id gives no key at all.
        var fileKey = TemporaryTargetKey.Create(process, 100, Window("plan"), observed)!;
        var titleKey = TemporaryTargetKey.Create(process, 200, Window("notes"), null)!;
        Assert.True(fileKey.IsIdentityBacked && !titleKey.IsIdentityBacked);
        Assert.Null(TemporaryTargetKey.Create(process, 100, Window("plan"), File(@"C:\docs\plan.docx", null)));
        registry.Set(fileKey, new ContextSessionResolution(A, Window("plan"), observed, false), 100, DateTimeOffset.UtcNow);
        registry.Set(titleKey, new ContextSessionResolution(B, Window("notes"), null, false), 200, DateTimeOffset.UtcNow);

        // The renamed file in another window of the same process is the same target; another file is not.
        Assert.True(registry.TryGet(process, 300, Window("plan-final"), File(@"C:\docs\plan-final.docx", 11), out var found));
        Assert.Equal(A, found.Resolution.ContextId);
        Assert.False(registry.TryGet(process, 100, Window("plan"), File(@"C:\docs\plan.docx", 12), out _));
        // The same process id with another start time counts as a different process.
        Assert.False(registry.TryGet(process with { StartedUtc = DateTimeOffset.UtcNow }, 200, Window("notes"), null, out _));

        var changed = registry.InvalidateChangedIdentity(fileKey, File(@"C:\docs\plan.docx", 12));
        Assert.Equal(TemporaryResolutionPruneReason.IdentityChanged, Assert.Single(changed).Reason);
        // The same title keeps the title-only entry; a different title supersedes it.
        Assert.Empty(registry.InvalidateSupersededLegacyTargets(process, 200, "notes"));
        Assert.Equal(TemporaryResolutionPruneReason.Superseded, Assert.Single(registry.InvalidateSupersededLegacyTargets(process, 200, "other tab")).Reason);

        // Re-added because the supersede check above removed it. A probe that reports the same
        // instance keeps the entry; a null report prunes it, leaving the registry empty.
        registry.Set(titleKey, new ContextSessionResolution(B, Window("notes"), null, false), 200, DateTimeOffset.UtcNow);
        Assert.Empty(registry.PruneEndedTargets(new Probe(process)));
        Assert.Equal(TemporaryResolutionPruneReason.TargetEnded, Assert.Single(registry.PruneEndedTargets(new Probe(null))).Reason);
        Assert.Equal(0, registry.Count);
    }

    /// <summary>
    /// Reports the given instance for any process id.
    /// </summary>
    private sealed class Probe(TargetProcessInstance? running) : ITargetLivenessProbe
    {
        public TargetProcessInstance? ResolveProcessInstance(int processId) => running;
    }
}
