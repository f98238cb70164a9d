/*
 * Supplies Begin, Capture and Complete hooks around pasting into a RichTextBox; each is marked
 * Conditional("DEBUG"), so the compiler drops every call site in builds without the DEBUG symbol.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Controls;
using System.Windows.Documents;

namespace NoteRoost.Services;

internal sealed record DiagnosticProbe(string Label, string ParagraphText, string RunText);

public static class RichPasteDiagnostics
{
    /// <summary>
    /// Readable by any caller but settable only inside this class.
    /// </summary>
    public static RichPasteDiagnosticReport? LastReport { get; private set; }

    [Conditional("DEBUG")]
    public static void Begin(RichTextBox editor, FlowDocument source)
    {
    }

    [Conditional("DEBUG")]
    public static void Capture(RichTextBox editor, string phase)
    {
    }

    [Conditional("DEBUG")]
    public static void Complete(RichTextBox editor, string phase)
    {
    }
}
