namespace Roost.Core.Models;

/// <summary>
/// A piece of work in another program (an application window or a file) that notes attach to.
/// </summary>
public sealed class RoostContext
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string DisplayName { get; set; } = string.Empty;
    /// <summary>
    /// ExternalFile marks a context tied to a file. Its identity is held in ExternalContextLink
    /// rows.
    /// </summary>
    public ContextKind Kind { get; set; }
    public DateTimeOffset CreatedUtc { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedUtc { get; set; } = DateTimeOffset.UtcNow;
}

public enum ContextKind
{
    Generic = 0,
    ExternalFile = 1
}

/// <summary>
/// A rule that recognises a context's window.
/// </summary>
public sealed class ContextMatcher
{
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>
    /// The RoostContext.Id this rule belongs to.
    /// </summary>
    public Guid ContextId { get; set; }
    public MatcherKind Kind { get; set; }
    /// <summary>
    /// Read according to Kind: an executable, a normalised title or a file locator.
    /// </summary>
    public string Value { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to true for a new matcher.
    /// </summary>
    public bool IsRequired { get; set; } = true;
    public DateTimeOffset CreatedUtc { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedUtc { get; set; } = DateTimeOffset.UtcNow;
}

public enum MatcherKind
{
    ProcessExecutable = 0,
    NormalizedWindowTitle = 1,
    FileLocator = 2
}

/// <summary>
/// Links a context to an identity outside NoteRoost, such as a file's identity evidence.
/// </summary>
public sealed class ExternalContextLink
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid ContextId { get; set; }
    public string Provider { get; set; } = string.Empty;
    public string ExternalKind { get; set; } = string.Empty;
    /// <summary>
    /// Provider, ExternalKind and ExternalId together name the outside identity.
    /// </summary>
    public string ExternalId { get; set; } = string.Empty;
    public string? ExternalPath { get; set; }
    /// <summary>
    /// The version of IdentityEvidenceJson's format. Null when no evidence is stored.
    /// </summary>
    public int? IdentityEvidenceVersion { get; set; }
    public string? IdentityEvidenceJson { get; set; }
    public DateTimeOffset? LastVerifiedUtc { get; set; }
    public string? LastResolutionKind { get; set; }
    public string? LastResolutionReason { get; set; }
    public DateTimeOffset? LastRelinkUtc { get; set; }
    public bool LastRelinkWasForced { get; set; }
    public DateTimeOffset CreatedUtc { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedUtc { get; set; } = DateTimeOffset.UtcNow;
}

/// <summary>
/// The note last used on its own in a context (null context = General).
/// </summary>
public sealed class LastUsedStandaloneNote
{
    /// <summary>
    /// One entry per context value. Null is the General context.
    /// </summary>
    public Guid? ContextId { get; set; }
    public Guid NoteId { get; set; }
    public DateTimeOffset UpdatedUtc { get; set; } = DateTimeOffset.UtcNow;
}
