/*
 * Handles the workspace's find selection, replace actions, outline and structure navigation,
 * sidebar and split layout, zoom, wrap and theme styling, and inline title renaming. Find and
 * navigation build a model with RichTextDocumentAdapter.FromFlowDocument and map a block id, index
 * and character offset back to TextPointers in the live FlowDocument, sharing
 * FindParagraphForFindBlock and TextPointerAtTextOffset. Theme code sets surface brushes from
 * ThemeResources and restyles document blocks through ThemeBlock, either for the whole document or
 * only for blocks overlapping inserted content. Rename handlers defer focus with
 * Dispatcher.BeginInvoke at Input priority and check visibility again before focusing the text
 * box.
 */
using Microsoft.Win32;
using Roost.Core.Models;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using NoteRoost.Services;
using System.Text.Json;
using NoteRoost.ViewModels;
using WinCursors = System.Windows.Input.Cursors;

namespace NoteRoost.Views;

public partial class WorkspaceView
{
    /// <summary>
    /// Tries two mappings from the match to a selection: first inside the matched paragraph, then
    /// by a character offset across the whole document. It returns false only if neither yields
    /// pointers. If the find box had keyboard focus, focus stays there so typing in it continues.
    /// </summary>
    private bool SelectRichFindMatch(RichFindMatch match)
    {
        var focusWasInFind=FindTextBox.IsKeyboardFocusWithin;
        var model=RichTextDocumentAdapter.FromFlowDocument(ActiveEditor.Document);
        // A negative BlockIndex means the index is unknown, so it is looked up by block id. An
        // index past the model's block count is reset to -1 on the next line, which skips the
        // direct path.
        var directBlockIndex=match.BlockIndex>=0?match.BlockIndex:model.Blocks.FindIndex(block=>block.Id==match.BlockId);
        if(directBlockIndex>=model.Blocks.Count)directBlockIndex=-1;
        var directParagraph=directBlockIndex>=0?FindParagraphForFindBlock(ActiveEditor.Document,model,directBlockIndex,match.BlockId):null;
        if(directParagraph is not null)
        {
            // Characters in the runs before the matched run are added to the match start. For
            // example, with runs "Hello " (6) and "world" (5), RunIndex 1 and Start 2, the
            // paragraph offset is 6+2=8.
            var runOffset=model.Blocks[directBlockIndex].Runs.Take(match.RunIndex).Sum(run=>run.Text.Length);
            var directStart=TextPointerAtTextOffset(directParagraph.ContentStart,runOffset+match.Start);
            var directEnd=TextPointerAtTextOffset(directParagraph.ContentStart,runOffset+match.Start+match.Length);
            if(directStart is not null&&directEnd is not null)
            {
                ActiveEditor.Selection.Select(directStart,directEnd);
                directParagraph.BringIntoView();
                if(!focusWasInFind)ActiveEditor.Focus();
                return true;
            }
        }
        // Fallback path: each block before the target adds its run text length plus 1 as a
        // separator. For blocks "abc" and "de", a match at Start 1 in the second block gives
        // 3+1+1=5. If no block has the id, target is null and the method returns false.
        var offset=0;
        foreach(var block in model.Blocks)
        {
            if(block.Id==match.BlockId)break;
            offset+=block.Runs.Sum(run=>run.Text.Length)+1;
        }
        var target=model.Blocks.FirstOrDefault(block=>block.Id==match.BlockId);
        if(target is not null)
        {
            offset+=target.Runs.Take(match.RunIndex).Sum(run=>run.Text.Length)+match.Start;
            var start=TextPointerAtTextOffset(ActiveEditor.Document.ContentStart,offset);
            var end=TextPointerAtTextOffset(ActiveEditor.Document.ContentStart,offset+match.Length);
            if(start is not null&&end is not null)
            {
                ActiveEditor.Selection.Select(start,end);
                if(!focusWasInFind)ActiveEditor.Focus();
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// A paragraph tagged with the same original block id is preferred. Otherwise the paragraph at
    /// blockIndex in flattened order is used, and an index past the end gives null.
    /// </summary>
    private static Paragraph? FindParagraphForFindBlock(FlowDocument document,RichTextDocument model,int blockIndex,string blockId)
    {
        var paragraphs=EnumerateFindParagraphs(document.Blocks).ToArray();
        var byId=paragraphs.FirstOrDefault(paragraph=>RichTextDocumentAdapter.GetOriginalBlockId(paragraph)==blockId);
        return byId??paragraphs.ElementAtOrDefault(blockIndex);
    }

    /// <summary>
    /// Yields paragraphs depth-first, descending into each list item's blocks and into sections.
    /// Other block types, such as tables, yield nothing.
    /// </summary>
    private static IEnumerable<Paragraph> EnumerateFindParagraphs(IEnumerable<Block> blocks)
    {
        foreach(var block in blocks)
        {
            switch(block)
            {
                case Paragraph paragraph:
                    yield return paragraph;
                    break;
                case List list:
                    foreach(var item in list.ListItems)
                        foreach(var paragraph in EnumerateFindParagraphs(item.Blocks))
                            yield return paragraph;
                    break;
                case Section section:
                    foreach(var paragraph in EnumerateFindParagraphs(section.Blocks))
                        yield return paragraph;
                    break;
            }
        }
    }

    /// <summary>
    /// Walks forward by context positions, counting text-run characters plus
    /// Environment.NewLine.Length for each LineBreak element. Because the test is &gt;=, an offset
    /// that lands exactly at the end of a run resolves inside that run. An offset beyond all
    /// counted text returns DocumentEnd.
    /// </summary>
    private static TextPointer? TextPointerAtTextOffset(TextPointer start,int offset)
    {
        var pointer=start;
        var current=0;
        while(true)
        {
            if(pointer.GetPointerContext(LogicalDirection.Forward)==TextPointerContext.Text)
            {
                var textHere=pointer.GetTextInRun(LogicalDirection.Forward);
                if(current+textHere.Length>=offset)return pointer.GetPositionAtOffset(offset-current);
                current+=textHere.Length;
            }
            else if(pointer.GetPointerContext(LogicalDirection.Forward)==TextPointerContext.ElementStart&&pointer.GetAdjacentElement(LogicalDirection.Forward) is LineBreak)
                current+=Environment.NewLine.Length;
            var next=pointer.GetNextContextPosition(LogicalDirection.Forward);
            if(next is null)break;
            pointer=next;
        }
        return start.DocumentEnd;
    }

    /// <summary>
    /// Only a non-empty selection is overwritten. After the save is queued, the selection moves to
    /// the next match.
    /// </summary>
    private void OnReplaceClicked(object sender,RoutedEventArgs e)
    {
        if(!ActiveEditor.Selection.IsEmpty)ActiveEditor.Selection.Text=ReplaceTextBox.Text;
        QueueActiveSave();
        SelectFindMatch(1);
    }

    /// <summary>
    /// Runs after a Yes confirmation, and only when matches exist and a tab is active. The
    /// replacement is done on the model rather than in the editor. The tab receives it with its
    /// text history cleared and with this view or SecondaryEditor as the source, depending on which
    /// editor is active. The editor is then reloaded from the new model and the find results are
    /// refreshed.
    /// </summary>
    private void OnReplaceAllClicked(object sender,RoutedEventArgs e)
    {
        var matches=CurrentMatches();
        if(matches.Count==0||ActiveEditorTab is null)return;
        if(MessageBox.Show(Window.GetWindow(this),$"Replace all {matches.Count} matches in this Note?","Replace All",MessageBoxButton.YesNo,MessageBoxImage.Question)!=MessageBoxResult.Yes)return;
        var document=RichTextDocumentAdapter.FromFlowDocument(ActiveEditor.Document);
        RichDocumentOperations.ReplaceAll(document,FindTextBox.Text,ReplaceTextBox.Text,MatchCaseCheckBox.IsChecked==true,WholeWordCheckBox.IsChecked==true);
        ActiveEditorTab.UpdateDocument(document,ReferenceEquals(ActiveEditor,PrimaryEditor)?this:SecondaryEditor,NoteTextHistoryUpdate.Clear);
        ReloadActiveEditor(document,0,0);
        UpdateFindResults(false);
    }

    private void OnOutlineItemClicked(object sender,RoutedEventArgs e)
    {
        NavigateToBlock((sender as FrameworkElement)?.Tag?.ToString());
    }

    /// <summary>
    /// Embedded-note items open through their own command. Heading items jump to their block, and
    /// any other item is ignored.
    /// </summary>
    private void OnStructureItemClicked(object sender,RoutedEventArgs e)
    {
        if((sender as FrameworkElement)?.Tag is not WorkspaceStructureItemViewModel item)return;
        if(item.IsEmbeddedNote)
        {
            item.EmbeddedNote?.OpenCommand.Execute(null);
            return;
        }
        if(item.IsHeading)NavigateToBlock(item.BlockId);
    }

    /// <summary>
    /// Blank ids and ids missing from the model are ignored. Otherwise the caret goes to the
    /// paragraph's start, the editor takes focus, and the paragraph is scrolled into view.
    /// </summary>
    private void NavigateToBlock(string? blockId)
    {
        if(string.IsNullOrWhiteSpace(blockId))return;
        var editor=ActiveEditor;
        var model=RichTextDocumentAdapter.FromFlowDocument(editor.Document);
        var modelIndex=model.Blocks.FindIndex(block=>block.Id==blockId);
        var block=modelIndex>=0?FindParagraphForFindBlock(editor.Document,model,modelIndex,blockId):null;
        if(block is not null)
        {
            editor.CaretPosition=block.ContentStart;
            editor.Focus();
            block.BringIntoView();
        }
    }

    private void ApplyPanelVisibility()
    {
        // The outline shows while the shell's OutlineVisible is on (OnToggleSidebarClicked); otherwise only its rail.
        var outline=_shell?.OutlineVisible==true;
        SidebarRail.Visibility=outline?Visibility.Collapsed:Visibility.Visible;
        SidebarContent.Visibility=outline?Visibility.Visible:Visibility.Collapsed;
        // outline is true only when _shell is non-null, and the null-forgiving access depends on
        // that. The splitter column is 5 wide while shown and 0 while hidden.
        SidePanelColumn.Width=outline?new GridLength(_shell!.SidebarWidth):GridLength.Auto;
        SidebarSplitterColumn.Width=new GridLength(outline?5:0);
        SidebarSplitter.Visibility=outline?Visibility.Visible:Visibility.Collapsed;
    }

    private void OnToggleSidebarClicked(object sender,RoutedEventArgs e)
    {
        // Only flips the shell flag, and does nothing without a shell.
        if(_shell is not null)_shell.OutlineVisible=!_shell.OutlineVisible;
    }

    private void OnSidebarDragCompleted(object sender,System.Windows.Controls.Primitives.DragCompletedEventArgs e)
    {
        // Keeps the dragged width only while the outline is shown, clamped to 210–360. A drag to
        // 400 stores 360 and resets the column to that width.
        if(_shell is null||!_shell.OutlineVisible)return;
        _shell.SidebarWidth=Math.Clamp(SidePanel.ActualWidth,210,360);
        SidePanelColumn.Width=new GridLength(_shell.SidebarWidth);
    }

    private void ApplyEditorViewSettings()
    {
        // With no shell, zoom is 100. A ZoomPercent of 125 scales both editors by 1.25.
        var scale=(_shell?.ZoomPercent??100)/100.0;
        PrimaryEditor.LayoutTransform=new ScaleTransform(scale,scale);
        SecondaryEditor.LayoutTransform=new ScaleTransform(scale,scale);
        // Wrap is on unless the shell explicitly says false. With wrap off, a 5000-wide page keeps
        // lines from wrapping and the horizontal scrollbar appears as needed. With wrap on, NaN
        // restores automatic page width.
        var wrap=_shell?.WordWrap!=false;
        var hScroll=wrap?ScrollBarVisibility.Disabled:ScrollBarVisibility.Auto;
        PrimaryEditor.HorizontalScrollBarVisibility=hScroll;
        SecondaryEditor.HorizontalScrollBarVisibility=hScroll;
        PrimaryEditor.Document.PageWidth=wrap?double.NaN:5000;
        SecondaryEditor.Document.PageWidth=wrap?double.NaN:5000;
    }

    private void ApplyTheme()
    {
        // Brushes are read only after Apply, and a missing shell falls back to the System theme.
        ThemeResources.Apply(_shell?.Theme??WorkspaceTheme.System);
        var content=ThemeResources.Brush("ContentBackgroundBrush");
        var pane=ThemeResources.Brush("PaneBackgroundBrush");
        var text=ThemeResources.Brush("PrimaryTextBrush");
        WorkspaceRoot.Background=ThemeResources.Brush("ShellBackgroundBrush");
        BreadcrumbSurface.Background=pane;
        ToolbarSurface.Background=ThemeResources.Brush("ShellBackgroundBrush");
        ContextSurface.Background=content;
        EditorSurface.Background=content;
        SplitSurface.Background=content;
        StatusSurface.Background=pane;
        SidePanel.Background=pane;
        Foreground=text;
        PrimaryEditor.Background=content;
        SecondaryEditor.Background=content;
        PrimaryEditor.Foreground=text;
        SecondaryEditor.Foreground=text;
        PrimaryEditor.CaretBrush=text;
        SecondaryEditor.CaretBrush=text;
        ApplyDocumentTheme(PrimaryEditor.Document);
        ApplyDocumentTheme(SecondaryEditor.Document);
    }

    /// <summary>
    /// Only top-level blocks are passed in, and ThemeBlock reaches their runs and table cells.
    /// </summary>
    private void ApplyDocumentTheme(FlowDocument document)
    {
        document.Foreground=ThemeResources.Brush("DocumentText");
        var brushes=DocumentThemeBrushes.Current();
        foreach(var block in document.Blocks)ThemeBlock(block,brushes);
    }

    /// <summary>
    /// Starts at the top-level block holding the insertion start, or at the first block if none is
    /// found. It walks forward until a block begins at or after the range end, and themes only
    /// blocks whose content ends after the range start, which means the blocks overlapping the
    /// insertion.
    /// </summary>
    private static void ApplyInsertedContentTheme(FlowDocument document,TextRange insertedRange)
    {
        var brushes=DocumentThemeBrushes.Current();
        var block=EnclosingTopLevelBlock(document,insertedRange.Start)??document.Blocks.FirstBlock;
        while(block is not null&&block.ContentStart.CompareTo(insertedRange.End)<0)
        {
            if(block.ContentEnd.CompareTo(insertedRange.Start)>0)ThemeBlock(block,brushes);
            block=block.NextBlock;
        }
    }

    /// <summary>
    /// Climbs TextElement parents until reaching an element whose parent is the document itself. It
    /// returns null when the pointer's parent is not a block in that chain.
    /// </summary>
    private static Block? EnclosingTopLevelBlock(FlowDocument document,TextPointer pointer)
    {
        DependencyObject? parent=pointer.Parent;
        while(parent is TextElement element&&!ReferenceEquals(element.Parent,document))
            parent=element.Parent;
        return parent as Block;
    }

    /// <summary>
    /// A paragraph whose font family is exactly "Consolas" counts as a code block. It gets the code
    /// background and foreground, and its runs are left alone.
    /// </summary>
    private static void ThemeBlock(Block block,DocumentThemeBrushes brushes)
    {
        var codeBlock=block is Paragraph { FontFamily.Source: "Consolas" };
        if(codeBlock&&block is Paragraph codeParagraph)
        {
            codeParagraph.Background=brushes.CodeBackground;
            codeParagraph.Foreground=brushes.Foreground;
        }
        foreach(var run in EnumerateRuns(block))
        {
            var family=run.FontFamily?.Source??string.Empty;
            if(codeBlock)continue;
            // In other blocks, runs in a Cascadia Mono or Consolas family get the code background.
            // A run keeps its own background when that value is set locally and is not a fully
            // transparent solid brush; unset or alpha-0 backgrounds are replaced.
            if(family.Contains("Cascadia Mono",StringComparison.OrdinalIgnoreCase)||
               family.Contains("Consolas",StringComparison.OrdinalIgnoreCase))
            {
                var value=run.ReadLocalValue(TextElement.BackgroundProperty);
                if(value!=DependencyProperty.UnsetValue&&
                   (value is not SolidColorBrush highlight||highlight.Color.A!=0))continue;
                run.Background=brushes.CodeBackground;
            }
        }
        // For tables, every cell gets the border brush. A first-row cell gets the header
        // background unless its Background is the shared Brushes.Transparent instance, and this
        // includes cells whose Background is null, since brushes compare by reference.
        if(block is not Table table)return;
        var rowIndex=0;
        foreach(var row in table.RowGroups.SelectMany(group=>group.Rows))
        {
            foreach(var cell in row.Cells)
            {
                cell.BorderBrush=brushes.TableBorder;
                if(rowIndex==0&&cell.Background!=Brushes.Transparent)
                    cell.Background=brushes.HeaderBackground;
            }
            rowIndex++;
        }
    }

    /// <summary>
    /// Only a left double-click starts the rename. Focus and select-all are deferred, and they are
    /// skipped if the rename box did not become visible.
    /// </summary>
    private void OnSplitTitleDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if(e.ChangedButton!=MouseButton.Left||e.ClickCount<2)
            return;
        if((sender as FrameworkElement)?.DataContext is not WorkspaceTabViewModel tab)
            return;
        tab.Note.BeginRename();
        Dispatcher.BeginInvoke(() =>
        {
            if(SplitRenameEditor.Visibility!=Visibility.Visible)
                return;
            SplitRenameEditor.Focus();
            SplitRenameEditor.SelectAll();
        },DispatcherPriority.Input);
        e.Handled=true;
    }

    private void OnRenameActiveNoteClicked(object sender, RoutedEventArgs e)
        => RenameActiveNoteOnItsRow();

    /// <summary>
    /// Requires an active tab whose note can be renamed. A collapsed right pane is expanded first.
    /// The deferred step forces layout, scrolls the note's row in ContextNotesList into view, and
    /// then begins the rename.
    /// </summary>
    private void RenameActiveNoteOnItsRow()
    {
        if(_shell?.ActiveTab is not { } tab||!tab.Note.CanRename)
            return;
        if(Window.GetWindow(this) is not { } window)
            return;
        if(window.DataContext is HomeViewModel { IsRightPaneExpanded:false } home)
            home.ToggleRightPaneCommand.Execute(null);
        window.Dispatcher.BeginInvoke(() =>
        {
            window.UpdateLayout();

            if(window.FindName("ContextNotesList") is ItemsControl noteList&&
               noteList.ItemsSource is not null)
            {
                var noteRow=noteList.ItemsSource.Cast<object>().FirstOrDefault(
                    entry => entry is LibraryNoteItemViewModel noteItem&&noteItem.NoteId==tab.NoteId);
                if(noteRow is not null&&
                   noteList.ItemContainerGenerator.ContainerFromItem(noteRow) is FrameworkElement container)
                {
                    container.BringIntoView();
                }
            }

            tab.Note.BeginRename();
        },DispatcherPriority.Input);
    }

/// <summary>
/// Acts only while the tab's title is being renamed. It records the matching primary or secondary
/// editor as last focused, then defers focus and select-all until the box is still renaming and
/// visible.
/// </summary>
private void OnTabRenameLoaded(object sender,RoutedEventArgs e)
{
    if(sender is not TextBox editor||editor.DataContext is not WorkspaceTabViewModel tab)return;
    if(tab.Note is not {IsRenamingTitle:true})return;

    if(ReferenceEquals(tab,_secondaryTab))
        _lastFocusedEditor=SecondaryEditor;
    else if(ReferenceEquals(tab,_primaryTab))
        _lastFocusedEditor=PrimaryEditor;

    Dispatcher.BeginInvoke(() =>
    {
        if(tab.Note is not {IsRenamingTitle:true}||editor.Visibility!=Visibility.Visible)return;
        editor.Focus();
        editor.SelectAll();
    },DispatcherPriority.Input);
}

/// <summary>
/// Losing focus commits the rename. On failure, the error becomes the box's tooltip and focus is
/// queued back to the box.
/// </summary>
private void OnTabRenameLostFocus(object sender,KeyboardFocusChangedEventArgs e)
{
    if(sender is not TextBox editor||editor.DataContext is not WorkspaceTabViewModel tab||!tab.Note.IsRenamingTitle)return;
    if(!tab.Note.CommitRename())
    {
        editor.ToolTip=tab.Note.TitleRenameError;
        Dispatcher.BeginInvoke(editor.Focus);
    }
}

/// <summary>
/// Escape cancels and Enter commits, and both mark the key handled. A failed commit shows the error
/// as a tooltip and leaves focus in the box.
/// </summary>
private void OnTabRenamePreviewKeyDown(object sender,KeyEventArgs e)
{
    if(sender is not TextBox editor||editor.DataContext is not WorkspaceTabViewModel tab)return;
    if(e.Key==Key.Escape)
    {
        tab.Note.CancelRename();
        ActiveEditor.Focus();
        e.Handled=true;
        return;
    }
    if(e.Key==Key.Enter)
    {
        if(tab.Note.CommitRename())
            ActiveEditor.Focus();
        else
            editor.ToolTip=tab.Note.TitleRenameError;
        e.Handled=true;
    }
}

    /// <summary>
    /// Depth-first pre-order search that returns the first descendant of type T. The root itself is
    /// not tested.
    /// </summary>
    private static T? FindDescendant<T>(DependencyObject root) where T:DependencyObject
    {
        for(var index=0;index<VisualTreeHelper.GetChildrenCount(root);index++)
        {
            var child=VisualTreeHelper.GetChild(root,index);
            if(child is T typed)return typed;
            var nested=FindDescendant<T>(child);
            if(nested is not null)return nested;
        }
        return null;
    }
    /// <summary>
    /// Same search, but a match must also have exactly this DataContext instance.
    /// </summary>
    private static T? FindDescendantForDataContext<T>(DependencyObject root,object? dataContext) where T:FrameworkElement
    {
        for(var index=0;index<VisualTreeHelper.GetChildrenCount(root);index++)
        {
            var child=VisualTreeHelper.GetChild(root,index);
            if(child is T typed&&ReferenceEquals(typed.DataContext,dataContext))return typed;
            var nested=FindDescendantForDataContext<T>(child,dataContext);
            if(nested is not null)return nested;
        }
        return null;
    }

    /// <summary>
    /// Climbs visual parents from the clicked element to its TreeViewItem, then selects and focuses
    /// that item so the right-click applies to the row under the cursor.
    /// </summary>
    private void OnStructureTreePreviewMouseRightButtonDown(object sender,MouseButtonEventArgs e)
    {
        DependencyObject? dependencyObject=e.OriginalSource as DependencyObject;
        while(dependencyObject is not null&&dependencyObject is not TreeViewItem)
            dependencyObject=VisualTreeHelper.GetParent(dependencyObject);
        if(dependencyObject is TreeViewItem item)
        {
            item.IsSelected=true;
            item.Focus();
        }
    }

    private void OnSplitDragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
    {
        if(_shell is null||ActualWidth<=0)return;
        // The ratio is the editor width over the combined width, clamped to 0.2–0.8, and Math.Max
        // keeps the divisor at least 1. Widths 600 and 400 give 0.6.
        _shell.SplitRatio=Math.Clamp(EditorSurface.ActualWidth/Math.Max(1,EditorSurface.ActualWidth+SplitSurface.ActualWidth),0.2,0.8);
    }

    private void OnSplitPopOutClicked(object sender, RoutedEventArgs e)
    {
        // Opens the split tab's note in compact form, if there is one.
        _shell?.SplitTab?.Note.OpenCompactCommand.Execute(null);
    }

    private void OnReturnToLibraryClicked(object sender,RoutedEventArgs e)
    {
        // Acts only when the window's DataContext is a HomeViewModel.
        if(Window.GetWindow(this)?.DataContext is HomeViewModel model)model.ReturnToLibraryCommand.Execute(null);
    }

    /// <summary>
    /// Shows the version's text projection in a read-only, wrapping text box inside a modal window
    /// centered on the owner.
    /// </summary>
    private void OnVersionPreviewClicked(object sender,RoutedEventArgs e)
    {
        if((sender as FrameworkElement)?.DataContext is not WorkspaceVersionViewModel version)return;
        var preview=new TextBox
        {
            Text=version.Model.TextProjection,
            IsReadOnly=true,AcceptsReturn=true,TextWrapping=TextWrapping.Wrap,
            VerticalScrollBarVisibility=ScrollBarVisibility.Auto,Padding=new Thickness(14),
            BorderThickness=new Thickness(0)
        };
        var window=new Window
        {
            Title="Version History Preview · "+version.Timestamp,Content=preview,
            Width=620,Height=520,Owner=Window.GetWindow(this),WindowStartupLocation=WindowStartupLocation.CenterOwner,
            ShowInTaskbar=false
        };
        DialogTheme.Apply(window);
        window.ShowDialog();
    }

    private void OnNewNoteClicked(object sender, RoutedEventArgs e)
    {
        _shell?.NewNoteCommand.Execute(null);
    }

    /// <summary>
    /// Opens the Markdown file dialog only when the window's DataContext is a HomeViewModel.
    /// </summary>
    private void OnOpenMarkdownFileClicked(object sender, RoutedEventArgs e)
    {
        if(Window.GetWindow(this) is { DataContext: HomeViewModel model } window)
            FileActivationDialogs.ShowOpenMarkdownDialog(window,model);
    }
}
