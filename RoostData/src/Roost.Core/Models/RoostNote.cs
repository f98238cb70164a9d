namespace Roost.Core.Models;

/// <summary>
/// A note: its text, rich content, owning context and lifecycle.
/// </summary>
public sealed class RoostNote
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid? ContextId { get; set; }
    public string? Title { get; set; }
    public string Text { get; set; } = string.Empty;
    public bool WasOpen { get; set; }
    public int? SortOrder { get; set; }
    public bool AlwaysOnTop { get; set; }
    /// <summary>
    /// A new note defaults to PlainText storage while NoteFormat defaults to Richer. The two are
    /// set independently.
    /// </summary>
    public NoteContentFormat ContentFormat { get; set; }
    /// <summary>
    /// Null when nothing formatted is stored.
    /// </summary>
    public string? FormattedContent { get; set; }
    public NoteFormatMode NoteFormat { get; set; }
    public string? ExternalFilePath { get; set; }
    public string? ExternalFileFingerprint { get; set; }
    /// <summary>
    /// True for a new note.
    /// </summary>
    public bool AutoShowWithContext { get; set; } = true;
    /// <summary>
    /// Defaults to Active (0). ArchivedUtc and TrashedUtc are nullable and unset on a new note.
    /// </summary>
    public NoteLifecycleState LifecycleState { get; set; }
    public DateTimeOffset? ArchivedUtc { get; set; }
    public DateTimeOffset? TrashedUtc { get; set; }
    public DateTimeOffset CreatedUtc { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedUtc { get; set; } = DateTimeOffset.UtcNow;
}

/// <summary>Storage form of a note's content (RoostNotes.ContentFormat).</summary>
public enum NoteContentFormat
{
    PlainText = 0,
    RoostRichText = 1
}

/// <summary>The editing format a note is shown in (RoostNotes.NoteFormat).</summary>
public enum NoteFormatMode
{
    Richer = 0,
    Markdown = 1,
    PlainText = 2
}

/// <summary>Where a note lives in its lifecycle (RoostNotes.LifecycleState).</summary>
public enum NoteLifecycleState
{
    Active = 0,
    Archived = 1,
    Trash = 2
}
