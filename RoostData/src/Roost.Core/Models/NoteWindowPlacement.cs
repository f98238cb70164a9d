/*
 * Holds a note's saved window bounds and its presentation settings, along with the enums and
 * style-id helper they use. A new placement is a 320×280 window at (120, 120). ForNote sets only
 * the note id, so a note's display settings start from the defaults below: floating mode, no
 * anchor, offsets of 16 and the neutral style. Normalize turns null or whitespace into "neutral"
 * and otherwise trims and lower-cases the id, so " Dark " is stored as "dark".
 */
namespace Roost.Core.Models;

/// <summary>
/// Persisted bounds of a note's floating window.
/// </summary>
public sealed class NoteWindowPlacement
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid NoteId { get; set; }
    public double Left { get; set; } = 120;
    public double Top { get; set; } = 120;
    public double Width { get; set; } = 320;
    public double Height { get; set; } = 280;
    public string? MonitorDeviceName { get; set; }
    public bool WasOpen { get; set; }
    public DateTimeOffset CreatedUtc { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedUtc { get; set; } = DateTimeOffset.UtcNow;
}

/// <summary>
/// Per-note presentation settings (NoteDisplaySettings table).
/// </summary>
public sealed class NoteDisplaySettings
{
    public Guid NoteId { get; set; }
    public NotePresentationMode PresentationMode { get; set; }
    public ScreenAnchor ScreenAnchor { get; set; }
    public double HorizontalAnchorOffset { get; set; } = 16;
    public double VerticalAnchorOffset { get; set; } = 16;
    public bool LockPosition { get; set; }
    public bool Collapsed { get; set; }
    public bool IsPinnedToDesktop { get; set; }
    /// <summary>
    /// Starts as Neutral, which Normalize leaves as it is.
    /// </summary>
    public string VisualStyleId { get; set; } = NoteVisualStyleIds.Neutral;
    public NoteSpellcheckMode SpellcheckMode { get; set; }
    public DateTimeOffset CreatedUtc { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedUtc { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>The default settings of a new note.</summary>
    public static NoteDisplaySettings ForNote(RoostNote note) => new() { NoteId = note.Id };
}

public enum NotePresentationMode
{
    Floating = 0,
    ScreenPinned = 1,
    Docked = 2
}

public enum ScreenAnchor
{
    None = 0,
    TopLeft = 1,
    TopRight = 2,
    BottomLeft = 3,
    BottomRight = 4
}

public enum NoteSpellcheckMode
{
    Auto = 0,
    Off = 1,
    WholeNote = 2
}

/// <summary>Known note visual styles.</summary>
public static class NoteVisualStyleIds
{
    /// <summary>
    /// Both the default VisualStyleId and what Normalize returns for null, empty or whitespace
    /// input.
    /// </summary>
    public const string Neutral = "neutral";

    /// <summary>The stored form of a style id: trimmed and lower case; <see cref="Neutral"/> when empty.</summary>
    public static string Normalize(string? styleId)
        => string.IsNullOrWhiteSpace(styleId) ? Neutral : styleId.Trim().ToLowerInvariant();
}
