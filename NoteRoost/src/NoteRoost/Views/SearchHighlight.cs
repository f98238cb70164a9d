/*
 * Attached Text and Highlights properties on a TextBlock rebuild its inlines whenever either
 * changes, splitting the text into plain runs and semibold highlighted runs. Spans are sorted by
 * start and then longest first, clamped to the text, and trimmed where they overlap, so each
 * character is emitted once. The highlight background follows a theme resource when one is found,
 * otherwise a fixed colour.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Roost.Core.Search;

namespace NoteRoost.Views;

/// <summary>
/// Highlights search-matched ranges in rendered result text.
/// </summary>
public static class SearchHighlight
{
    /// <summary>
    /// Resource key looked up from the TextBlock; when it resolves to a Brush, matches track it
    /// dynamically, otherwise they get a fixed Khaki background.
    /// </summary>
    public const string HighlightBrushKey = "WarningBackgroundBrush";

    public static readonly DependencyProperty TextProperty =
        DependencyProperty.RegisterAttached(
            "Text",
            typeof(string),
            typeof(SearchHighlight),
            new PropertyMetadata(null, OnChanged));

    public static readonly DependencyProperty HighlightsProperty =
        DependencyProperty.RegisterAttached(
            "Highlights",
            typeof(IReadOnlyList<NoteSearchHighlightSpan>),
            typeof(SearchHighlight),
            new PropertyMetadata(null, OnChanged));

    public static void SetText(DependencyObject element, string? value) =>
        element.SetValue(TextProperty, value);

    public static string? GetText(DependencyObject element) =>
        (string?)element.GetValue(TextProperty);

    public static void SetHighlights(
        DependencyObject element,
        IReadOnlyList<NoteSearchHighlightSpan>? value) =>
        element.SetValue(HighlightsProperty, value);

    public static IReadOnlyList<NoteSearchHighlightSpan>? GetHighlights(DependencyObject element) =>
        (IReadOnlyList<NoteSearchHighlightSpan>?)element.GetValue(HighlightsProperty);

    private static void OnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Only TextBlocks are rebuilt; on any other element the values are stored but nothing is
        // rendered.
        if (d is TextBlock block)
            Rebuild(block);
    }

    private static void Rebuild(TextBlock block)
    {
        block.Inlines.Clear();
        var text = GetText(block) ?? string.Empty;
        if (text.Length == 0)
            return;

        var spans = GetHighlights(block);
        if (spans == null || spans.Count == 0)
        {
            block.Inlines.Add(new Run(text));
            return;
        }

        var hasBrush = block.TryFindResource(HighlightBrushKey) is Brush;
        var cursor = 0;
        foreach (var span in spans
            .OrderBy(item => item.Start)
            .ThenByDescending(item => item.Length))
        {
            // Example with text length 10 and spans (2,3), (2,5), (4,6): sorting gives (2,5),
            // (2,3), (4,6). The first emits plain 0..2 and highlighted 2..7. (2,3) ends at 5,
            // which is at or before cursor 7, so it is skipped. (4,6) is clamped to end 10 and its
            // start moved up to 7, so 7..10 is highlighted.
            var start = Math.Clamp(span.Start, 0, text.Length);
            var end = Math.Clamp(start + span.Length, start, text.Length);
            if (end <= cursor)
                continue;

            if (start < cursor)
                start = cursor;
            if (start > cursor)
                block.Inlines.Add(new Run(text[cursor..start]));

            if (end > start)
            {
                var matched = new Run(text[start..end])
                {
                    FontWeight = FontWeights.SemiBold
                };
                if (hasBrush)
                    matched.SetResourceReference(TextElement.BackgroundProperty, HighlightBrushKey);
                else
                    matched.Background = Brushes.Khaki;
                block.Inlines.Add(matched);
            }

            cursor = end;
        }

        if (cursor < text.Length)
            block.Inlines.Add(new Run(text[cursor..]));
    }
}
