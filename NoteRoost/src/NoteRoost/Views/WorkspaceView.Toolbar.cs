/*
 * Applies queued text-style requests to the focused editor's document, keeps the toolbar's
 * toggles, style menu and font boxes in step with the current selection, and moves formatting
 * buttons into an overflow menu when the toolbar is too narrow. It also routes undo and redo
 * through the note's document session and applies font, size and colour changes to the selection.
 * The flags _updatingFormattingControls and _updatingToolbarOverflow guard against re-entry while
 * controls are being set in code. Undo and redo first apply any pending style request and flush
 * the editor, so the history step includes those changes.
 */
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using NoteRoost.Services;
using NoteRoost.ViewModels;
using Roost.Core.Models;

namespace NoteRoost.Views;

public partial class WorkspaceView : UserControl
{
	/// <summary>
	/// Stopping the timer first keeps it from firing again for a request already taken here. The
	/// request is dropped if its editor no longer belongs to a tab, if that tab now shows another
	/// note, or if the editor is read-only.
	/// </summary>
	private void ApplyPendingTextStyle()
	{
		_styleApplyTimer.Stop();
		if (_latestTextStyle.Take() is not { EditorToken: RichTextBox editor } request) return;
		var tab = ReferenceEquals(editor, PrimaryEditor) ? _primaryTab : ReferenceEquals(editor, SecondaryEditor) ? _secondaryTab : null;
		if (tab is null || tab.NoteId != request.NoteId || editor.IsReadOnly) return;

		var overall = Stopwatch.StartNew();
		var source = RichTextDocumentAdapter.FromFlowDocument(editor.Document);
		// Serialising and deserialising again yields a new document object, so styling `next`
		// leaves `source` unchanged as the before-state passed to the session.
		var loaded = RichTextDocumentCodec.Deserialize(RichTextDocumentCodec.Serialize(source));
		if (!loaded.IsSupported || loaded.Document is null) return;

		var next = loaded.Document;
		// Block indices are clamped to the document. With 5 blocks, a start of 7 becomes 4, and an
		// end of int.MaxValue means through the last block.
		var first = Math.Clamp(request.StartBlockIndex, 0, Math.Max(0, next.Blocks.Count - 1));
		var last = request.EndBlockIndex == int.MaxValue ? next.Blocks.Count - 1 : Math.Clamp(request.EndBlockIndex, first, Math.Max(first, next.Blocks.Count - 1));
		for (var index = first; index <= last; index++)
		{
			var block = next.Blocks[index];
			// Only these text-bearing block types get the style; all other blocks in the range are
			// left as they are.
			if (block.Type is "paragraph" or "codeBlock" or "heading" or "bulletedListItem" or "numberedListItem" or "checklistItem" or "blockQuote")
				RichDocumentOperations.ApplyTextStyle(block, request.StyleId);
		}

		// The caret is recorded at the first styled block, both before and after the edit. If the
		// session refuses the edit, nothing is applied and only the undo and redo items are
		// refreshed.
		if (!tab.Note.DocumentSession.RecordTextEdit(tab.NoteId, source, next, first, request.CaretCharacterOffset, first, request.CaretCharacterOffset))
		{
			UpdateUndoRedoState();
			return;
		}
		tab.UpdateDocument(next, ReferenceEquals(editor, PrimaryEditor) ? this : SecondaryEditor, NoteTextHistoryUpdate.Preserve);
		ReloadActiveEditor(next, first, request.CaretCharacterOffset);
		overall.Stop();
		// Records how long the apply took and how many earlier requests this one replaced.
		CrashDiagnosticJournal.Record("workspace-style-request-applied", ("noteId", tab.NoteId), ("style", request.StyleId), ("superseded", request.SupersededCount), ("elapsedMs", overall.ElapsedMilliseconds), ("blockCount", next.Blocks.Count));
	}

	/// <summary>
	/// Matching against each item's Tag ignores case. A null, unknown or "normal" style checks no
	/// item and shows the "H1" header; "heading3" and "section" both show "H3".
	/// </summary>
	private void UpdateVisualStyleMenu(string? style)
	{
		if (!IsLoaded) return;
		var selected = style ?? string.Empty;
		foreach (var item in VisualStyleMenu.Items.OfType<MenuItem>())
			item.IsChecked = string.Equals(item.Tag?.ToString(), selected, StringComparison.OrdinalIgnoreCase);
		VisualStyleMenu.Header = selected.ToLowerInvariant() switch
		{
			"title" => "Title  ▾",
			"subtitle" => "Subtitle  ▾",
			"heading1" => "H1  ▾",
			"heading2" => "H2  ▾",
			"heading3" or "section" => "H3  ▾",
			"subsection" => "H4  ▾",
			_ => "H1  ▾"
		};
	}

