using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace NoteRoost.Views;

public partial class WorkspaceView : UserControl
{
    internal WorkspaceView WorkspaceUserControlRoot = null!;
    internal Grid WorkspaceRoot = null!;
    internal Border BreadcrumbSurface = null!;
    internal Border ContextRevealContent = null!;
    internal ToggleButton ContextSwitcherToggle = null!;
    internal Popup ContextSwitcherPopup = null!;
    internal TextBox SwitcherSearchBox = null!;
    internal Border CommandSurface = null!;
    internal Menu WorkspaceMenu = null!;
    internal MenuItem UndoMenuItem = null!;
    internal MenuItem RedoMenuItem = null!;
    internal MenuItem FormatSpellCheckMenu = null!;
    internal MenuItem UnderlineFormatMenuItem = null!;
    internal MenuItem HighlightMenuItem = null!;
    internal Border ToolbarSurface = null!;
    internal ComboBox StyleSelector = null!;
    internal ComboBox FontSelector = null!;
    internal ComboBox SizeSelector = null!;
    internal ColumnDefinition ToolbarCenterColumn = null!;
    internal StackPanel FormattingGroup = null!;
    internal MenuItem VisualStyleMenu = null!;
    internal Button BoldButton = null!;
    internal Button ItalicButton = null!;
    internal Button UnderlineButton = null!;
    internal Button StrikeButton = null!;
    internal Menu ListMenuHost = null!;
    internal MenuItem ListMenu = null!;
    internal MenuItem BulletsMenuItem = null!;
    internal MenuItem NumbersMenuItem = null!;
    internal Button ChecklistButton = null!;
    internal Menu OverflowMenuHost = null!;
    internal MenuItem OverflowMenu = null!;
    internal MenuItem OverflowStrike = null!;
    internal MenuItem OverflowBullets = null!;
    internal MenuItem OverflowNumbers = null!;
    internal MenuItem OverflowChecklist = null!;
    internal Button WorkspaceHoldPin = null!;
    internal MenuItem PanelsMenu = null!;
    internal Border ContextSurface = null!;
    internal Border ReadOnlyLifecycleBanner = null!;
    internal Border FindPanel = null!;
    internal WrapPanel FindControlsPanel = null!;
    internal TextBox FindTextBox = null!;
    internal TextBox ReplaceTextBox = null!;
    internal CheckBox MatchCaseCheckBox = null!;
    internal CheckBox WholeWordCheckBox = null!;
    internal Button ReplaceButton = null!;
    internal Button ReplaceAllButton = null!;
    internal TextBlock FindResultLabel = null!;
    internal ColumnDefinition SidePanelColumn = null!;
    internal ColumnDefinition SidebarSplitterColumn = null!;
    internal ColumnDefinition MainEditorColumn = null!;
    internal ColumnDefinition SplitDividerColumn = null!;
    internal ColumnDefinition SplitEditorColumn = null!;
    internal Border SidePanel = null!;
    internal Grid SidebarRail = null!;
    internal DockPanel SidebarContent = null!;
    internal TreeView StructureTree = null!;
    internal GridSplitter SidebarSplitter = null!;
    internal Border EditorSurface = null!;
    internal RichTextBox PrimaryEditor = null!;
    internal Grid EmptyContextOverlay = null!;
    internal TextBlock ClickToCreateNotePrompt = null!;
    internal GridSplitter SplitDivider = null!;
    internal Border SplitSurface = null!;
    internal Border SplitTypeBadge = null!;
    internal TextBlock SplitTitleDisplay = null!;
    internal TextBox SplitRenameEditor = null!;
    internal RichTextBox SecondaryEditor = null!;
    internal Border StatusSurface = null!;
    internal Button RetrySaveButton = null!;

