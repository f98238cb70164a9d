/*
 * Works out on, off or mixed states for a WPF rich text selection, where null means mixed.
 * Character formats come from TextRange.GetPropertyValue, which returns UnsetValue when the range
 * mixes values. List, checklist and link states compare only the paragraphs or elements at the
 * start and end of the selection. A separate policy decides which refresh causes trigger a
 * re-read.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using NoteRoost.Services;

namespace NoteRoost.Views;

public static class FormattingIndicatorRefreshPolicy
{
    public static bool ShouldRefresh(FormattingRefreshCause cause)
    {
        // Any other FormattingRefreshCause returns false.
        return cause is FormattingRefreshCause.SelectionChanged or FormattingRefreshCause.Edit or FormattingRefreshCause.Mode or FormattingRefreshCause.Activation;
    }
}

public static class FormattingIndicatorPolicy
{
    public static FormattingIndicatorSnapshot Read(TextRange selection)
    {
        bool? bold = ReadUniformProperty(selection, TextElement.FontWeightProperty, value => value is FontWeight weight && weight == FontWeights.Bold);
        bool? italic = ReadUniformProperty(selection, TextElement.FontStyleProperty, value => value is FontStyle style && style == FontStyles.Italic);
        // Underline and strikethrough both read TextDecorations, so mixed decorations make both
        // null, while uniform decorations report each kind separately.
        bool? underline = ReadUniformProperty(selection, Inline.TextDecorationsProperty, value =>
        {
            return value is TextDecorationCollection decorations && decorations.Any(decoration => decoration.Location == TextDecorationLocation.Underline);
        });
        bool? strike = ReadUniformProperty(selection, Inline.TextDecorationsProperty, value =>
        {
            return value is TextDecorationCollection decorations && decorations.Any(decoration => decoration.Location == TextDecorationLocation.Strikethrough);
        });

        // Only the two ends are compared, so a list in between is not seen. Start Disc with end
        // Decimal gives null for both; no list at either end gives false for both.
        var startMarker = GetMarkerStyle(selection.Start.Paragraph);
        var endMarker = GetMarkerStyle(selection.End.Paragraph);
        bool mixedLists = startMarker != endMarker;
        bool? bulleted = mixedLists ? null : startMarker is TextMarkerStyle.Disc or TextMarkerStyle.Circle or TextMarkerStyle.Square or TextMarkerStyle.Box;
        bool? numbered = mixedLists ? null : startMarker is TextMarkerStyle.Decimal or TextMarkerStyle.LowerLatin or TextMarkerStyle.UpperLatin or TextMarkerStyle.LowerRoman or TextMarkerStyle.UpperRoman;
        var startParagraph = selection.Start.Paragraph;
        bool startChecklist = startParagraph is not null && ChecklistDocumentProperties.GetIsChecklist(startParagraph);
        var endParagraph = selection.End.Paragraph;
        bool endChecklist = endParagraph is not null && ChecklistDocumentProperties.GetIsChecklist(endParagraph);
        // Both ends checklist or both not gives that value; one of each gives null.
        bool? checklist = startChecklist == endChecklist ? startChecklist : null;
        // The shared Transparent brush or a brush with zero opacity counts as no highlight.
        bool? highlight = ReadUniformProperty(selection, TextElement.BackgroundProperty, value => value is Brush brush && brush != Brushes.Transparent && brush.Opacity > 0);
        var startHyperlink = FindHyperlink(selection.Start.Parent);
        var endHyperlink = FindHyperlink(selection.End.Parent);
        // The same hyperlink at both ends gives true and none at either end gives false, since two
        // nulls are reference-equal; a different or missing link at one end gives null.
        bool? link = ReferenceEquals(startHyperlink, endHyperlink) ? startHyperlink is not null : null;

        return new FormattingIndicatorSnapshot(
            bold,
            italic,
            underline,
            strike,
            bulleted,
            numbered,
            checklist,
            highlight,
            link);
    }

    private static bool? ReadUniformProperty(TextRange selection, DependencyProperty property, Func<object?, bool> isActive)
    {
        object? value = selection.GetPropertyValue(property);
        // UnsetValue means the property varies across the range.
        return value == DependencyProperty.UnsetValue ? null : isActive(value);
    }

    private static TextMarkerStyle GetMarkerStyle(Paragraph? paragraph)
    {
        // Only a paragraph that is directly in a ListItem inside a List counts; a null paragraph
        // or any other parent gives None.
        return paragraph?.Parent is ListItem { Parent: List list } ? list.MarkerStyle : TextMarkerStyle.None;
    }

    private static Hyperlink? FindHyperlink(DependencyObject? current)
    {
        while (current is not null)
        {
            if (current is Hyperlink hyperlink) return hyperlink;
            // Climbs logical parents and stops once it reaches an element that is not a
            // FrameworkContentElement, such as the hosting control.
            current = current is FrameworkContentElement element ? element.Parent : null;
        }

        return null;
    }
}