	/// <summary>
	/// Attached property accessors that mark a toolbar button as showing an active format.
	/// </summary>
	public static bool GetFormatActive(DependencyObject element) => (bool)element.GetValue(FormatActiveProperty);
	public static void SetFormatActive(DependencyObject element, bool value) => element.SetValue(FormatActiveProperty, value);

	private static bool HasDecoration(TextRange range, TextDecorationLocation location)
	{
		// For a selection with mixed decorations, WPF returns DependencyProperty.UnsetValue rather
		// than a collection, so this gives false.
		return range.GetPropertyValue(Inline.TextDecorationsProperty) is TextDecorationCollection decorations && decorations.Any(d => d.Location == location);
	}

	private void OnToolbarLayoutChanged(object sender, SizeChangedEventArgs e)
	{
		UpdateToolbarOverflow();
	}

	/// <summary>
	/// Each pass first restores the full toolbar and then moves groups into the overflow menu in a
	/// fixed order until the group fits. The flag stops the visibility changes made here, which can
	/// raise SizeChanged again, from starting a nested pass.
	/// </summary>
	private void UpdateToolbarOverflow()
	{
		if (!IsLoaded || _updatingToolbarOverflow || FormattingGroup is null || ToolbarCenterColumn is null) return;
		_updatingToolbarOverflow = true;
		try
		{
			ChecklistButton.Visibility = Visibility.Visible;
			ListMenuHost.Visibility = Visibility.Visible;
			StrikeButton.Visibility = Visibility.Visible;
			OverflowChecklist.Visibility = Visibility.Collapsed;
			OverflowBullets.Visibility = Visibility.Collapsed;
			OverflowNumbers.Visibility = Visibility.Collapsed;
			OverflowStrike.Visibility = Visibility.Collapsed;
			OverflowMenuHost.Visibility = Visibility.Collapsed;
			FormattingGroup.HorizontalAlignment = HorizontalAlignment.Center;

			var availableWidth = ToolbarCenterColumn.ActualWidth;
			// A width of 1 or less means the column has not been laid out yet, so the full toolbar
			// is kept.
			if (availableWidth <= 1) return;

			var moves = new Action[]
			{
				() => { ChecklistButton.Visibility = Visibility.Collapsed; OverflowChecklist.Visibility = Visibility.Visible; },
				() => { ListMenuHost.Visibility = Visibility.Collapsed; OverflowBullets.Visibility = Visibility.Visible; OverflowNumbers.Visibility = Visibility.Visible; },
				() => { StrikeButton.Visibility = Visibility.Collapsed; OverflowStrike.Visibility = Visibility.Visible; }
			};
			foreach (var move in moves)
			{
				// Width is measured again before each move. If the group still does not fit after
				// all three moves, it stays as it is, aligned left.
				if (MeasuredGroupWidth() <= availableWidth) break;
				// The overflow menu and left alignment are used only once at least one group has
				// been moved.
				OverflowMenuHost.Visibility = Visibility.Visible;
				FormattingGroup.HorizontalAlignment = HorizontalAlignment.Left;
				move();
			}
		}
		finally
		{
			_updatingToolbarOverflow = false;
		}
	}

	/// <summary>
	/// Measuring with infinite space gives each visible child its natural width, whatever its
	/// current arrangement. Horizontal margins are added to that, and collapsed children count as
	/// zero.
	/// </summary>
	private double MeasuredGroupWidth()
	{
		var total = 0.0;
		foreach (UIElement child in FormattingGroup.Children)
		{
			if (child.Visibility != Visibility.Visible) continue;
			child.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
			total += child.DesiredSize.Width;
			if (child is FrameworkElement element)
				total += element.Margin.Left + element.Margin.Right;
		}
		return total;
	}

	private void OnContextRevealKey(object sender, KeyEventArgs e)
	{
		// Escape toggles the note switcher only while it is visible, so here the toggle always
		// closes it.
		if (e.Key != Key.Escape) return;
		if (Window.GetWindow(this)?.DataContext is HomeViewModel { IsNoteSwitcherVisible: true } home)
			home.ToggleNoteSwitcherCommand.Execute(null);
	}