    public void InitializeComponent()
    {
        WorkspaceUserControlRoot = this;
        DataContextChanged += OnWorkspaceDataContextChanged;

        var editorContextMenu = new ContextMenu();
        AddMenuItems(editorContextMenu, OnInsertLinkClicked, 1);
        LabelLast(editorContextMenu, ("Insert Link…", null));
        var contextSpellCheckMenu = new MenuItem();
        contextSpellCheckMenu.SubmenuOpened += OnSpellCheckSubmenuOpened;
        editorContextMenu.Items.Add(contextSpellCheckMenu);
        AddMenuItems(editorContextMenu, OnTableEditClicked, 8);
        AddMenuItems(editorContextMenu, OnImageActionClicked, 8);
        AddMenuItems(editorContextMenu, OnCreateEmptySubnoteClicked, 1);
        AddMenuItems(editorContextMenu, OnHeadingSubnoteClicked, 2);
        LabelLast(editorContextMenu, ("Copy Heading Section to Embedded Note", "Copy"), ("Move Heading Section to Embedded Note", "Move"));
        AddMenuItems(editorContextMenu, OnEmbeddedNoteActionClicked, 4);
        LabelLast(editorContextMenu, ("Open Embedded Note", "Open"), ("Edit Embedded Note", "Edit"), ("Pop Out Embedded Note", "PopOut"), ("Convert Embedded Note to Text", "Remove"));
        AddMenuItems(editorContextMenu, OnCodeActionClicked, 8);

        WorkspaceRoot = new Grid();
        for (var row = 0; row < 6; row++)
        {
            WorkspaceRoot.RowDefinitions.Add(new RowDefinition
            {
                Height = row == 4 ? new GridLength(1, GridUnitType.Star) : GridLength.Auto
            });
        }

        BreadcrumbSurface = new Border();
        ContextRevealContent = new Border();
        ContextRevealContent.KeyDown += OnContextRevealKey;
        var breadcrumbPanel = new StackPanel { Orientation = Orientation.Horizontal };
        CreateButton(breadcrumbPanel, OnReturnToLibraryClicked);
        ContextSwitcherToggle = new ToggleButton();
        breadcrumbPanel.Children.Add(ContextSwitcherToggle);
        SwitcherSearchBox = new TextBox();
        SwitcherSearchBox.PreviewKeyDown += OnSwitcherSearchPreviewKeyDown;
        ContextSwitcherPopup = new Popup { Child = SwitcherSearchBox };
        breadcrumbPanel.Children.Add(ContextSwitcherPopup);
        ContextRevealContent.Child = breadcrumbPanel;
        BreadcrumbSurface.Child = ContextRevealContent;
        PlaceInGrid(WorkspaceRoot, BreadcrumbSurface, 0, 0);

        CommandSurface = new Border();
        WorkspaceMenu = new Menu();
        AddMenuItems(WorkspaceMenu, OnNewNoteClicked, 1);
        AddMenuItems(WorkspaceMenu, OnOpenMarkdownFileClicked, 1);
        AddMenuItems(WorkspaceMenu, OnImportFileAsNoteClicked, 1);
        AddMenuItems(WorkspaceMenu, OnSaveExternalFileClicked, 1);
        AddMenuItems(WorkspaceMenu, OnSaveExternalFileAsClicked, 1);
        AddMenuItems(WorkspaceMenu, OnRenameActiveNoteClicked, 1);
        AddMenuItems(WorkspaceMenu, OnPrintCurrentNoteClicked, 1);
        AddMenuItems(WorkspaceMenu, OnExportClicked, 3);
        LabelLast(WorkspaceMenu, ("Export as Markdown…", "Markdown"), ("Export as Text…", "Text"), ("Export as Rich Text…", "Rtf"));
        UndoMenuItem = CreateMenuItem(WorkspaceMenu, OnUndoClicked);
        RedoMenuItem = CreateMenuItem(WorkspaceMenu, OnRedoClicked);
        AddMenuItems(WorkspaceMenu, OnEditCommandClicked, 3);
        AddMenuItems(WorkspaceMenu, OnPastePlainTextClicked, 1);
        AddMenuItems(WorkspaceMenu, OnShowFindClicked, 1);
        AddMenuItems(WorkspaceMenu, OnShowReplaceClicked, 1);
        LabelLast(WorkspaceMenu, ("Paste as Plain Text", null), ("Find…", null), ("Replace…", null));
        AddMenuItems(WorkspaceMenu, OnEditCommandClicked, 1);
        AddMenuItems(WorkspaceMenu, OnInsertLinkClicked, 1);
        LabelLast(WorkspaceMenu, ("Insert Link…", null));
        AddMenuItems(WorkspaceMenu, OnInsertImageClicked, 1);
        AddMenuItems(WorkspaceMenu, OnImageActionClicked, 1);
        AddMenuItems(WorkspaceMenu, OnInsertTableClicked, 1);
        AddMenuItems(WorkspaceMenu, OnInsertTabularTableClicked, 1);
        AddMenuItems(WorkspaceMenu, OnInsertBlockClicked, 8);
        AddMenuItems(WorkspaceMenu, OnInsertInkClicked, 1);
        AddMenuItems(WorkspaceMenu, OnCreateEmptySubnoteClicked, 1);
        AddMenuItems(WorkspaceMenu, OnFormatNoteClicked, 3);
        FormatSpellCheckMenu = new MenuItem();
        FormatSpellCheckMenu.SubmenuOpened += OnSpellCheckSubmenuOpened;
        WorkspaceMenu.Items.Add(FormatSpellCheckMenu);
        AddMenuItems(WorkspaceMenu, OnFormatClicked, 2);
        UnderlineFormatMenuItem = CreateMenuItem(WorkspaceMenu, OnFormatClicked);
        AddMenuItems(WorkspaceMenu, OnFormatClicked, 2);
        AddMenuItems(WorkspaceMenu, OnTextColorClicked, 8);
        HighlightMenuItem = new MenuItem();
        AddMenuItems(HighlightMenuItem, OnHighlightColorClicked, 7);
        WorkspaceMenu.Items.Add(HighlightMenuItem);
        AddMenuItems(WorkspaceMenu, OnFormatClicked, 5);
        AddMenuItems(WorkspaceMenu, OnBlockFormatClicked, 8);
        CommandSurface.Child = WorkspaceMenu;
        PlaceInGrid(WorkspaceRoot, CommandSurface, 1, 0);

        ToolbarSurface = new Border();
        ToolbarSurface.SizeChanged += OnToolbarLayoutChanged;
        var toolbarGrid = new Grid();
        toolbarGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        ToolbarCenterColumn = new ColumnDefinition();
        toolbarGrid.ColumnDefinitions.Add(ToolbarCenterColumn);
        toolbarGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var compactToolbar = new StackPanel { Orientation = Orientation.Horizontal };
        StyleSelector = new ComboBox();
        StyleSelector.SelectionChanged += OnStyleChanged;
        compactToolbar.Children.Add(StyleSelector);
        FontSelector = new ComboBox();
        FontSelector.SelectionChanged += OnFontChanged;
        compactToolbar.Children.Add(FontSelector);
        SizeSelector = new ComboBox();
        SizeSelector.SelectionChanged += OnSizeChanged;
        SizeSelector.LostKeyboardFocus += OnSizeEntryCommitted;
        compactToolbar.Children.Add(SizeSelector);
        AddButtons(compactToolbar, OnFormatClicked, 4);
        var compactColorMenu = new Menu();
        AddMenuItems(compactColorMenu, OnTextColorClicked, 8);
        AddMenuItems(compactColorMenu, OnHighlightColorClicked, 7);
        compactToolbar.Children.Add(compactColorMenu);
        AddButtons(compactToolbar, OnFormatClicked, 5);
        AddButtons(compactToolbar, OnBlockFormatClicked, 3);
        AddButtons(compactToolbar, OnFormatClicked, 1);
        PlaceInGrid(toolbarGrid, compactToolbar, 0, 0);

        FormattingGroup = new StackPanel { Orientation = Orientation.Horizontal };
        var visualStyleHost = new Menu();
        VisualStyleMenu = new MenuItem();
        AddMenuItems(VisualStyleMenu, OnStyleMenuClicked, 7);
        visualStyleHost.Items.Add(VisualStyleMenu);
        FormattingGroup.Children.Add(visualStyleHost);
        BoldButton = CreateButton(FormattingGroup, OnFormatClicked);
        ItalicButton = CreateButton(FormattingGroup, OnFormatClicked);
        UnderlineButton = CreateButton(FormattingGroup, OnFormatClicked);
        StrikeButton = CreateButton(FormattingGroup, OnFormatClicked);
        ListMenuHost = new Menu();
        ListMenu = new MenuItem();
        BulletsMenuItem = CreateMenuItem(ListMenu, OnFormatClicked);
        NumbersMenuItem = CreateMenuItem(ListMenu, OnFormatClicked);
        ListMenuHost.Items.Add(ListMenu);
        FormattingGroup.Children.Add(ListMenuHost);
        ChecklistButton = CreateButton(FormattingGroup, OnFormatClicked);
        OverflowMenuHost = new Menu();
        OverflowMenu = new MenuItem();
        OverflowStrike = CreateMenuItem(OverflowMenu, OnFormatClicked);
        OverflowBullets = CreateMenuItem(OverflowMenu, OnFormatClicked);
        OverflowNumbers = CreateMenuItem(OverflowMenu, OnFormatClicked);
        OverflowChecklist = CreateMenuItem(OverflowMenu, OnFormatClicked);
        OverflowMenuHost.Items.Add(OverflowMenu);
        FormattingGroup.Children.Add(OverflowMenuHost);
        PlaceInGrid(toolbarGrid, FormattingGroup, 0, 1);

        var toolbarEnd = new StackPanel { Orientation = Orientation.Horizontal };
        WorkspaceHoldPin = new Button();
        toolbarEnd.Children.Add(WorkspaceHoldPin);
        var panelsHost = new Menu();
        PanelsMenu = new MenuItem();
        panelsHost.Items.Add(PanelsMenu);
        toolbarEnd.Children.Add(panelsHost);
        PlaceInGrid(toolbarGrid, toolbarEnd, 0, 2);
        ToolbarSurface.Child = toolbarGrid;
        PlaceInGrid(WorkspaceRoot, ToolbarSurface, 2, 0);

        ContextSurface = new Border();
        var contextPanel = new StackPanel();
        ReadOnlyLifecycleBanner = new Border();
        contextPanel.Children.Add(ReadOnlyLifecycleBanner);
        FindPanel = new Border { Visibility = Visibility.Collapsed };
        FindPanel.SizeChanged += OnFindPanelSizeChanged;
        FindControlsPanel = new WrapPanel();
        FindTextBox = new TextBox();
        FindTextBox.TextChanged += OnFindTextChanged;
        FindTextBox.PreviewKeyDown += OnFindTextBoxPreviewKeyDown;
        FindTextBox.GotKeyboardFocus += OnFindTextBoxGotKeyboardFocus;
        FindControlsPanel.Children.Add(FindTextBox);
        ReplaceTextBox = new TextBox();
        FindControlsPanel.Children.Add(ReplaceTextBox);
        MatchCaseCheckBox = CreateFindOptionCheckBox();
        MatchCaseCheckBox.Content = "Match case";
        WholeWordCheckBox = CreateFindOptionCheckBox();
        WholeWordCheckBox.Content = "Whole word";
        CreateButton(FindControlsPanel, OnFindPreviousClicked).Content = "Previous";
        CreateButton(FindControlsPanel, OnFindNextClicked).Content = "Next";
        ReplaceButton = CreateButton(FindControlsPanel, OnReplaceClicked);
        ReplaceButton.Content = "Replace";
        ReplaceAllButton = CreateButton(FindControlsPanel, OnReplaceAllClicked);
        ReplaceAllButton.Content = "Replace All";
        FindResultLabel = new TextBlock();
        FindControlsPanel.Children.Add(FindResultLabel);
        CreateButton(FindControlsPanel, OnCloseFindClicked).Content = "✕";
        FindPanel.Child = FindControlsPanel;
        contextPanel.Children.Add(FindPanel);
        ContextSurface.Child = contextPanel;
        PlaceInGrid(WorkspaceRoot, ContextSurface, 3, 0);

        var editorGrid = new Grid();
        SidePanelColumn = new ColumnDefinition { Width = GridLength.Auto };
        SidebarSplitterColumn = new ColumnDefinition { Width = GridLength.Auto };
        MainEditorColumn = new ColumnDefinition();
        SplitDividerColumn = new ColumnDefinition { Width = GridLength.Auto };
        SplitEditorColumn = new ColumnDefinition { Width = GridLength.Auto };
        editorGrid.ColumnDefinitions.Add(SidePanelColumn);
        editorGrid.ColumnDefinitions.Add(SidebarSplitterColumn);
        editorGrid.ColumnDefinitions.Add(MainEditorColumn);
        editorGrid.ColumnDefinitions.Add(SplitDividerColumn);
        editorGrid.ColumnDefinitions.Add(SplitEditorColumn);

        SidePanel = new Border();
        var sidePanelGrid = new Grid();
        SidebarRail = new Grid();
        CreateButton(SidebarRail, OnToggleSidebarClicked);
        sidePanelGrid.Children.Add(SidebarRail);
        SidebarContent = new DockPanel();
        DockPanel.SetDock(CreateButton(SidebarContent, OnToggleSidebarClicked), Dock.Top);
        StructureTree = new TreeView();
        StructureTree.PreviewMouseRightButtonDown += OnStructureTreePreviewMouseRightButtonDown;
        SidebarContent.Children.Add(StructureTree);
        sidePanelGrid.Children.Add(SidebarContent);
        SidePanel.Child = sidePanelGrid;
        PlaceInGrid(editorGrid, SidePanel, 0, 0);

        SidebarSplitter = new GridSplitter();
        SidebarSplitter.DragCompleted += OnSidebarDragCompleted;
        PlaceInGrid(editorGrid, SidebarSplitter, 0, 1);

        EditorSurface = new Border();
        var editorHost = new Grid();
        PrimaryEditor = new RichTextBox { ContextMenu = editorContextMenu };
        PrimaryEditor.TextChanged += OnPrimaryEditorTextChanged;
        PrimaryEditor.SelectionChanged += OnPrimaryEditorSelectionChanged;
        PrimaryEditor.GotKeyboardFocus += OnPrimaryEditorGotKeyboardFocus;
        PrimaryEditor.PreviewKeyDown += OnEditorPreviewKeyDown;
        PrimaryEditor.PreviewMouseWheel += OnEditorPreviewMouseWheel;
        PrimaryEditor.PreviewMouseLeftButtonDown += OnEditorPreviewMouseLeftButtonDown;
        PrimaryEditor.AddHandler(DropEvent, new DragEventHandler(OnEditorDrop), handledEventsToo: true);
        PrimaryEditor.AddHandler(DragOverEvent, new DragEventHandler(OnEditorDragOver), handledEventsToo: true);
        editorHost.Children.Add(PrimaryEditor);
        EmptyContextOverlay = new Grid();
        EmptyContextOverlay.MouseDown += OnEmptyContextOverlayMouseDown;
        ClickToCreateNotePrompt = new TextBlock();
        ClickToCreateNotePrompt.PreviewKeyDown += OnClickToCreateNotePromptPreviewKeyDown;
        EmptyContextOverlay.Children.Add(ClickToCreateNotePrompt);
        editorHost.Children.Add(EmptyContextOverlay);
        EditorSurface.Child = editorHost;
        PlaceInGrid(editorGrid, EditorSurface, 0, 2);

        SplitDivider = new GridSplitter();
        SplitDivider.DragCompleted += OnSplitDragCompleted;
        PlaceInGrid(editorGrid, SplitDivider, 0, 3);

        SplitSurface = new Border();
        var splitPanel = new DockPanel();
        var splitHeader = new StackPanel { Orientation = Orientation.Horizontal };
        SplitTypeBadge = new Border();
        splitHeader.Children.Add(SplitTypeBadge);
        SplitTitleDisplay = new TextBlock();
        SplitTitleDisplay.PreviewMouseDown += OnSplitTitleDoubleClick;
        splitHeader.Children.Add(SplitTitleDisplay);
        SplitRenameEditor = new TextBox();
        SplitRenameEditor.Loaded += OnTabRenameLoaded;
        SplitRenameEditor.LostKeyboardFocus += OnTabRenameLostFocus;
        SplitRenameEditor.PreviewKeyDown += OnTabRenamePreviewKeyDown;
        splitHeader.Children.Add(SplitRenameEditor);
        CreateButton(splitHeader, OnSplitPopOutClicked);
        DockPanel.SetDock(splitHeader, Dock.Top);
        splitPanel.Children.Add(splitHeader);
        SecondaryEditor = new RichTextBox { ContextMenu = editorContextMenu };
        SecondaryEditor.AddHandler(DropEvent, new DragEventHandler(OnEditorDrop), handledEventsToo: true);
        SecondaryEditor.AddHandler(DragOverEvent, new DragEventHandler(OnEditorDragOver), handledEventsToo: true);
        SecondaryEditor.TextChanged += OnSecondaryEditorTextChanged;
        SecondaryEditor.SelectionChanged += OnPrimaryEditorSelectionChanged;
        SecondaryEditor.GotKeyboardFocus += OnSecondaryEditorGotKeyboardFocus;
        SecondaryEditor.PreviewKeyDown += OnEditorPreviewKeyDown;
        SecondaryEditor.PreviewMouseWheel += OnEditorPreviewMouseWheel;
        SecondaryEditor.PreviewMouseLeftButtonDown += OnEditorPreviewMouseLeftButtonDown;
        splitPanel.Children.Add(SecondaryEditor);
        SplitSurface.Child = splitPanel;
        PlaceInGrid(editorGrid, SplitSurface, 0, 4);
        PlaceInGrid(WorkspaceRoot, editorGrid, 4, 0);

        StatusSurface = new Border();
        RetrySaveButton = new Button();
        StatusSurface.Child = RetrySaveButton;
        PlaceInGrid(WorkspaceRoot, StatusSurface, 5, 0);

        Content = WorkspaceRoot;
    }

