/*
 * Groups nine nullable flags, one per formatting indicator from bold to link.
 */
namespace NoteRoost.Views;

public sealed record FormattingIndicatorSnapshot(
    bool? Bold,
    bool? Italic,
    bool? Underline,
    bool? Strikethrough,
    bool? Bullets,
    bool? Numbering,
    bool? Checklist,
    bool? Highlight,
    bool? Link);