	private void OnSwitcherSearchPreviewKeyDown(object sender, KeyEventArgs e)
	{
		if (_shell is null) return;
		if (e.Key == Key.Escape)
		{
			_shell.IsContextSwitcherPopupOpen = false;
			e.Handled = true;
			return;
		}
		// Enter activates the first search match and closes the popup. With no match the popup
		// stays open, but the key is still marked handled.
		if (e.Key != Key.Enter) return;
		var match = _shell.FirstSwitcherSearchMatch();
		if (match is not null)
		{
			_shell.ActivateContextCommand.Execute(match);
			_shell.IsContextSwitcherPopupOpen = false;
		}
		e.Handled = true;
	}

	private void OnFontChanged(object sender, SelectionChangedEventArgs e)
	{
		// The flag check stops selections set in code by UpdateFormattingControls from being
		// applied back to the text. A name that cannot build a FontFamily is ignored without a
		// save.
		if (!IsLoaded || _updatingFormattingControls || FontSelector.SelectedItem is not ComboBoxItem item) return;
		try { ActiveEditor.Selection.ApplyPropertyValue(TextElement.FontFamilyProperty, new FontFamily(item.Content!.ToString()!)); }
		catch (ArgumentException) { return; }
		QueueActiveSave();
	}

	private void OnSizeChanged(object sender, SelectionChangedEventArgs e)
	{
		if (!IsLoaded || _updatingFormattingControls || SizeSelector.SelectedItem is not ComboBoxItem { Content: { } value }) return;
		ApplyFontSize(value.ToString());
	}

	private void OnSizeEntryCommitted(object sender, KeyboardFocusChangedEventArgs e)
	{
		ApplyFontSize(SizeSelector.Text);
	}

	private void ApplyFontSize(string? value)
	{
		// The size is parsed in the current culture, so "12,5" is 12.5 under a comma-decimal
		// culture. Values outside 6 to 96 inclusive, or text that does not parse, are ignored.
		if (!double.TryParse(value, NumberStyles.Number, CultureInfo.CurrentCulture, out var size) || size is < 6 or > 96) return;
		ActiveEditor.Selection.ApplyPropertyValue(TextElement.FontSizeProperty, size);
		QueueActiveSave();
		// Refreshing the controls rewrites the size box in the rounded form used for display.
		UpdateFormattingControls();
	}

	private void UpdateFormatModeGating()
	{
		// With no focused tab the default format is used for the checks.
		var format = _shell?.FocusedTab?.Note.NoteFormat ?? default;
		var formattingAllowed = NoteFormatCapabilityPolicy.FormattingAllowed(format);
		var underlineAllowed = NoteFormatCapabilityPolicy.UnderlineAllowed(format);
		VisualStyleMenu.IsEnabled = formattingAllowed;
		BoldButton.IsEnabled = formattingAllowed;
		ItalicButton.IsEnabled = formattingAllowed;
		StrikeButton.IsEnabled = formattingAllowed;
		ListMenuHost.IsEnabled = formattingAllowed;
		ChecklistButton.IsEnabled = formattingAllowed;
		OverflowMenuHost.IsEnabled = formattingAllowed;
		// The underline button needs both general formatting and underline to be allowed. The menu
		// item checks underline alone.
		UnderlineButton.IsEnabled = formattingAllowed && underlineAllowed;
		UnderlineFormatMenuItem.IsEnabled = underlineAllowed;
	}

