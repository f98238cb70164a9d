namespace Roost.Core.FileIdentity;

public enum FileEvidenceComparisonState
{
    Unknown = 0,
    Match = 1,
    Mismatch = 2
}

public enum FileEvidenceField
{
    NativeFileId = 0,
    NormalizedPath = 1,
    Size = 2,
    LastWriteUtc = 3
}

public enum FileIdentityPolicyClassification
{
    /// <summary>Same native file at the same path.</summary>
    SameFile = 0,
    /// <summary>Same native file at another path.</summary>
    MoveOrRenameConfirmed = 1,
    /// <summary>No native ids to compare; the normalized paths agree.</summary>
    SamePath = 2,
    /// <summary>Another native file at the stored path (e.g. replaced by a save).</summary>
    LikelyChanged = 3,
    /// <summary>Another native file at another path.</summary>
    ExplicitMismatch = 4,
    /// <summary>Another path with another file type.</summary>
    UnrelatedDocumentType = 5,
    /// <summary>Too little comparable evidence.</summary>
    Unverifiable = 6
}

public enum FileIdentityPolicyGuidance
{
    Accept = 0,
    ConfirmationRequired = 1,
    Reject = 2
}

/// <summary>How each identity field of a stored and an observed snapshot compare.</summary>
public sealed record FileEvidenceComparison(
    FileEvidenceComparisonState NativeFileId,
    FileEvidenceComparisonState NormalizedPath,
    FileEvidenceComparisonState Size,
    FileEvidenceComparisonState LastWriteUtc);

public sealed record FileEvidenceFact(FileEvidenceField Field, FileEvidenceComparisonState State);

/// <summary>The verdict on whether an observed file is the stored one.</summary>
public sealed record FileIdentityPolicyDecision(
    FileIdentityPolicyGuidance Guidance,
    FileIdentityPolicyClassification Classification,
    FileEvidenceComparison Comparison)
{
    /// <summary>
    /// Facts keep a fixed order: native id, path, size, last write.
    /// </summary>
    public IReadOnlyList<FileEvidenceFact> SupportingEvidence => Facts(FileEvidenceComparisonState.Match);

    public IReadOnlyList<FileEvidenceFact> ConflictingEvidence => Facts(FileEvidenceComparisonState.Mismatch);

    /// <summary>True when the native id or the path says these are different files.</summary>
    internal bool HasIdentityMismatch => Comparison.NativeFileId == FileEvidenceComparisonState.Mismatch
        || Comparison.NormalizedPath == FileEvidenceComparisonState.Mismatch;

    private FileEvidenceFact[] Facts(FileEvidenceComparisonState state) =>
        new[]
        {
            new FileEvidenceFact(FileEvidenceField.NativeFileId, Comparison.NativeFileId),
            new FileEvidenceFact(FileEvidenceField.NormalizedPath, Comparison.NormalizedPath),
            new FileEvidenceFact(FileEvidenceField.Size, Comparison.Size),
            new FileEvidenceFact(FileEvidenceField.LastWriteUtc, Comparison.LastWriteUtc),
        }.Where(fact => fact.State == state).ToArray();
}

/// <summary>
/// Compares stored file evidence with an observation. The native file id decides when both sides
/// have one; otherwise only an equal normalized path (case-insensitive) is accepted.
/// </summary>
public static class FileIdentityPolicyEvaluator
{
    public static FileIdentityPolicyDecision Evaluate(FileIdentitySnapshot stored, FileIdentitySnapshot? observed)
    {
        ArgumentNullException.ThrowIfNull(stored);
        // Size and last write are compared for the reported facts only; the verdict uses just the
        // native id and path. A null observation makes every field Unknown, which ends in
        // Reject/Unverifiable.
        var comparison = new FileEvidenceComparison(
            Compare(stored.Identity.NativeFileId, observed?.Identity.NativeFileId, EqualityComparer<NativeFileId>.Default),
            Compare(stored.Identity.NormalizedPath, observed?.Identity.NormalizedPath, StringComparer.OrdinalIgnoreCase),
            Compare(stored.Recognition.Size, observed?.Recognition.Size, EqualityComparer<long>.Default),
            Compare(stored.Recognition.LastWriteUtc, observed?.Recognition.LastWriteUtc, EqualityComparer<DateTimeOffset>.Default));

        // Arm order matters: the native id decides first, and a path match alone is accepted only
        // when no native id can be compared. Examples: id Match with path Mismatch gives
        // Accept/MoveOrRenameConfirmed. Id Mismatch with path Match gives ConfirmationRequired.
        // Any path Mismatch between .docx and .txt gives UnrelatedDocumentType, even with an id
        // Mismatch. Id Unknown with paths of the same extension gives Unverifiable. A path
        // Mismatch implies observed is non-null, which the ! relies on.
        var (guidance, classification) = (comparison.NativeFileId, comparison.NormalizedPath) switch
        {
            (FileEvidenceComparisonState.Match, FileEvidenceComparisonState.Match) =>
                (FileIdentityPolicyGuidance.Accept, FileIdentityPolicyClassification.SameFile),
            (FileEvidenceComparisonState.Match, _) =>
                (FileIdentityPolicyGuidance.Accept, FileIdentityPolicyClassification.MoveOrRenameConfirmed),
            (FileEvidenceComparisonState.Mismatch, FileEvidenceComparisonState.Match) =>
                (FileIdentityPolicyGuidance.ConfirmationRequired, FileIdentityPolicyClassification.LikelyChanged),
            (FileEvidenceComparisonState.Unknown, FileEvidenceComparisonState.Match) =>
                (FileIdentityPolicyGuidance.Accept, FileIdentityPolicyClassification.SamePath),
            (_, FileEvidenceComparisonState.Mismatch) when !SameExtension(stored, observed!) =>
                (FileIdentityPolicyGuidance.Reject, FileIdentityPolicyClassification.UnrelatedDocumentType),
            (FileEvidenceComparisonState.Mismatch, _) =>
                (FileIdentityPolicyGuidance.Reject, FileIdentityPolicyClassification.ExplicitMismatch),
            _ => (FileIdentityPolicyGuidance.Reject, FileIdentityPolicyClassification.Unverifiable),
        };
        return new FileIdentityPolicyDecision(guidance, classification, comparison);
    }

    private static FileEvidenceComparisonState Compare<T>(
        FileEvidence<T> stored,
        FileEvidence<T>? observed,
        IEqualityComparer<T> comparer)
    {
        // Evidence missing on either side is Unknown, never Mismatch, so absence alone cannot
        // count as a different file.
        if (!stored.TryGetValue(out var left) || observed is null || !observed.TryGetValue(out var right))
            return FileEvidenceComparisonState.Unknown;
        return comparer.Equals(left, right) ? FileEvidenceComparisonState.Match : FileEvidenceComparisonState.Mismatch;
    }

    /// <summary>
    /// Two paths without extensions count as the same type.
    /// </summary>
    private static bool SameExtension(FileIdentitySnapshot stored, FileIdentitySnapshot observed)
        => stored.Identity.NormalizedPath.TryGetValue(out var left)
            && observed.Identity.NormalizedPath.TryGetValue(out var right)
            && string.Equals(Path.GetExtension(left), Path.GetExtension(right), StringComparison.OrdinalIgnoreCase);
}
