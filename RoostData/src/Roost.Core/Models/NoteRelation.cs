namespace Roost.Core.Models;

/// <summary>
/// A subnote owned by a parent note (NoteRelations table).
/// </summary>
public sealed class NoteRelation
{
    public Guid ParentNoteId { get; set; }
    public Guid ChildNoteId { get; set; }
    /// <summary>
    /// Defaults to the time the object is built, not to when it is saved.
    /// </summary>
    public int SortOrder { get; set; }
    public DateTimeOffset CreatedUtc { get; set; } = DateTimeOffset.UtcNow;
}

/// <summary>
/// A saved earlier version of a note.
/// </summary>
public sealed class NoteVersion
{
    /// <summary>
    /// Each new instance gets a fresh id unless Id is set.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid NoteId { get; set; }
    public NoteVersionReason Reason { get; set; }
    public string? Label { get; set; }
    public NoteContentFormat ContentFormat { get; set; }
    public string TextProjection { get; set; } = string.Empty;
    public string? FormattedContent { get; set; }
    public DateTimeOffset CreatedUtc { get; set; } = DateTimeOffset.UtcNow;
}

/// <summary>
/// Members carry explicit values, so reordering or inserting members leaves the numbers of existing
/// ones unchanged.
/// </summary>
public enum NoteVersionReason
{
    Manual = 0,
    BeforeReplace = 1,
    BeforeRestore = 2,
    BeforeDestructiveEdit = 3,
    BeforeLargePaste = 4,
    BeforeEmbeddedConversion = 5,
    SessionSnapshot = 6,
    BeforeEditingSession = 7
}

/// <summary>
/// An unsaved copy of a note kept while it is edited, for recovery after a crash.
/// </summary>
public sealed class NoteRecovery
{
    public Guid NoteId { get; set; }
    public NoteContentFormat ContentFormat { get; set; }
    /// <summary>
    /// Starts as the empty string rather than null; only FormattedContent is nullable.
    /// </summary>
    public string TextProjection { get; set; } = string.Empty;
    public string? FormattedContent { get; set; }
    public DateTimeOffset UpdatedUtc { get; set; } = DateTimeOffset.UtcNow;
}

/// <summary>
/// A file (image or attachment) stored under the data folder's assets.
/// </summary>
public sealed class ManagedAsset
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Hash { get; set; } = string.Empty;
    public string MimeType { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public string StoredPath { get; set; } = string.Empty;
    public string? SourcePath { get; set; }
    public long SizeBytes { get; set; }
    public int? Width { get; set; }
    public int? Height { get; set; }
    public DateTimeOffset CreatedUtc { get; set; } = DateTimeOffset.UtcNow;
}