	private void UpdateFormattingControls()
	{
		// The style shown comes from the original block JSON kept on the paragraph; without it the
		// style is "normal". While _updatingFormattingControls is set, the change handlers ignore
		// the values set in code.
		if (!IsLoaded || _updatingFormattingControls || ActiveEditorTab is null) return;
		UpdateFormatModeGating();
		var editor = ActiveEditor;
		RememberFormattingSelection(editor);
		_updatingFormattingControls = true;
		try
		{
			// When the caret is not directly in a paragraph, the first top-level block whose
			// content range contains it is used instead.
			var paragraph = editor.Selection.Start.Paragraph
				?? editor.Document.Blocks.FirstOrDefault(block => editor.Selection.Start.CompareTo(block.ContentStart) >= 0 && editor.Selection.Start.CompareTo(block.ContentEnd) <= 0);
			var originalJson = paragraph is null ? null : StructuredBlockProperties.GetOriginalBlockJson(paragraph);
			var block = string.IsNullOrWhiteSpace(originalJson) ? null : RichTextDocumentCodec.Deserialize(originalJson).Document?.Blocks.FirstOrDefault();
			var styleId = block is null ? "normal" : RichDocumentOperations.GetTextStyleId(block);
			if (!editor.Selection.IsEmpty)
			{
				var endParagraph = editor.Selection.End.Paragraph;
				if (endParagraph is not null && !ReferenceEquals(paragraph, endParagraph))
				{
					var endJson = StructuredBlockProperties.GetOriginalBlockJson(endParagraph);
					var endBlock = string.IsNullOrWhiteSpace(endJson) ? null : RichTextDocumentCodec.Deserialize(endJson).Document?.Blocks.FirstOrDefault();
					var endStyleId = endBlock is null ? "normal" : RichDocumentOperations.GetTextStyleId(endBlock);
					// If the selection ends in a paragraph of a different style, the style becomes
					// null. No selector item then matches, and the menu shows the default header.
					if (!string.Equals(styleId, endStyleId, StringComparison.OrdinalIgnoreCase)) styleId = null;
				}
			}
			StyleSelector.SelectedItem = StyleSelector.Items.OfType<ComboBoxItem>()
				.FirstOrDefault(item => string.Equals(item.Tag?.ToString(), styleId, StringComparison.OrdinalIgnoreCase));
			UpdateVisualStyleMenu(styleId);
			var inlineSelection = editor.Selection;
			var selectionUnderline = HasDecoration(inlineSelection, TextDecorationLocation.Underline);
			var selectionStrike = HasDecoration(inlineSelection, TextDecorationLocation.Strikethrough);
			var selectionChecklist = block?.ListKind == RichListKind.Checklist;
			var selectionBullets = block?.ListKind == RichListKind.Bulleted;
			var selectionNumbers = block?.ListKind == RichListKind.Numbered;
			// Mixed weights or styles return UnsetValue and fail these patterns, so the button
			// shows as inactive. Any weight from Bold upward counts as bold.
			SetFormatActive(BoldButton, inlineSelection.GetPropertyValue(TextElement.FontWeightProperty) is FontWeight w && w >= FontWeights.Bold);
			SetFormatActive(ItalicButton, inlineSelection.GetPropertyValue(TextElement.FontStyleProperty) is FontStyle s && s == FontStyles.Italic);
			SetFormatActive(UnderlineButton, selectionUnderline);
			SetFormatActive(StrikeButton, selectionStrike);
			SetFormatActive(ChecklistButton, selectionChecklist);
			OverflowStrike.IsChecked = selectionStrike;
			OverflowChecklist.IsChecked = selectionChecklist;
			BulletsMenuItem.IsChecked = selectionBullets;
			NumbersMenuItem.IsChecked = selectionNumbers;
			OverflowBullets.IsChecked = selectionBullets;
			OverflowNumbers.IsChecked = selectionNumbers;
			HighlightMenuItem.Header = SelectionHasHighlight(editor) ? "Highlight Color / Marker  ✓" : "Highlight Color / Marker";
			var sizeValue = editor.Selection.GetPropertyValue(TextElement.FontSizeProperty);
			// A mixed size leaves the box empty. A single size is rounded to one decimal, so
			// 10.666 shows as "10.7".
			SizeSelector.Text = sizeValue is double size ? Math.Round(size, 1).ToString(CultureInfo.CurrentCulture) : string.Empty;
			var family = editor.Selection.GetPropertyValue(TextElement.FontFamilyProperty);
			var familyName = family is FontFamily f ? f.Source : null;
			// If no item's text matches the family's Source, nothing is selected.
			FontSelector.SelectedItem = FontSelector.Items.OfType<ComboBoxItem>().FirstOrDefault(item => string.Equals(item.Content?.ToString(), familyName, StringComparison.OrdinalIgnoreCase));
		}
		finally { _updatingFormattingControls = false; }
	}

	/// <summary>
	/// ConfigureAwait(true) keeps the continuation on the UI thread, which the editor calls after
	/// it need.
	/// </summary>
	private async void OnUndoClicked(object sender, RoutedEventArgs e) => await UndoActiveEditorAsync().ConfigureAwait(true);
	private async void OnRedoClicked(object sender, RoutedEventArgs e) => await RedoActiveEditorAsync().ConfigureAwait(true);

	private void OnEditCommandClicked(object sender, RoutedEventArgs e)
	{
		var editor = ActiveEditor;
		var command = (sender as FrameworkElement)?.Tag?.ToString() switch
		{
			"Cut" => ApplicationCommands.Cut,
			"Copy" => ApplicationCommands.Copy,
			"Paste" => ApplicationCommands.Paste,
			"SelectAll" => ApplicationCommands.SelectAll,
			_ => null
		};
		if (command?.CanExecute(null, editor) == true) command.Execute(null, editor);
	}

