/*
 * Builds the workspace view's whole visual tree in code. InitializeComponent stacks six grid rows:
 * breadcrumb with a context switcher popup, menu bar, formatting toolbar, read-only banner and
 * find panel, the editor area, and the status bar. Only the editor row stretches. Most buttons and
 * menu items come from small factory helpers that attach a click handler and a Tag string, and
 * each handler reads that Tag to pick its action. The other elements bind to view model paths on
 * the inherited DataContext. The internal fields are declared null! and are assigned as
 * InitializeComponent builds the tree, so they hold null until it has run.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using NoteRoost.ViewModels;
using Roost.Core.Models;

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


    /// <summary>The paragraph styles of the style menu, as (header, style id) pairs that QueueTextStyle takes.</summary>
    private static readonly (string Header, string? Tag)[] TextStyles =
    [
        ("Normal Text", "normal"), ("Title", "title"), ("Subtitle", "subtitle"), ("Heading 1", "heading1"),
        ("Heading 2", "heading2"), ("Heading 3", "heading3"), ("Heading 4", "subsection")
    ];

    /// <summary>Code block languages as (header, language stored in the block and written as the Markdown fence).</summary>
    private static readonly (string Header, string? Tag)[] CodeLanguages =
    [
        ("Plain Text", "Plain text"), ("C#", "csharp"), ("JavaScript", "javascript"), ("Python", "python"),
        ("SQL", "sql"), ("JSON", "json"), ("XML", "xml")
    ];

    /// <summary>
    /// Text colors as (header, Tag) pairs: each Tag is a #RRGGBB hex string except the first,
    /// "Automatic". The same array fills both the Format menu's Text Color submenu and the
    /// toolbar's Color menu, so an edit here changes both.
    /// </summary>
    private static readonly (string Header, string? Tag)[] TextColors =
    [
        ("Automatic", "Automatic"), ("Red", "#C62828"), ("Orange", "#E65100"), ("Green", "#2E7D32"),
        ("Teal", "#00796B"), ("Blue", "#1565C0"), ("Purple", "#6A1B9A"), ("Gray", "#616161")
    ];

    /// <summary>
    /// Highlight colors follow the same pattern, with "None" as the first Tag instead of a hex
    /// value. The array feeds both the Format menu's highlight item and the toolbar's Highlight
    /// menu.
    /// </summary>
    private static readonly (string Header, string? Tag)[] HighlightColors =
    [
        ("No Highlight", "None"), ("Yellow", "#FFF176"), ("Green", "#A5D6A7"), ("Blue", "#90CAF9"),
        ("Pink", "#F48FB1"), ("Orange", "#FFCC80"), ("Purple", "#CE93D8")
    ];

    /// <summary>Block types as (header, "type|style") pairs that OnBlockFormatClicked applies to the selected blocks.</summary>
    private static readonly (string Header, string? Tag)[] BlockFormats =
    [
        ("Normal Paragraph", "paragraph|"), ("Title", "heading|title"), ("Subtitle", "heading|subtitle"),
        ("Heading 1", "heading|heading1"), ("Heading 2", "heading|heading2"), ("Heading 3", "heading|heading3"),
        ("Quote", "blockQuote|quote"), ("Code Block", "codeBlock|code")
    ];

    /// <summary>
    /// One shared converter instance backs every binding made by Shown, mapping true to Visible and
    /// false to Collapsed.
    /// </summary>
    private static readonly BooleanToVisibilityConverter BoolToVisibility = new();

    /// <summary>
    /// The editor context menu is built first because PrimaryEditor and SecondaryEditor both
    /// receive this same instance. Rows are filled in order 0 to 5, and row 4, the editor grid, is
    /// the only star-sized row. That editor grid has five columns: sidebar, sidebar splitter, main
    /// editor, split divider and split editor. Row 1 holds both CommandSurface and WorkspaceMenu;
    /// the menu is added later and given ZIndex 1, so it draws above its background.
    /// </summary>
    public void InitializeComponent()
    {
        WorkspaceUserControlRoot = this;
        DataContextChanged += OnWorkspaceDataContextChanged;

        var editorContextMenu = new ContextMenu();
        CreateMenuItem(editorContextMenu, OnInsertLinkClicked, "Insert Link…");
        editorContextMenu.Items.Add(SpellCheckMenu.CreatePlaceholder(OnSpellCheckSubmenuOpened));
        AddMenuItems(SubMenu(editorContextMenu, "Table"), OnTableEditClicked,
            ("Insert Row Above", "RowAbove"), ("Insert Row Below", "RowBelow"), ("Insert Column Left", "ColumnLeft"),
            ("Insert Column Right", "ColumnRight"), ("Delete Row", "DeleteRow"), ("Delete Column", "DeleteColumn"),
            ("Header Row On/Off", "ToggleHeader"), ("Delete Table", "DeleteTable"));
        AddMenuItems(SubMenu(editorContextMenu, "Image"), OnImageActionClicked,
            ("Image Properties…", "Properties"), ("Replace Image…", "Replace"), ("Save Image As…", "Save"),
            ("Copy Image Path", "Copy path"), ("Open Image", "Open"), ("Show in Folder", "Show"));
        var embeddedMenu = SubMenu(editorContextMenu, "Embedded Note");
        CreateMenuItem(embeddedMenu, OnCreateEmptySubnoteClicked, "New Embedded Note Here");
        AddMenuItems(embeddedMenu, OnHeadingSubnoteClicked, ("Copy Heading Section to Embedded Note", "Copy"), ("Move Heading Section to Embedded Note", "Move"));
        AddMenuItems(embeddedMenu, OnEmbeddedNoteActionClicked, ("Open Embedded Note", "Open"), ("Edit Embedded Note", "Edit"), ("Pop Out Embedded Note", "PopOut"), ("Convert Embedded Note to Text", "Remove"));
        var codeMenu = SubMenu(editorContextMenu, "Code Block");
        CreateMenuItem(codeMenu, OnCodeActionClicked, "Copy Code", "Copy");
        AddMenuItems(SubMenu(codeMenu, "Language"), OnCodeActionClicked, Prefixed("Language|", CodeLanguages));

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
        CreateButton(breadcrumbPanel, OnReturnToLibraryClicked, "← Library");
        ContextSwitcherToggle = new ToggleButton();
        ContextSwitcherToggle.SetBinding(ContentProperty, nameof(WorkspaceShellViewModel.ContextSwitcherLabel));
        ContextSwitcherToggle.SetBinding(ToggleButton.IsCheckedProperty, new Binding(nameof(WorkspaceShellViewModel.IsContextSwitcherPopupOpen)) { Mode = BindingMode.TwoWay });
        breadcrumbPanel.Children.Add(ContextSwitcherToggle);
        SwitcherSearchBox = new TextBox();
        SwitcherSearchBox.SetBinding(TextBox.TextProperty, new Binding(nameof(WorkspaceShellViewModel.ContextSwitcherSearchText)) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
        SwitcherSearchBox.PreviewKeyDown += OnSwitcherSearchPreviewKeyDown;
        var switcherPanel = new StackPanel { MinWidth = 240 };
        switcherPanel.Children.Add(SwitcherSearchBox);
        switcherPanel.Children.Add(CommandButton(nameof(WorkspaceShellViewModel.GeneralSwitcherLabel), nameof(WorkspaceShellViewModel.SwitchToGeneralCommand)));
        var switcherEntry = new FrameworkElementFactory(typeof(Button));
        switcherEntry.SetBinding(ContentProperty, new Binding(nameof(WorkspaceContextSessionViewModel.SwitcherLabel)));
        switcherEntry.SetBinding(ToolTipProperty, new Binding(nameof(WorkspaceContextSessionViewModel.ContextTooltip)));
        switcherEntry.SetBinding(ButtonBase.CommandParameterProperty, new Binding());
        switcherEntry.SetBinding(ButtonBase.CommandProperty, new Binding("DataContext." + nameof(WorkspaceShellViewModel.ActivateContextCommand))
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(ItemsControl), 1)
        });
        var switcherList = new ItemsControl { ItemTemplate = new DataTemplate { VisualTree = switcherEntry } };
        switcherList.SetBinding(ItemsControl.ItemsSourceProperty, nameof(WorkspaceShellViewModel.SwitcherContexts));
        switcherPanel.Children.Add(switcherList);
        var switcherBorder = new Border { Child = switcherPanel, BorderThickness = new Thickness(1), Padding = new Thickness(6) };
        switcherBorder.SetResourceReference(Border.BackgroundProperty, "PaneBackgroundBrush");
        switcherBorder.SetResourceReference(Border.BorderBrushProperty, "ShellPaneDividerBrush");
        ContextSwitcherPopup = new Popup { Child = switcherBorder, PlacementTarget = ContextSwitcherToggle, StaysOpen = false };
        ContextSwitcherPopup.SetBinding(Popup.IsOpenProperty, new Binding(nameof(WorkspaceShellViewModel.IsContextSwitcherPopupOpen)) { Mode = BindingMode.TwoWay });
        ContextSwitcherPopup.Opened += (_, _) => SwitcherSearchBox.Focus();
        breadcrumbPanel.Children.Add(ContextSwitcherPopup);
        ContextRevealContent.Child = breadcrumbPanel;
        BreadcrumbSurface.Child = ContextRevealContent;
        PlaceInGrid(WorkspaceRoot, BreadcrumbSurface, 0, 0);

        // CommandSurface is the menu bar's background; AttachShellChrome moves it, the menu and the toolbar into one
        // cell of the host, so the menu sits in a panel of its own, above the toolbar, which leaves room for it.
        CommandSurface = new Border();
        PlaceInGrid(WorkspaceRoot, CommandSurface, 1, 0);
        WorkspaceMenu = new Menu { HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center };
        Panel.SetZIndex(WorkspaceMenu, 1);
        var file = SubMenu(WorkspaceMenu, "_File");
        CreateMenuItem(file, OnNewNoteClicked, "New Note");
        CreateMenuItem(file, OnOpenMarkdownFileClicked, "Open Markdown File…");
        CreateMenuItem(file, OnImportFileAsNoteClicked, "Import File as Note…");
        CreateMenuItem(file, OnSaveExternalFileClicked, "Save Markdown File");
        CreateMenuItem(file, OnSaveExternalFileAsClicked, "Save Markdown File As…");
        CreateMenuItem(file, OnRenameActiveNoteClicked, "Rename Note");
        CreateMenuItem(file, OnPopOutActiveNoteClicked, "Pop Out Note");
        CreateMenuItem(file, OnPrintCurrentNoteClicked, "Print…");
        AddMenuItems(file, OnExportClicked, ("Export as Markdown…", "Markdown"), ("Export as Text…", "Text"), ("Export as Rich Text…", "Rtf"));
        var edit = SubMenu(WorkspaceMenu, "_Edit");
        UndoMenuItem = CreateMenuItem(edit, OnUndoClicked, "Undo");
        UndoMenuItem.InputGestureText = "Ctrl+Z";
        RedoMenuItem = CreateMenuItem(edit, OnRedoClicked, "Redo");
        RedoMenuItem.InputGestureText = "Ctrl+Y";
        AddMenuItems(edit, OnEditCommandClicked, ("Cut", "Cut"), ("Copy", "Copy"), ("Paste", "Paste"));
        CreateMenuItem(edit, OnPastePlainTextClicked, "Paste as Plain Text");
        CreateMenuItem(edit, OnShowFindClicked, "Find…");
        CreateMenuItem(edit, OnShowReplaceClicked, "Replace…");
        CreateMenuItem(edit, OnEditCommandClicked, "Select All", "SelectAll");
        var insert = SubMenu(WorkspaceMenu, "_Insert");
        CreateMenuItem(insert, OnInsertLinkClicked, "Link…").InputGestureText = "Ctrl+K";
        CreateMenuItem(insert, OnInsertImageClicked, "Image…");
        CreateMenuItem(insert, OnImageActionClicked, "Image Properties…", "Properties");
        CreateMenuItem(insert, OnInsertTableClicked, "Table…");
        CreateMenuItem(insert, OnInsertTabularTableClicked, "Table from Copied Cells");
        CreateMenuItem(insert, OnInsertBlockClicked, "Divider", "Divider");
        AddMenuItems(SubMenu(insert, "Code Block"), OnInsertBlockClicked, Prefixed("Code|", CodeLanguages));
        CreateMenuItem(insert, OnInsertInkClicked, "Ink or Drawing…");
        CreateMenuItem(insert, OnCreateEmptySubnoteClicked, "Embedded Note");
        var format = SubMenu(WorkspaceMenu, "F_ormat");
        AddMenuItems(SubMenu(format, "Note Format"), OnFormatNoteClicked, ("Rich Text", nameof(NoteFormatMode.Richer)), ("Markdown", nameof(NoteFormatMode.Markdown)), ("Plain Text", nameof(NoteFormatMode.PlainText)));
        FormatSpellCheckMenu = SpellCheckMenu.CreatePlaceholder(OnSpellCheckSubmenuOpened);
        format.Items.Add(FormatSpellCheckMenu);
        AddMenuItems(format, OnFormatClicked, ("Bold", "Bold"), ("Italic", "Italic"));
        UnderlineFormatMenuItem = CreateMenuItem(format, OnFormatClicked, "Underline", "Underline");
        AddMenuItems(format, OnFormatClicked, ("Strikethrough", "Strikethrough"), ("Clear Formatting", "Clear"));
        AddMenuItems(SubMenu(format, "Text Color"), OnTextColorClicked, TextColors);
        HighlightMenuItem = new MenuItem { Header = "Highlight Color / Marker" };
        AddMenuItems(HighlightMenuItem, OnHighlightColorClicked, HighlightColors);
        format.Items.Add(HighlightMenuItem);
        AddMenuItems(format, OnFormatClicked, ("Bulleted List", "Bullets"), ("Numbered List", "Numbers"), ("Checklist", "Checklist"), ("Increase Indent", "Indent"), ("Decrease Indent", "Outdent"));
        AddMenuItems(SubMenu(format, "Block Type"), OnBlockFormatClicked, BlockFormats);
        PlaceInGrid(WorkspaceRoot, WorkspaceMenu, 1, 0);

        ToolbarSurface = new Border();
        ToolbarSurface.SizeChanged += OnToolbarLayoutChanged;
        var toolbarGrid = new Grid();
        toolbarGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        ToolbarCenterColumn = new ColumnDefinition();
        toolbarGrid.ColumnDefinitions.Add(ToolbarCenterColumn);
        toolbarGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var compactToolbar = new StackPanel { Orientation = Orientation.Horizontal };
        var menuRoom = new Border();
        menuRoom.SetBinding(WidthProperty, new Binding(nameof(ActualWidth)) { Source = WorkspaceMenu });
        compactToolbar.Children.Add(menuRoom);
        StyleSelector = new ComboBox { Width = 120 };
        AddComboItems(StyleSelector, [.. TextStyles, ("Quote", "quote"), ("Code", "code")]);
        StyleSelector.SelectionChanged += OnStyleChanged;
        compactToolbar.Children.Add(StyleSelector);
        FontSelector = new ComboBox { Width = 140 };
        foreach (var family in new[] { "Segoe UI", "Segoe UI Variable Text", "Calibri", "Cambria", "Arial", "Verdana", "Georgia", "Times New Roman", "Consolas", "Cascadia Mono" })
            FontSelector.Items.Add(new ComboBoxItem { Content = family, FontFamily = new FontFamily(family) });
        FontSelector.SelectionChanged += OnFontChanged;
        compactToolbar.Children.Add(FontSelector);
        SizeSelector = new ComboBox { Width = 56, IsEditable = true };
        foreach (var size in new[] { 8, 9, 10, 11, 12, 14, 16, 18, 20, 24, 28, 36, 48, 72 })
            SizeSelector.Items.Add(new ComboBoxItem { Content = size.ToString(System.Globalization.CultureInfo.CurrentCulture) });
        SizeSelector.SelectionChanged += OnSizeChanged;
        SizeSelector.LostKeyboardFocus += OnSizeEntryCommitted;
        compactToolbar.Children.Add(SizeSelector);
        AddButtons(compactToolbar, OnFormatClicked, ("B", "Bold", "Bold (Ctrl+B)"), ("I", "Italic", "Italic (Ctrl+I)"), ("U", "Underline", "Underline (Ctrl+U)"), ("S", "Strikethrough", "Strikethrough (Ctrl+Shift+X)"));
        var compactColorMenu = new Menu { VerticalAlignment = VerticalAlignment.Center };
        AddMenuItems(SubMenu(compactColorMenu, "Color ▾"), OnTextColorClicked, TextColors);
        AddMenuItems(SubMenu(compactColorMenu, "Highlight ▾"), OnHighlightColorClicked, HighlightColors);
        compactToolbar.Children.Add(compactColorMenu);
        AddButtons(compactToolbar, OnFormatClicked, ("•", "Bullets", "Bulleted list (Ctrl+Shift+8)"), ("1.", "Numbers", "Numbered list (Ctrl+Shift+7)"), ("☑", "Checklist", "Checklist"), ("⇤", "Outdent", "Decrease indent"), ("⇥", "Indent", "Increase indent"));
        AddButtons(compactToolbar, OnBlockFormatClicked, ("¶", "paragraph|", "Normal paragraph"), ("❝", "blockQuote|quote", "Quote"), ("{ }", "codeBlock|code", "Code block"));
        CreateButton(compactToolbar, OnFormatClicked, "Clear", "Clear");
        PlaceInGrid(toolbarGrid, compactToolbar, 0, 0);

        FormattingGroup = new StackPanel { Orientation = Orientation.Horizontal };
        var visualStyleHost = new Menu { VerticalAlignment = VerticalAlignment.Center };
        VisualStyleMenu = new MenuItem { Header = "Style  ▾" };
        AddMenuItems(VisualStyleMenu, OnStyleMenuClicked, TextStyles);
        visualStyleHost.Items.Add(VisualStyleMenu);
        FormattingGroup.Children.Add(visualStyleHost);
        BoldButton = CreateButton(FormattingGroup, OnFormatClicked, "B", "Bold", "Bold (Ctrl+B)");
        BoldButton.FontWeight = FontWeights.Bold;
        ItalicButton = CreateButton(FormattingGroup, OnFormatClicked, "I", "Italic", "Italic (Ctrl+I)");
        ItalicButton.FontStyle = FontStyles.Italic;
        UnderlineButton = CreateButton(FormattingGroup, OnFormatClicked, new TextBlock { Text = "U", TextDecorations = TextDecorations.Underline }, "Underline", "Underline (Ctrl+U)");
        StrikeButton = CreateButton(FormattingGroup, OnFormatClicked, new TextBlock { Text = "S", TextDecorations = TextDecorations.Strikethrough }, "Strikethrough", "Strikethrough (Ctrl+Shift+X)");
        ListMenuHost = new Menu { VerticalAlignment = VerticalAlignment.Center };
        ListMenu = new MenuItem { Header = "Lists ▾" };
        BulletsMenuItem = CreateMenuItem(ListMenu, OnFormatClicked, "Bulleted List", "Bullets");
        NumbersMenuItem = CreateMenuItem(ListMenu, OnFormatClicked, "Numbered List", "Numbers");
        ListMenuHost.Items.Add(ListMenu);
        FormattingGroup.Children.Add(ListMenuHost);
        ChecklistButton = CreateButton(FormattingGroup, OnFormatClicked, "☑", "Checklist", "Checklist");
        OverflowMenuHost = new Menu { VerticalAlignment = VerticalAlignment.Center };
        OverflowMenu = new MenuItem { Header = "⋯", ToolTip = "More formatting" };
        OverflowStrike = CreateMenuItem(OverflowMenu, OnFormatClicked, "Strikethrough", "Strikethrough");
        OverflowBullets = CreateMenuItem(OverflowMenu, OnFormatClicked, "Bulleted List", "Bullets");
        OverflowNumbers = CreateMenuItem(OverflowMenu, OnFormatClicked, "Numbered List", "Numbers");
        OverflowChecklist = CreateMenuItem(OverflowMenu, OnFormatClicked, "Checklist", "Checklist");
        OverflowMenuHost.Items.Add(OverflowMenu);
        FormattingGroup.Children.Add(OverflowMenuHost);
        PlaceInGrid(toolbarGrid, FormattingGroup, 0, 1);

        var toolbarEnd = new StackPanel { Orientation = Orientation.Horizontal };
        // Holding the view is the home window's follow state (HomeViewModel.ToggleWorkspaceHoldCommand / IsWorkspaceHeld).
        var homeContext = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(Window), 1);
        WorkspaceHoldPin = new Button();
        WorkspaceHoldPin.SetBinding(ButtonBase.CommandProperty, new Binding("DataContext.ToggleWorkspaceHoldCommand") { RelativeSource = homeContext });
        WorkspaceHoldPin.Style = new Style(typeof(Button))
        {
            Setters = { new Setter(ContentProperty, "📌 Hold") },
            Triggers = { new DataTrigger { Binding = new Binding("DataContext.IsWorkspaceHeld") { RelativeSource = homeContext }, Value = true, Setters = { new Setter(ContentProperty, "📌 Held") } } }
        };
        toolbarEnd.Children.Add(WorkspaceHoldPin);
        var panelsHost = new Menu { VerticalAlignment = VerticalAlignment.Center };
        PanelsMenu = new MenuItem { Header = "Panels ▾" };
        CommandItem(PanelsMenu, "Outline", nameof(WorkspaceShellViewModel.ToggleOutlineCommand)).SetBinding(MenuItem.IsCheckedProperty, new Binding(nameof(WorkspaceShellViewModel.OutlineVisible)) { Mode = BindingMode.OneWay });
        CommandItem(PanelsMenu, "Close Split", nameof(WorkspaceShellViewModel.CloseSplitCommand)).SetBinding(IsEnabledProperty, nameof(WorkspaceShellViewModel.HasSplit));
        PanelsMenu.Items.Add(new Separator());
        CommandItem(PanelsMenu, "Zoom In", nameof(WorkspaceShellViewModel.ZoomInCommand));
        CommandItem(PanelsMenu, "Zoom Out", nameof(WorkspaceShellViewModel.ZoomOutCommand));
        CommandItem(PanelsMenu, "Reset Zoom", nameof(WorkspaceShellViewModel.ResetZoomCommand));
        CommandItem(PanelsMenu, "Word Wrap", nameof(WorkspaceShellViewModel.ToggleWordWrapCommand)).SetBinding(MenuItem.IsCheckedProperty, new Binding(nameof(WorkspaceShellViewModel.WordWrap)) { Mode = BindingMode.OneWay });
        var themeMenu = SubMenu(PanelsMenu, "Theme");
        foreach (var theme in new[] { WorkspaceTheme.System, WorkspaceTheme.Light, WorkspaceTheme.Dark })
            CommandItem(themeMenu, theme.ToString(), nameof(WorkspaceShellViewModel.SetThemeCommand)).CommandParameter = theme.ToString();
        PanelsMenu.Items.Add(new Separator());
        CommandItem(PanelsMenu, "Save Version", nameof(WorkspaceShellViewModel.CreateVersionCommand));
        var versionsMenu = SubMenu(PanelsMenu, "Versions");
        versionsMenu.Items.Add(new MenuItem { Header = "No versions yet", IsEnabled = false });
        versionsMenu.SubmenuOpened += OnVersionsSubmenuOpened;
        panelsHost.Items.Add(PanelsMenu);
        toolbarEnd.Children.Add(panelsHost);
        PlaceInGrid(toolbarGrid, toolbarEnd, 0, 2);
        ToolbarSurface.Child = toolbarGrid;
        PlaceInGrid(WorkspaceRoot, ToolbarSurface, 2, 0);

        ContextSurface = new Border();
        var contextPanel = new StackPanel();
        ReadOnlyLifecycleBanner = new Border { Padding = new Thickness(8, 4, 8, 4) };
        ReadOnlyLifecycleBanner.SetBinding(VisibilityProperty, Shown("ActiveTab.IsReadOnly"));
        var bannerPanel = new DockPanel();
        var restoreButton = CommandButton(null, "ActiveTab.Note.RestoreCommand");
        restoreButton.SetBinding(ContentProperty, "ActiveTab.ReadOnlyActionLabel");
        restoreButton.SetBinding(VisibilityProperty, Shown("ActiveTab.CanRestoreLifecycle"));
        var returnButton = CommandButton(null, "ActiveTab.ReadReturnCommand");
        returnButton.Content = "Back";
        returnButton.SetBinding(VisibilityProperty, Shown("ActiveTab.IsHistoricalOverlay"));
        foreach (var button in new[] { restoreButton, returnButton })
        {
            DockPanel.SetDock(button, Dock.Right);
            bannerPanel.Children.Add(button);
        }
        bannerPanel.Children.Add(BoundText("ActiveTab.ReadOnlyMessage"));
        ReadOnlyLifecycleBanner.Child = bannerPanel;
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
        CreateButton(FindControlsPanel, OnCloseFindClicked, "✕", toolTip: "Close (Esc)");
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
        CreateButton(SidebarRail, OnToggleSidebarClicked, "☰", toolTip: "Show the outline").VerticalAlignment = VerticalAlignment.Top;
        sidePanelGrid.Children.Add(SidebarRail);
        SidebarContent = new DockPanel();
        DockPanel.SetDock(CreateButton(SidebarContent, OnToggleSidebarClicked, "Outline  «"), Dock.Top);
        StructureTree = new TreeView();
        StructureTree.SetBinding(ItemsControl.ItemsSourceProperty, "ActiveTab." + nameof(WorkspaceTabViewModel.StructureItems));
        // Each entry is a flat button whose Tag is its WorkspaceStructureItemViewModel, as OnStructureItemClicked reads it.
        var entryText = new FrameworkElementFactory(typeof(TextBlock));
        entryText.SetBinding(TextBlock.TextProperty, new Binding(nameof(WorkspaceStructureItemViewModel.Title)));
        var structureEntry = new FrameworkElementFactory(typeof(Button));
        structureEntry.SetResourceReference(StyleProperty, ToolBar.ButtonStyleKey);
        structureEntry.SetBinding(TagProperty, new Binding());
        structureEntry.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(OnStructureItemClicked));
        structureEntry.AppendChild(entryText);
        StructureTree.ItemTemplate = new HierarchicalDataTemplate
        {
            ItemsSource = new Binding(nameof(WorkspaceStructureItemViewModel.Children)),
            VisualTree = structureEntry
        };
        // A right click selects the entry (OnStructureTreePreviewMouseRightButtonDown); its Embedded Note actions read
        // the selected entry as their DataContext (OnStructureEmbeddedNoteActionClick).
        var structureMenu = new ContextMenu();
        structureMenu.SetBinding(DataContextProperty, new Binding(nameof(TreeView.SelectedItem)) { Source = StructureTree });
        AddMenuItems(structureMenu, OnStructureEmbeddedNoteActionClick, ("Open in Split", "Open"), ("Pop Out", "PopOut"), ("Rename", "Rename"), ("Remove Embedded Note…", "Remove"));
        foreach (MenuItem item in structureMenu.Items)
            item.SetBinding(IsEnabledProperty, new Binding(nameof(WorkspaceStructureItemViewModel.IsEmbeddedNote)) { FallbackValue = false });
        StructureTree.ContextMenu = structureMenu;
        StructureTree.PreviewMouseRightButtonDown += OnStructureTreePreviewMouseRightButtonDown;
        SidebarContent.Children.Add(StructureTree);
        sidePanelGrid.Children.Add(SidebarContent);
        SidePanel.Child = sidePanelGrid;
        PlaceInGrid(editorGrid, SidePanel, 0, 0);

        SidebarSplitter = new GridSplitter { Width = 5, HorizontalAlignment = HorizontalAlignment.Stretch, ResizeDirection = GridResizeDirection.Columns };
        SidebarSplitter.SetResourceReference(BackgroundProperty, "ShellPaneDividerBrush");
        SidebarSplitter.DragCompleted += OnSidebarDragCompleted;
        PlaceInGrid(editorGrid, SidebarSplitter, 0, 1);

        EditorSurface = new Border();
        var editorHost = new Grid();
        PrimaryEditor = new RichTextBox { ContextMenu = editorContextMenu };
        PrimaryEditor.TextChanged += OnPrimaryEditorTextChanged;
        PrimaryEditor.SelectionChanged += OnEditorSelectionChanged;
        PrimaryEditor.GotKeyboardFocus += OnPrimaryEditorGotKeyboardFocus;
        PrimaryEditor.PreviewKeyDown += OnEditorPreviewKeyDown;
        PrimaryEditor.PreviewMouseWheel += OnEditorPreviewMouseWheel;
        PrimaryEditor.PreviewMouseLeftButtonDown += OnEditorPreviewMouseLeftButtonDown;
        PrimaryEditor.AddHandler(DropEvent, new DragEventHandler(OnEditorDrop), handledEventsToo: true);
        PrimaryEditor.AddHandler(DragOverEvent, new DragEventHandler(OnEditorDragOver), handledEventsToo: true);
        editorHost.Children.Add(PrimaryEditor);
        EmptyContextOverlay = new Grid { Background = Brushes.Transparent };
        EmptyContextOverlay.SetBinding(VisibilityProperty, Shown(nameof(WorkspaceShellViewModel.HasWritableBlank)));
        EmptyContextOverlay.MouseDown += OnEmptyContextOverlayMouseDown;
        ClickToCreateNotePrompt = new TextBlock
        {
            Focusable = true, FontSize = 16, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
        };
        ClickToCreateNotePrompt.SetBinding(TextBlock.TextProperty, nameof(WorkspaceShellViewModel.WritableBlankPlaceholder));
        ClickToCreateNotePrompt.PreviewKeyDown += OnClickToCreateNotePromptPreviewKeyDown;
        EmptyContextOverlay.Children.Add(ClickToCreateNotePrompt);
        editorHost.Children.Add(EmptyContextOverlay);
        EditorSurface.Child = editorHost;
        PlaceInGrid(editorGrid, EditorSurface, 0, 2);

        SplitDivider = new GridSplitter { HorizontalAlignment = HorizontalAlignment.Stretch, ResizeDirection = GridResizeDirection.Columns };
        SplitDivider.SetResourceReference(BackgroundProperty, "ShellPaneDividerBrush");
        SplitDivider.DragCompleted += OnSplitDragCompleted;
        PlaceInGrid(editorGrid, SplitDivider, 0, 3);

        SplitSurface = new Border();
        var splitPanel = new DockPanel();
        // The split header shows the split tab: OnSplitTitleDoubleClick and the rename handlers read it as DataContext.
        var splitHeader = new StackPanel { Orientation = Orientation.Horizontal };
        splitHeader.SetBinding(DataContextProperty, nameof(WorkspaceShellViewModel.SplitTab));
        SplitTypeBadge = new Border { Padding = new Thickness(6, 0, 6, 0), Child = new TextBlock { Text = "Embedded Note" } };
        splitHeader.Children.Add(SplitTypeBadge);
        SplitTitleDisplay = new TextBlock();
        SplitTitleDisplay.SetBinding(TextBlock.TextProperty, nameof(WorkspaceTabViewModel.DisplayTitle));
        SplitTitleDisplay.Style = new Style(typeof(TextBlock))
        {
            Triggers = { new DataTrigger { Binding = new Binding("Note.IsRenamingTitle"), Value = true, Setters = { new Setter(VisibilityProperty, Visibility.Collapsed) } } }
        };
        SplitTitleDisplay.PreviewMouseDown += OnSplitTitleDoubleClick;
        splitHeader.Children.Add(SplitTitleDisplay);
        SplitRenameEditor = new TextBox { MinWidth = 160 };
        SplitRenameEditor.SetBinding(TextBox.TextProperty, new Binding("Note.TitleEditText") { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
        SplitRenameEditor.SetBinding(VisibilityProperty, Shown("Note.IsRenamingTitle"));
        SplitRenameEditor.Loaded += OnTabRenameLoaded;
        SplitRenameEditor.LostKeyboardFocus += OnTabRenameLostFocus;
        SplitRenameEditor.PreviewKeyDown += OnTabRenamePreviewKeyDown;
        splitHeader.Children.Add(SplitRenameEditor);
        CreateButton(splitHeader, OnSplitPopOutClicked, "⧉", toolTip: "Pop out as a floating note");
        var closeSplit = new Button { Content = "✕", ToolTip = "Close the split" };
        closeSplit.SetBinding(ButtonBase.CommandProperty, new Binding("DataContext." + nameof(WorkspaceShellViewModel.CloseSplitCommand)) { Source = this });
        splitHeader.Children.Add(closeSplit);
        DockPanel.SetDock(splitHeader, Dock.Top);
        splitPanel.Children.Add(splitHeader);
        SecondaryEditor = new RichTextBox { ContextMenu = editorContextMenu };
        SecondaryEditor.AddHandler(DropEvent, new DragEventHandler(OnEditorDrop), handledEventsToo: true);
        SecondaryEditor.AddHandler(DragOverEvent, new DragEventHandler(OnEditorDragOver), handledEventsToo: true);
        SecondaryEditor.TextChanged += OnSecondaryEditorTextChanged;
        SecondaryEditor.SelectionChanged += OnEditorSelectionChanged;
        SecondaryEditor.GotKeyboardFocus += OnSecondaryEditorGotKeyboardFocus;
        SecondaryEditor.PreviewKeyDown += OnEditorPreviewKeyDown;
        SecondaryEditor.PreviewMouseWheel += OnEditorPreviewMouseWheel;
        SecondaryEditor.PreviewMouseLeftButtonDown += OnEditorPreviewMouseLeftButtonDown;
        splitPanel.Children.Add(SecondaryEditor);
        SplitSurface.Child = splitPanel;
        PlaceInGrid(editorGrid, SplitSurface, 0, 4);
        PlaceInGrid(WorkspaceRoot, editorGrid, 4, 0);

        StatusSurface = new Border { Padding = new Thickness(8, 2, 8, 2) };
        var statusPanel = new DockPanel();
        RetrySaveButton = CommandButton(null, nameof(WorkspaceShellViewModel.SaveNowCommand));
        RetrySaveButton.Content = "Retry Save";
        RetrySaveButton.SetBinding(VisibilityProperty, Shown("ActiveTab." + nameof(WorkspaceTabViewModel.HasSaveFailure)));
        var saveState = BoundText("ActiveTab." + nameof(WorkspaceTabViewModel.DisplaySaveState));
        foreach (var element in new FrameworkElement[] { RetrySaveButton, saveState })
        {
            DockPanel.SetDock(element, Dock.Right);
            statusPanel.Children.Add(element);
        }
        statusPanel.Children.Add(BoundText(nameof(WorkspaceShellViewModel.Status)));
        StatusSurface.Child = statusPanel;
        PlaceInGrid(WorkspaceRoot, StatusSurface, 5, 0);

        Content = WorkspaceRoot;
    }

    /// <summary>
    /// Both Checked and Unchecked go to OnFindOptionsChanged, so either change of a find option
    /// reaches that handler. The box is appended to FindControlsPanel at call time, which places
    /// the check boxes after ReplaceTextBox. This requires FindControlsPanel to exist already;
    /// called earlier, it would throw a NullReferenceException.
    /// </summary>
    private CheckBox CreateFindOptionCheckBox()
    {
        var checkBox = new CheckBox();
        checkBox.Checked += OnFindOptionsChanged;
        checkBox.Unchecked += OnFindOptionsChanged;
        FindControlsPanel.Children.Add(checkBox);
        return checkBox;
    }

    /// <summary>
    /// The tag defaults to null, and handlers shared by many items, such as OnFormatClicked, tell
    /// them apart by Tag. The item is returned so callers can set InputGestureText or keep it in a
    /// field, as with UndoMenuItem.
    /// </summary>
    private static MenuItem CreateMenuItem(ItemsControl owner, RoutedEventHandler handler, string header, string? tag = null)
    {
        var item = new MenuItem { Header = header, Tag = tag };
        item.Click += handler;
        owner.Items.Add(item);
        return item;
    }

    /// <summary>Adds one item per (header, Tag) entry, each wired to <paramref name="handler"/>, which reads the Tag.</summary>
    private static void AddMenuItems(ItemsControl owner, RoutedEventHandler handler, params (string Header, string? Tag)[] items)
    {
        foreach (var (header, tag) in items)
            CreateMenuItem(owner, handler, header, tag);
    }

    /// <summary>
    /// This item gets a header but no click handler; items later added to it appear as its submenu.
    /// </summary>
    private static MenuItem SubMenu(ItemsControl owner, string header)
    {
        var item = new MenuItem { Header = header };
        owner.Items.Add(item);
        return item;
    }

    /// <summary>A menu item that runs the view model command at <paramref name="commandPath"/>.</summary>
    private static MenuItem CommandItem(ItemsControl owner, string header, string commandPath)
    {
        var item = new MenuItem { Header = header };
        // The command path resolves against the item's DataContext. Callers that need a parameter
        // set CommandParameter afterwards, as the theme items do with the theme name.
        item.SetBinding(MenuItem.CommandProperty, commandPath);
        owner.Items.Add(item);
        return item;
    }

    /// <summary>
    /// A null contentPath leaves Content unset. Callers then supply fixed text or their own
    /// binding, as the banner's Back button and RetrySaveButton do.
    /// </summary>
    private static Button CommandButton(string? contentPath, string commandPath)
    {
        var button = new Button();
        if (contentPath is not null)
            button.SetBinding(ContentProperty, contentPath);
        button.SetBinding(ButtonBase.CommandProperty, commandPath);
        return button;
    }

    /// <summary>
    /// The right margin of 8 keeps the text apart from the elements docked to its right in the
    /// banner and status bar.
    /// </summary>
    private static TextBlock BoundText(string path)
    {
        var text = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
        text.SetBinding(TextBlock.TextProperty, path);
        return text;
    }

    /// <summary>Visible while the bool at <paramref name="path"/> is true; collapsed when it is false or unset.</summary>
    private static Binding Shown(string path) => new(path) { Converter = BoolToVisibility, FallbackValue = Visibility.Collapsed };

    /// <summary>
    /// Headers are kept and the prefix is prepended to each Tag. For example, ("C#", "csharp") with
    /// "Code|" becomes ("C#", "Code|csharp"). A null Tag would yield just the prefix, since string
    /// concatenation treats null as empty.
    /// </summary>
    private static (string Header, string? Tag)[] Prefixed(string tagPrefix, (string Header, string? Tag)[] entries) =>
        entries.Select(entry => (entry.Header, (string?)(tagPrefix + entry.Tag))).ToArray();

    /// <summary>
    /// Each header becomes the item's Content and its Tag is kept on the item. StyleSelector gets
    /// TextStyles followed by Quote and Code, so its item order matches that list.
    /// </summary>
    private static void AddComboItems(ComboBox owner, (string Header, string? Tag)[] items)
    {
        foreach (var (header, tag) in items)
            owner.Items.Add(new ComboBoxItem { Content = header, Tag = tag });
    }

    /// <summary>
    /// Content is an object, so it can be a plain string or a decorated TextBlock, as the Underline
    /// and Strikethrough buttons use. Tag and tooltip are optional, and some callers set Content
    /// after creation instead.
    /// </summary>
    private static Button CreateButton(Panel owner, RoutedEventHandler handler, object? content = null, string? tag = null, string? toolTip = null)
    {
        var button = new Button { Content = content, Tag = tag, ToolTip = toolTip };
        button.Click += handler;
        owner.Children.Add(button);
        return button;
    }

    /// <summary>Adds one button per (content, Tag, tooltip) entry, each wired to <paramref name="handler"/>, which reads the Tag.</summary>
    private static void AddButtons(Panel owner, RoutedEventHandler handler, params (string Content, string Tag, string ToolTip)[] buttons)
    {
        foreach (var (content, tag, toolTip) in buttons)
            CreateButton(owner, handler, content, tag, toolTip);
    }

    /// <summary>
    /// Row and column are set as attached properties before the element is added. Elements given
    /// the same cell overlap, which is how row 1 layers the menu over CommandSurface.
    /// </summary>
    private static void PlaceInGrid(Grid grid, UIElement element, int row, int column)
    {
        Grid.SetRow(element, row);
        Grid.SetColumn(element, column);
        grid.Children.Add(element);
    }
}
