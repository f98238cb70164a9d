/*
 * Handles block-level editing in the workspace's rich text editors: toggling highlights, changing
 * block types, Enter after headings and manually formatted paragraphs, checklist checkboxes, and
 * inserting dividers, code blocks and tables. Structural edits convert the editor's FlowDocument
 * into a RichTextDocument model, change it, and push it to the active tab as a recorded history
 * update. ReloadActiveEditor then rebuilds the editor from that model and puts the caret back
 * using a model block index and a character offset. Edits end by queueing a save for whichever
 * editor is active.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using NoteRoost.ViewModels;
using Roost.Core.Models;
using NoteRoost.Services;

namespace NoteRoost.Views;

/// <summary>Displays one or two live tabs over a shared workspace document.</summary>
public partial class WorkspaceView
{
  /// <summary>
  /// Recursively collects every Run under a block, descending into sections, list items and table
  /// cells. Any other block type yields nothing.
  /// </summary>
  private static IEnumerable<Run> EnumerateRuns(Block block) => block switch
  {
    Paragraph paragraph => EnumerateRuns(paragraph.Inlines),
    Section section => section.Blocks.SelectMany(EnumerateRuns),
    List { ListItems: var items } => items.SelectMany(item => item.Blocks.SelectMany(EnumerateRuns)),
    Table table => table.RowGroups.SelectMany(group => group.Rows).SelectMany(row => row.Cells)
      .SelectMany(cell => cell.Blocks.SelectMany(EnumerateRuns)),
    _ => Array.Empty<Run>(),
  };

  /// <summary>
  /// Walks inlines depth first. Spans are expanded into their children, and inlines that are
  /// neither Run nor Span are skipped.
  /// </summary>
  private static IEnumerable<Run> EnumerateRuns(InlineCollection inlines)
  {
    foreach (var inline in inlines)
    {
      if (inline is Run run) yield return run;
      else if (inline is Span span)
      {
        foreach (var nested in EnumerateRuns(span.Inlines))
        {
          yield return nested;
        }
      }
    }
  }

  /// <summary>
  /// Toggles highlight on the selection. The button Tag holds a color string parsed by
  /// ColorConverter, and a missing Tag or "None" clears the highlight. Setting a highlight also
  /// forces black text, and clearing it restores the theme's DocumentText brush.
  /// </summary>
  private void OnHighlightColorClicked(object sender, RoutedEventArgs e)
  {
    var editor = ActiveEditor;
    if (editor.IsReadOnly) return;
    editor.Focus();
    var requested = (sender as FrameworkElement)?.Tag?.ToString() ?? "None";
    var selection = editor.Selection;
    // With a collapsed selection, the formatting applies to text typed next, so the caret is left
    // where it is afterward.
    var preserveCollapsedCaret = selection.IsEmpty;
    Color? color = requested == "None" ? null : (Color)ColorConverter.ConvertFromString(requested);
    var current = selection.GetPropertyValue(TextElement.BackgroundProperty) as SolidColorBrush;
    // Picking the color already under the selection clears it: current yellow plus requested
    // yellow removes the highlight. A mixed selection gives no SolidColorBrush, so the requested
    // color is applied.
    var clearing = color is null || (current is not null && current.Color == color.Value);
    if (clearing)
    {
      selection.ApplyPropertyValue(TextElement.BackgroundProperty, Brushes.Transparent);
      selection.ApplyPropertyValue(TextElement.ForegroundProperty, ThemeResources.Brush("DocumentText"));
      SetAutomaticForeground(editor.Document, selection, true);
    }
    else
    {
      var brush = new SolidColorBrush(color.Value);
      selection.ApplyPropertyValue(TextElement.BackgroundProperty, brush);
      selection.ApplyPropertyValue(TextElement.ForegroundProperty, Brushes.Black);
      SetAutomaticForeground(editor.Document, selection, false);
    }
    // After formatting a real selection, collapse to its end and reset background and foreground
    // there, so text typed next does not continue the highlight.
    if (!preserveCollapsedCaret)
    {
      var cleanTypingStart = editor.Selection.End;
      editor.Selection.Select(cleanTypingStart, cleanTypingStart);
      editor.Selection.ApplyPropertyValue(TextElement.BackgroundProperty, Brushes.Transparent);
      editor.Selection.ApplyPropertyValue(TextElement.ForegroundProperty, ThemeResources.Brush("DocumentText"));
      SetAutomaticForeground(editor.Document, editor.Selection, true);
    }
    QueueActiveSave();
    UpdateFormattingControls();
  }

  /// <summary>
  /// True only for a solid brush with nonzero alpha that is not Transparent. A mixed selection has
  /// no single brush and counts as unhighlighted.
  /// </summary>
  private static bool SelectionHasHighlight(RichTextBox editor) =>
    editor.Selection.GetPropertyValue(TextElement.BackgroundProperty) is SolidColorBrush
      { Color.A: > 0 } brush && brush.Color != Colors.Transparent;

  /// <summary>
  /// Rebuilds the model from the editor, applies the mutation to the block under the caret, records
  /// it on the tab, and reloads. The first index check is what rejects unmapped positions, because
  /// GetModelPosition clamps the index to zero.
  /// </summary>
  private void MutateCurrentBlock(Action<RichTextBlock> mutation)
  {
    var editor = ActiveEditor;
    var tab = ActiveEditorTab;
    if (tab is null || editor.IsReadOnly) return;
    var index = FindModelBlockIndex(editor);
    if (index < 0) return;
    var model = RichTextDocumentAdapter.FromFlowDocument(editor.Document);
    var (modelBlockIndex, caretOffset) = GetModelPosition(editor);
    if (modelBlockIndex < 0 || modelBlockIndex >= model.Blocks.Count) return;
    mutation(model.Blocks[modelBlockIndex]);
    tab.UpdateDocument(model, editor == PrimaryEditor ? this : SecondaryEditor, NoteTextHistoryUpdate.Record);
    ReloadActiveEditor(model, modelBlockIndex, caretOffset);
  }
  /// <summary>
  /// The Tag has the form "type|style", so "heading|h2" sets Type heading and Style h2. Only code
  /// blocks get a payload, which defaults to plaintext. List kind and the manual-formatting flag
  /// are reset.
  /// </summary>
  private void OnBlockFormatClicked(object sender, RoutedEventArgs e)
  {
    var parts = (sender as FrameworkElement)?.Tag?.ToString()?.Split('|', 2) ?? [];
    if (parts.Length != 2) return;
    MutateSelectedBlocks(block =>
    {
      block.Type = parts[0];
      block.Payload = block.Type == "codeBlock" ? new RichBlockPayload { Language = "plaintext" } : null;
      block.Style = parts[1];
      block.ListKind = RichListKind.None;
      block.ManualFormatting = false;
    });
  }

  private static int FindModelBlockIndex(RichTextBox editor) =>
    FindModelBlockIndex(editor, editor.Selection.Start);

  /// <summary>
  /// Callers treat a negative result as a position that maps to no model block.
  /// </summary>
  private static int FindModelBlockIndex(RichTextBox editor, TextPointer position) =>
    RichTextDocumentAdapter.FindModelBlockIndex(editor.Document, position);

  /// <summary>
  /// Replaces the editor's document with one built from the model. It then rewires proofing and
  /// checklists and resets link tracking before placing the caret.
  /// </summary>
  private void ReloadActiveEditor(RichTextDocument model, int index, int characterOffset = 0)
  {
    var editor = ActiveEditor;
    var tab = ActiveEditorTab;
    if (tab is null) return;
    var primary = editor == PrimaryEditor;
    // The loading flag for this editor stays set while its document is swapped. The finally block
    // clears it even if the conversion throws.
    if (primary) _loadingPrimary = true; else _loadingSecondary = true;
    try
    {
      editor.Document = RichTextDocumentAdapter.ToFlowDocument(model,
        tab.ResolveAssetPath,
        true,
        embeddedChildId => FocusOrOpenEmbedded(tab, embeddedChildId),
        embeddedChildId => _shell?.GetEmbeddedPresentation(embeddedChildId));
      ApplyEditorProofing(editor, false);
      WireChecklistCheckboxes(editor);
      ResetAutomaticLinkTracking(primary);
      if (!ModelBackedSelectionDeletion.TryRestoreCaret(editor, index, characterOffset))
      {
        // If the model-based caret restore fails, clamp the index into the existing blocks and use
        // that block's first insertion position. For example, index 7 with 5 blocks lands in block
        // 4.
        var block = editor.Document.Blocks.ElementAtOrDefault(Math.Clamp(index, 0, Math.Max(0, editor.Document.Blocks.Count - 1)));
        var position = block?.ContentStart.GetNextInsertionPosition(LogicalDirection.Forward);
        if (position is not null) editor.CaretPosition = position;
      }
    }
    finally
    {
      _ = primary ? _loadingPrimary = false : _loadingSecondary = false;
    }
    ApplyDocumentTheme(editor.Document);
    editor.Focus();
    UpdateFormattingControls();
    UpdateUndoRedoState();
  }

  /// <summary>
  /// Pairs the caret's model block index, clamped to at least 0, with its editable offset in the
  /// paragraph. When the caret is not inside a Paragraph, int.MaxValue is used as the offset.
  /// </summary>
  private static (int BlockIndex, int CaretOffset) GetModelPosition(RichTextBox editor)
  {
    var modelIndex = FindModelBlockIndex(editor);
    var paragraph = editor.Selection.Start.Paragraph;
    return (Math.Max(0, modelIndex),
      paragraph is null ? int.MaxValue :
      RichTextDocumentAdapter.GetEditableOffset(paragraph, editor.Selection.Start));
  }

  /// <summary>
  /// When Enter is pressed at the end of a heading, inserts an empty plain block after it and moves
  /// the caret there. Returning false leaves Enter to the default handling.
  /// </summary>
  private bool TryHandleHeadingEnter(RichTextBox editor)
  {
    if (!editor.Selection.IsEmpty || editor.Selection.Start.Paragraph is not { } caretParagraph)
    {
      return false;
    }
    // The caret counts as at the end once it reaches the last insertion position before
    // ContentEnd. Any earlier position falls through to normal Enter.
    var paragraphEnd = caretParagraph.ContentEnd.GetNextInsertionPosition(LogicalDirection.Backward) ??
      caretParagraph.ContentEnd;
    if (editor.CaretPosition.CompareTo(paragraphEnd) < 0)
    {
      return false;
    }

    var tab = editor == SecondaryEditor ? _secondaryTab : _primaryTab;
    if (tab is null)
    {
      return false;
    }

    var model = RichTextDocumentAdapter.FromFlowDocument(editor.Document);
    var modelIndex = GetModelPosition(editor).BlockIndex;
    if (modelIndex < 0 || modelIndex >= model.Blocks.Count || model.Blocks[modelIndex].Type != "heading")
    {
      return false;
    }

    model.Blocks.Insert(modelIndex + 1, new RichTextBlock { Runs = [new RichTextRun()] });
    tab.UpdateDocument(model, editor == PrimaryEditor ? this : SecondaryEditor, NoteTextHistoryUpdate.Record);
    _lastFocusedEditor = editor;
    ReloadActiveEditor(model, modelIndex + 1, 0);
    return true;
  }

  /// <summary>
  /// When Enter is pressed at the end of a plain, non-list paragraph whose last run has manual
  /// formatting, starts the new paragraph with that run's formatting.
  /// </summary>
  private bool TryHandleFormattedNormalEnter(RichTextBox editor)
  {
    if (!editor.Selection.IsEmpty || editor.Selection.Start.Paragraph is not { } caretParagraph)
    {
      return false;
    }
    var paragraphEnd = caretParagraph.ContentEnd.GetNextInsertionPosition(LogicalDirection.Backward) ??
      caretParagraph.ContentEnd;
    if (editor.CaretPosition.CompareTo(paragraphEnd) < 0)
    {
      return false;
    }

    var tab = editor == SecondaryEditor ? _secondaryTab : _primaryTab;
    if (tab is null)
    {
      return false;
    }

    var model = RichTextDocumentAdapter.FromFlowDocument(editor.Document);
    var modelIndex = GetModelPosition(editor).BlockIndex;
    if (modelIndex < 0 || modelIndex >= model.Blocks.Count)
    {
      return false;
    }
    var current = model.Blocks[modelIndex];
    if (current.Type != "paragraph" || current.ListKind != RichListKind.None)
    {
      return false;
    }
    var formatting = current.Runs.LastOrDefault();
    if (formatting is null || !HasManualFormatting(formatting))
    {
      return false;
    }

    // Copies the last run through the codec's Clone, which works on a whole document, by wrapping
    // the run in a one-block document. Text and hyperlink are then cleared so only formatting
    // carries over.
    var continuation = RichTextDocumentCodec.Clone(
      new RichTextDocument { Blocks = [new RichTextBlock { Runs = [formatting] }] }).Blocks[0].Runs[0];
    continuation.Text = string.Empty;
    continuation.Hyperlink = null;
    model.Blocks.Insert(modelIndex + 1, new RichTextBlock { Runs = [continuation] });
    tab.UpdateDocument(model, editor == PrimaryEditor ? this : SecondaryEditor, NoteTextHistoryUpdate.Record);
    _lastFocusedEditor = editor;
    ReloadActiveEditor(model, modelIndex + 1, 0);
    return true;
  }

  /// <summary>
  /// Any one of these properties counts. Font family and colors that are whitespace-only do not
  /// count.
  /// </summary>
  private static bool HasManualFormatting(RichTextRun run) =>
    !string.IsNullOrWhiteSpace(run.FontFamily) ||
    run.FontSize.HasValue ||
    run.Bold ||
    run.Italic ||
    run.Underline ||
    run.Strikethrough ||
    !string.IsNullOrWhiteSpace(run.ForegroundColor) ||
    !string.IsNullOrWhiteSpace(run.HighlightColor);

  private void WireChecklistCheckboxes(RichTextBox editor)
  {
    foreach (var paragraph in EnumerateParagraphs(editor.Document).Where(ChecklistDocumentProperties.GetIsChecklist))
    {
      WireChecklistCheckbox(paragraph);
    }
  }

  /// <summary>
  /// The Tag keeps the owning paragraph for the click handler. Removing the handler before adding
  /// it keeps repeated wiring, such as after each reload, from stacking handlers.
  /// </summary>
  private void WireChecklistCheckbox(Paragraph paragraph)
  {
    foreach (var container in paragraph.Inlines.OfType<InlineUIContainer>())
    {
      if (container.Child is not CheckBox checkbox) continue;
      checkbox.Tag = paragraph;
      checkbox.Click -= OnWorkspaceChecklistClicked;
      checkbox.Click += OnWorkspaceChecklistClicked;
    }
  }

  /// <summary>
  /// Writes the checked state to the paragraph, treating an indeterminate IsChecked as false,
  /// updates the tooltip, and queues a save.
  /// </summary>
  private void OnWorkspaceChecklistClicked(object sender, RoutedEventArgs e)
  {
    if (sender is not CheckBox { Tag: Paragraph paragraph } checkbox) return;
    ChecklistDocumentProperties.SetIsChecked(paragraph, checkbox.IsChecked.GetValueOrDefault());
    checkbox.ToolTip = checkbox.IsChecked.GetValueOrDefault() ? "Mark incomplete" : "Mark complete";
    QueueActiveSave();
  }

  /// <summary>
  /// Yields top-level paragraphs, paragraphs placed directly in list items, and paragraphs in table
  /// cells. Paragraphs nested in sections or in lists inside list items are not visited.
  /// </summary>
  private static IEnumerable<Paragraph> EnumerateParagraphs(FlowDocument document)
  {
    foreach (var block in document.Blocks)
    {
      if (block is Paragraph paragraph)
      {
        yield return paragraph;
      }
      else if (block is List list)
      {
        foreach (var item in list.ListItems)
        {
          foreach (var nested in item.Blocks.OfType<Paragraph>())
          {
            yield return nested;
          }
        }
      }
      else if (block is Table table)
      {
        foreach (var cellParagraph in table.RowGroups.SelectMany(group => group.Rows)
                   .SelectMany(row => row.Cells).SelectMany(cell => cell.Blocks).OfType<Paragraph>())
        {
          yield return cellParagraph;
        }
      }
    }
  }
  private void QueueActiveSave() => QueueEditorSave(ActiveEditor == PrimaryEditor);
  /// <summary>
  /// A Tag of "Divider" inserts a divider. Any other Tag, including an empty one, inserts a code
  /// block, taking the language from after '|' ("Code|C#" gives C#) or defaulting to "Plain text".
  /// </summary>
  private void OnInsertBlockClicked(object sender, RoutedEventArgs e)
  {
    var payload = ((sender as FrameworkElement)?.Tag?.ToString() ?? string.Empty).Split('|', 2);
    var kind = payload[0];
    var language = payload.Length == 2 ? payload[1] : "Plain text";
    var block = kind == "Divider" ? new RichTextBlock { Type = "divider" } : new RichTextBlock
    {
      Type = "codeBlock", Style = "code", Payload = new RichBlockPayload { Language = language }, Runs = [new RichTextRun()],
    };
    InsertStructuredBlock(block);
  }
  /// <summary>
  /// Builds a table from the selected text, or from clipboard text when nothing is selected. The
  /// text must contain a tab, otherwise the user is told what to do.
  /// </summary>
  private void OnInsertTabularTableClicked(object sender, RoutedEventArgs e)
  {
    var text = ActiveEditor.Selection.IsEmpty
      ? (Clipboard.ContainsText() ? Clipboard.GetText() : string.Empty)
      : ActiveEditor.Selection.Text;
    if (!text.Contains('\t'))
    {
      MessageBox.Show(Window.GetWindow(this), "Select tab-delimited text or copy a spreadsheet range first.",
        "Insert Table", MessageBoxButton.OK, MessageBoxImage.Information);
      return;
    }
    // A non-empty selection is deleted first, so the new table takes its place.
    if (!ActiveEditor.Selection.IsEmpty)
    {
      ActiveEditor.Selection.Text = string.Empty;
    }
    InsertStructuredBlock(RichDocumentOperations.TableFromTabDelimited(text.TrimEnd('\r', '\n'), true));
  }
}
