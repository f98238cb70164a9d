/*
 * Holds shared members of the workspace view: two save-delay constants, an attached boolean
 * property and private records that group editor paste, selection and theme-brush state.
 */
using System.ComponentModel;
using System.Text.Json;
using NoteRoost.Services;
using NoteRoost.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;


namespace NoteRoost.Views;

public partial class WorkspaceView : UserControl
{
    private static readonly TimeSpan EditorIdleSaveDelay = TimeSpan.FromMilliseconds(500);
    private static readonly TimeSpan EditorMaximumSaveDelay = TimeSpan.FromSeconds(4);

    /// <summary>
    /// Registered as attached, so it can be set on any element; it reads false until set.
    /// </summary>
    public static readonly DependencyProperty FormatActiveProperty =
        DependencyProperty.RegisterAttached("FormatActive", typeof(bool), typeof(WorkspaceView), new PropertyMetadata(false));

    /// <summary>
    /// Groups the editor, tab, clipboard payload, inserted text range, paste mode and asset block
    /// ids of one paste.
    /// </summary>
    private sealed record PasteSession(
        RichTextBox Editor,
        WorkspaceTabViewModel Tab,
        ClipboardPayload Payload,
        TextPointer Start,
        TextPointer End,
        PasteMode Mode,
        IReadOnlyList<string> AssetBlockIds);

    /// <summary>
    /// Record-struct equality compares the two parent objects and the empty flag.
    /// </summary>
    private readonly record struct SelectionFormattingIdentity(object? StartParent, object? EndParent, bool IsEmpty);

    private readonly record struct DocumentThemeBrushes(Brush? Foreground, Brush? CodeBackground, Brush? TableBorder, Brush? HeaderBackground)
    {
        /// <summary>
        /// Reads the four theme brushes afresh on each call; any of them may be null.
        /// </summary>
        public static DocumentThemeBrushes Current() =>
            new(ThemeResources.Brush("DocumentText"), ThemeResources.Brush("DocumentCodeBackground"),
                ThemeResources.Brush("DocumentTableBorder"), ThemeResources.Brush("DocumentHeaderBackground"));
    }

}