    private CheckBox CreateFindOptionCheckBox()
    {
        var checkBox = new CheckBox();
        checkBox.Checked += OnFindOptionsChanged;
        checkBox.Unchecked += OnFindOptionsChanged;
        FindControlsPanel.Children.Add(checkBox);
        return checkBox;
    }

    private static MenuItem CreateMenuItem(ItemsControl owner, RoutedEventHandler handler)
    {
        var item = new MenuItem();
        item.Click += handler;
        owner.Items.Add(item);
        return item;
    }

    private static void AddMenuItems(ItemsControl owner, RoutedEventHandler handler, int count)
    {
        for (var i = 0; i < count; i++)
        {
            CreateMenuItem(owner, handler);
        }
    }

    /// <summary>Gives the last items of <paramref name="owner"/> their headers and the Tags their handler reads.</summary>
    private static void LabelLast(ItemsControl owner, params (string Header, string? Tag)[] labels)
    {
        var first = owner.Items.Count - labels.Length;
        for (var i = 0; i < labels.Length; i++)
        {
            if (owner.Items[first + i] is MenuItem item)
            {
                item.Header = labels[i].Header;
                item.Tag = labels[i].Tag;
            }
        }
    }

    private static Button CreateButton(Panel owner, RoutedEventHandler handler)
    {
        var button = new Button();
        button.Click += handler;
        owner.Children.Add(button);
        return button;
    }

    private static void AddButtons(Panel owner, RoutedEventHandler handler, int count)
    {
        for (var i = 0; i < count; i++)
        {
            CreateButton(owner, handler);
        }
    }

    private static void PlaceInGrid(Grid grid, UIElement element, int row, int column)
    {
        Grid.SetRow(element, row);
        Grid.SetColumn(element, column);
        grid.Children.Add(element);
    }
}
