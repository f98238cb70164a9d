/*
 * Holds diagnostic snapshots as a tree of immutable records: a report keeps phases in the order
 * Add receives them, each phase lists element snapshots, and each property snapshot carries
 * effective, local and source strings.
 */
using System.Windows.Controls;
using System.Windows.Documents;

namespace NoteRoost.Services;

public sealed record RichPasteValueSnapshot(string Effective, string Local, string Source);

public sealed record RichPasteElementSnapshot(
    string Label,
    string Text,
    string SemanticStyle,
    RichPasteValueSnapshot ParagraphFontSize,
    RichPasteValueSnapshot ParagraphFontWeight,
    RichPasteValueSnapshot ParagraphFontFamily,
    RichPasteValueSnapshot ParagraphBackground,
    RichPasteValueSnapshot RunFontSize,
    RichPasteValueSnapshot RunFontWeight,
    RichPasteValueSnapshot RunFontStyle,
    RichPasteValueSnapshot RunTextDecorations,
    RichPasteValueSnapshot RunFontFamily,
    RichPasteValueSnapshot RunBackground,
    bool IsHyperlink);

public sealed record RichPastePhaseSnapshot(string Phase, IReadOnlyList<RichPasteElementSnapshot> Elements);

/// <summary>
/// Diagnostic-only report of snapshots captured during a Rich Paste conversion.
/// </summary>
public sealed class RichPasteDiagnosticReport
{
    /// <summary>
    /// A weak reference does not keep the editor alive; readers must call TryGetTarget and handle a
    /// collected editor.
    /// </summary>
    internal WeakReference<RichTextBox> Editor { get; set; }

    private readonly List<RichPastePhaseSnapshot> _snapshots = new();
    /// <summary>
    /// Callers get the live list through a read-only type, so later Add calls show up in it.
    /// </summary>
    public IReadOnlyList<RichPastePhaseSnapshot> Snapshots => _snapshots;

    internal List<DiagnosticProbe> Probes { get; } = new();

    /// <summary>
    /// Nothing is deduplicated; the same phase name can be recorded more than once.
    /// </summary>
    internal void Add(RichPastePhaseSnapshot snapshot) => _snapshots.Add(snapshot);
}
