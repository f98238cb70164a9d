/*
 * Handles mouse clicks and button actions on Embedded Notes in the workspace's rich text editors.
 * Clicking an embedded note reference focuses or opens that note through the shell, and a
 * Ctrl+click on a hyperlink launches its URI with the operating system shell. The action handlers
 * find the block at the caret by converting the active editor's FlowDocument to a RichTextDocument
 * and indexing it with FindModelBlockIndex. They then match the note id against the active tab's
 * Subnotes before handing off to ExecuteEmbeddedNoteActionAsync or the shell. A missing editor,
 * tab, shell or child ends a handler quietly, while a caret in the wrong kind of block shows a
 * message box.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using NoteRoost.Services;
using NoteRoost.ViewModels;
using Roost.Core.Models;

namespace NoteRoost.Views;

public partial class WorkspaceView : UserControl
{
    private async void OnEditorRunMouseDown(object? sender, MouseButtonEventArgs e)
    {
        RichTextBox? editor = sender as RichTextBox;
        if (editor == null)
        {
            return;
        }

        Guid? embeddedNoteId = FindEmbeddedNoteId(e.OriginalSource as DependencyObject, editor);
        if (embeddedNoteId.HasValue)
        {
            Guid childId = embeddedNoteId.GetValueOrDefault();
            // The clicked editor picks the host tab: SecondaryEditor maps to _secondaryTab, and
            // any other editor maps to _primaryTab.
            WorkspaceTabViewModel? embeddedHost = editor == SecondaryEditor ? _secondaryTab : _primaryTab;
            WorkspaceSubnoteItemViewModel? child = embeddedHost?.Subnotes.FirstOrDefault(candidate => candidate.NoteId == childId);
            if (child == null)
            {
                return;
            }

            _lastFocusedEditor = editor;
            if (_shell is not null)
            {
                await _shell.FocusOrOpenEmbeddedAsync(child.Note).ConfigureAwait(true);
            }

            e.Handled = true;
            return;
        }

        // Hyperlinks open only while Ctrl is held, so a plain click leaves normal caret placement
        // alone.
        if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.None)
        {
            return;
        }

        // The point is snapped to the nearest text position, and the loop walks up the
        // content-element parents until it reaches a Hyperlink or a non-content element.
        DependencyObject? current = editor.GetPositionFromPoint(e.GetPosition(editor), snapToText: true)?.Parent;
        while (current is FrameworkContentElement element)
        {
            if (element is Hyperlink hyperlink)
            {
                Uri? navigateUri = hyperlink.NavigateUri;
                // Only URIs that SafeLinkProtocols.IsSafe accepts are launched; a rejected
                // hyperlink lets the walk continue to its parent.
                if (navigateUri != null && SafeLinkProtocols.IsSafe(navigateUri.AbsoluteUri))
                {
                    try
                    {
                        // With UseShellExecute the URI opens in its registered handler, and launch
                        // failures of the two caught kinds are ignored while the click still
                        // counts as handled.
                        Process.Start(
                            new ProcessStartInfo(navigateUri.AbsoluteUri)
                            {
                                UseShellExecute = true
                            });
                    }
                    catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
                    {
                    }

                    e.Handled = true;
                    return;
                }
            }

            current = element.Parent;
        }
    }

    private async void OnEmbeddedNoteActionClick(object? sender, RoutedEventArgs e)
    {
        WorkspaceTabViewModel? tab = ActiveEditorTab;
        if (tab == null)
        {
            return;
        }

        RichTextDocument document = RichTextDocumentAdapter.FromFlowDocument(ActiveEditor.Document);
        int index = FindModelBlockIndex(ActiveEditor);
        Guid? embeddedNoteId = null;
        // The caret's block must lie within the model's block range and be of type
        // "subnoteReference" before its payload note id is read.
        if (index >= 0 && index < document.Blocks.Count && document.Blocks[index].Type == "subnoteReference")
        {
            embeddedNoteId = document.Blocks[index].Payload?.NoteId;
        }

        if (!embeddedNoteId.HasValue)
        {
            MessageBox.Show(Window.GetWindow(this), "Place the caret beside an Embedded Note reference first.", "Embedded Note", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            return;
        }

        Guid childId = embeddedNoteId.GetValueOrDefault();
        // A reference whose id is not among the tab's Subnotes is ignored without a message.
        WorkspaceSubnoteItemViewModel? child = tab.Subnotes.FirstOrDefault(candidate => candidate.NoteId == childId);
        if (child == null)
        {
            return;
        }

        // The action name comes from the sender's Tag; a missing Tag becomes an empty string.
        string action = (sender as FrameworkElement)?.Tag?.ToString() ?? string.Empty;
        await ExecuteEmbeddedNoteActionAsync(tab, child, action).ConfigureAwait(true);
    }

    private async void OnEmbeddedHeadingActionClick(object? sender, RoutedEventArgs e)
    {
        if (_shell is null || ActiveEditorTab is null)
        {
            return;
        }

        RichTextDocument document = RichTextDocumentAdapter.FromFlowDocument(ActiveEditor.Document);
        int index = FindModelBlockIndex(ActiveEditor);
        if (index < 0 || index >= document.Blocks.Count || document.Blocks[index].Type != "heading")
        {
            MessageBox.Show(Window.GetWindow(this), "Place the caret in a heading first.", "Create Embedded Note", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            return;
        }

        // Pending edits are flushed before the shell call, because the heading's block id was read
        // from a model built from the live editor.
        FlushEditorChanges();
        // Only a Tag exactly equal to "Move" (ordinal comparison) moves the existing heading; any
        // other Tag or none gives false.
        bool moveExistingHeading = string.Equals((sender as FrameworkElement)?.Tag?.ToString(), "Move", StringComparison.Ordinal);
        await _shell.CreateSubnoteFromHeadingAsync(ActiveEditorTab, document.Blocks[index].Id, moveExistingHeading).ConfigureAwait(true);
    }

    private async void OnStructureEmbeddedNoteActionClick(object? sender, RoutedEventArgs e)
    {
        // The structure list's button supplies its row item through its DataContext; the row needs
        // an embedded note and an active editor tab.
        WorkspaceStructureItemViewModel? item = (sender as FrameworkElement)?.DataContext as WorkspaceStructureItemViewModel;
        if (item?.EmbeddedNote is not WorkspaceSubnoteItemViewModel child
            || ActiveEditorTab is not WorkspaceTabViewModel tab)
        {
            return;
        }

        string action = (sender as FrameworkElement)?.Tag?.ToString() ?? string.Empty;
        await ExecuteEmbeddedNoteActionAsync(tab, child, action).ConfigureAwait(true);
    }
}