	/// <summary>
	/// The pending style is applied and the editor flushed before undo, so those changes are
	/// already history steps. The menu refresh is queued at Background priority so it runs after
	/// the reload has been processed.
	/// </summary>
	private async Task UndoActiveEditorAsync()
	{
		ApplyPendingTextStyle();
		FlushActiveEditor();
		await TryApplyModelHistoryAsync(undo: true).ConfigureAwait(true);
		Dispatcher.BeginInvoke(UpdateUndoRedoState, DispatcherPriority.Background);
	}

	private void UndoActiveEditor() => UndoActiveEditorAsync().GetAwaiter().GetResult();

	private async Task RedoActiveEditorAsync()
	{
		ApplyPendingTextStyle();
		FlushActiveEditor();
		await TryApplyModelHistoryAsync(undo: false).ConfigureAwait(true);
		Dispatcher.BeginInvoke(UpdateUndoRedoState, DispatcherPriority.Background);
	}

	private void RedoActiveEditor() => RedoActiveEditorAsync().GetAwaiter().GetResult();

	/// <summary>
	/// Gives false when there is no tab, or when the session declines or returns no result. On
	/// success the tab and the editor are reloaded, and the caret goes to the position stored in
	/// the history entry.
	/// </summary>
	private async Task<bool> TryApplyModelHistoryAsync(bool undo)
	{
		var editor = ActiveEditor;
		var tab = ActiveEditorTab;
		if (tab is null) return false;
		var current = RichTextDocumentAdapter.FromFlowDocument(editor.Document);
		if (!(undo
			? tab.Note.DocumentSession.TryUndo(tab.NoteId, current, out var historyResult, !editor.IsReadOnly)
			: tab.Note.DocumentSession.TryRedo(tab.NoteId, current, out historyResult, !editor.IsReadOnly)) || historyResult is null) return false;
		tab.UpdateDocument(historyResult.Document, this, NoteTextHistoryUpdate.Preserve);
		ReloadActiveEditor(historyResult.Document, historyResult.CaretBlockIndex, historyResult.CaretCharacterOffset);
		return true;
	}

	private void UpdateUndoRedoState()
	{
		if (!IsLoaded) return;
		var tab = ActiveEditorTab;
		// Both items stay disabled while the editor is read-only or no tab is active.
		UndoMenuItem.IsEnabled = !ActiveEditor.IsReadOnly && tab?.Note.DocumentSession.CanUndo(tab.NoteId) == true;
		RedoMenuItem.IsEnabled = !ActiveEditor.IsReadOnly && tab?.Note.DocumentSession.CanRedo(tab.NoteId) == true;
	}

	private void OnTextColorClicked(object sender, RoutedEventArgs e)
	{
		// The Tag holds a colour string for BrushConverter. "Automatic", or a missing Tag, uses
		// the editor's own Foreground and marks the text as automatic.
		var value = (sender as FrameworkElement)?.Tag?.ToString() ?? "Automatic";
		var automatic = value == "Automatic";
		var brush = automatic ? ActiveEditor.Foreground : (Brush)new BrushConverter().ConvertFromString(value)!;
		ActiveEditor.Selection.ApplyPropertyValue(TextElement.ForegroundProperty, brush);
		SetAutomaticForeground(ActiveEditor.Document, ActiveEditor.Selection, automatic);
		QueueActiveSave();
	}

	private static void SetAutomaticForeground(FlowDocument document, TextRange selection, bool automatic)
	{
		// An empty selection marks the caret's parent element, or failing that its paragraph, so
		// text typed there takes the setting.
		if (selection.IsEmpty)
		{
			if (selection.Start.Parent is DependencyObject parent) StructuredBlockProperties.SetAutomaticForeground(parent, automatic);
			else if (selection.Start.Paragraph is Paragraph paragraph) StructuredBlockProperties.SetAutomaticForeground(paragraph, automatic);
			return;
		}
		// With a selection, each run that strictly overlaps it is marked. A run that only touches
		// the selection's start or end is left alone.
		foreach (var block in document.Blocks)
			foreach (var run in EnumerateRuns(block))
				if (run.ContentEnd.CompareTo(selection.Start) > 0 && run.ContentStart.CompareTo(selection.End) < 0)
					StructuredBlockProperties.SetAutomaticForeground(run, automatic);
	}
}
