/*
 * Holds formatting chosen while nothing is selected and applies it when Insert creates the next
 * run of typed text. Insert first copies each character property that is uniform across the
 * current selection onto the new run, then overrides it with whichever pending values are set, so
 * unset fields inherit the surrounding formatting. ApplyTextDecorations edits only the underline
 * and strikethrough entries of an inline's decorations and leaves other kinds in place.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using NoteRoost.Services;

namespace NoteRoost.Views;

/// <summary>
/// Formatting that has been toggled while the caret is collapsed and therefore has
/// no selected run to mutate yet.  It is committed the next time text is inserted.
/// </summary>
public sealed class PendingTypingFormat
{
    /// <summary>
    /// Read only when Foreground is set, and then stored on the run alongside it.
    /// </summary>
    public bool AutomaticForeground { get; set; } = true;
    public double? FontSize { get; set; }
    public Brush? Background { get; set; }
    public Brush? Foreground { get; set; }
    public bool? Bold { get; set; }
    public bool? Italic { get; set; }
    public bool? Underline { get; set; }
    public bool? Strikethrough { get; set; }

    /// <summary>
    /// AutomaticForeground is left out because it has no effect without Foreground.
    /// </summary>
    public bool HasAny =>
        FontSize.HasValue || Background is not null || Foreground is not null ||
        Bold.HasValue || Italic.HasValue || Underline.HasValue || Strikethrough.HasValue;

    public Run Insert(TextSelection selection, string text)
    {
        // The run is inserted at the selection start; the selection's own content is not removed
        // here.
        var run = new Run(text, selection.Start);
        CopyUniformProperty(selection, run, TextElement.FontFamilyProperty);
        CopyUniformProperty(selection, run, TextElement.FontWeightProperty);
        CopyUniformProperty(selection, run, TextElement.FontStyleProperty);
        CopyUniformProperty(selection, run, Inline.TextDecorationsProperty);
        CopyUniformProperty(selection, run, TextElement.FontSizeProperty);
        CopyUniformProperty(selection, run, TextElement.ForegroundProperty);
        CopyUniformProperty(selection, run, TextElement.BackgroundProperty);
        if (FontSize.HasValue) run.FontSize = FontSize.Value;
        if (Background is not null) run.Background = Background;
        if (Foreground is not null)
        {
            run.Foreground = Foreground;
            StructuredBlockProperties.SetAutomaticForeground(run, AutomaticForeground);
        }
        if (Bold.HasValue) run.FontWeight = Bold.Value ? FontWeights.Bold : FontWeights.Normal;
        if (Italic.HasValue) run.FontStyle = Italic.Value ? FontStyles.Italic : FontStyles.Normal;
        ApplyTextDecorations(run, Underline, Strikethrough);
        // Collapsing the selection to the run's end lets further typing continue after the
        // inserted text.
        selection.Select(run.ContentEnd, run.ContentEnd);
        return run;
    }

    public static void ApplyTextDecorations(Inline inline, bool? underline, bool? strikethrough)
    {
        // Entries are copied into a fresh collection rather than edited in place, since the
        // existing collection may be a frozen shared one.
        var decorations = new TextDecorationCollection();
        if (inline.TextDecorations is not null)
        {
            foreach (var decoration in inline.TextDecorations) decorations.Add(decoration);
        }

        SetDecoration(decorations, TextDecorationLocation.Underline, underline);
        SetDecoration(decorations, TextDecorationLocation.Strikethrough, strikethrough);

        // Removing every decoration stores null rather than an empty collection.
        inline.TextDecorations = decorations.Count == 0 ? null : decorations;
    }

    private static void SetDecoration(
        TextDecorationCollection decorations,
        TextDecorationLocation location,
        bool? enabled)
    {
        // Null leaves that location as it is; true replaces any existing entry with the standard
        // one, false only removes it.
        if (!enabled.HasValue) return;
        foreach (var existing in decorations.Where(item => item.Location == location).ToList())
            decorations.Remove(existing);
        if (enabled.Value)
        {
            decorations.Add(location == TextDecorationLocation.Underline
                ? TextDecorations.Underline[0]
                : TextDecorations.Strikethrough[0]);
        }
    }

    private static void CopyUniformProperty(TextSelection selection, Run run, DependencyProperty property)
    {
        // The selection reports UnsetValue when its runs disagree on the property, and the run
        // then keeps its inherited value.
        var value = selection.GetPropertyValue(property);
        if (!ReferenceEquals(value, DependencyProperty.UnsetValue))
        {
            run.SetValue(property, value);
        }
    }
}
