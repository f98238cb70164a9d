/*
 * Code-behind for the main window: it connects the HomeViewModel held in DataContext to the pane
 * grid, the keyboard routing, the settings-page sections (start with Windows, updates, backups)
 * and the native window chrome. When DataContext changes, the window stores the view model and its
 * Workspace and subscribes to both. Their property changes then drive the pane layout, the theme
 * and the settings refreshes. Outside code injects services through the Configure methods, which
 * refresh at once only if the window is already loaded; otherwise Loaded or the settings page does
 * it. Toggles that the code sets itself are guarded by synchronizing flags so their change
 * handlers do not write the value back.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using NoteRoost.ViewModels;
using Roost.Core.Models;
using NoteRoost.Services;
using Forms = System.Windows.Forms;
using Button = System.Windows.Controls.Button;
using ButtonBase = System.Windows.Controls.Primitives.ButtonBase;
using ContextMenu = System.Windows.Controls.ContextMenu;
using DependencyObject = System.Windows.DependencyObject;
using Drawing = System.Drawing;
using FrameworkElement = System.Windows.FrameworkElement;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using LogicalTreeHelper = System.Windows.LogicalTreeHelper;
using ListBox = System.Windows.Controls.ListBox;
using ListBoxItem = System.Windows.Controls.ListBoxItem;
using MenuBase = System.Windows.Controls.Primitives.MenuBase;
using Border = System.Windows.Controls.Border;
using ScrollBar = System.Windows.Controls.Primitives.ScrollBar;
using ScrollContentPresenter = System.Windows.Controls.ScrollContentPresenter;
using ScrollViewer = System.Windows.Controls.ScrollViewer;
using TextBoxBase = System.Windows.Controls.Primitives.TextBoxBase;
using TreeViewItem = System.Windows.Controls.TreeViewItem;
using MenuItem = System.Windows.Controls.MenuItem;
using ItemsControl = System.Windows.Controls.ItemsControl;
using Panel = System.Windows.Controls.Panel;
using Thumb = System.Windows.Controls.Primitives.Thumb;
using Style = System.Windows.Style;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using RoutedEventArgs = System.Windows.RoutedEventArgs;
using Visibility = System.Windows.Visibility;
using WindowState = System.Windows.WindowState;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;

namespace NoteRoost.Views;

public partial class HomeWindow : Window
{
	/// <summary>
	/// Returns an HRESULT, where zero means success; because PreserveSig is true, a failure comes
	/// back as this value instead of an exception.
	/// </summary>
	[DllImport("dwmapi.dll", PreserveSig = true)]
	private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

	/// <summary>
	/// Only handler wiring happens here; work that needs laid-out elements, such as
	/// ShellRoot.ActualWidth, waits for Loaded. Activated re-reads the startup registration while
	/// the settings page is showing, so the toggle matches state that may have changed while the
	/// window was inactive.
	/// </summary>
	public HomeWindow()
	{
		InitializeComponent();
		PreviewKeyDown += OnShellChromePreviewKeyDown;
		DataContextChanged += OnHomeDataContextChanged;
		Loaded += (_, _) =>
		{
			WorkspaceHost.AttachShellChrome(WorkspaceToolbarHost);
			ApplyLibraryTheme();
			// The width is pushed to the view model before ApplyPaneLayout reads its pane state.
			_home?.UpdateAvailableWidth(ShellRoot.ActualWidth);
			ApplyPaneLayout();
			RefreshBackupStatus();
		};
		SizeChanged += OnHomeSizeChanged;
		Activated += (_, _) =>
		{
			if (_home?.ShowSettingsPage == true)
			{
				_ = RefreshWindowsStartupAsync();
			}
		};
	}

	/// <summary>
	/// When false, OnClosing cancels the close and hides the window.
	/// </summary>
	public bool AllowClose { get; set; }

	/// <summary>
	/// Called before a backup, before staging a restore and on every close attempt, so pending
	/// editor changes are written before data is copied or the window goes away.
	/// </summary>
	public void FlushWorkspaceChanges()
	{
		WorkspaceHost.FlushPendingChanges();
	}

	/// <summary>
	/// Both arguments are required. Before load, the Loaded handler shows the backup status; after
	/// load, it is shown here at once.
	/// </summary>
	internal void ConfigureProfileBackups(
		Roost.Data.Services.NoteRoostProfileBackupService profileBackups,
		Action restoreExitRequested)
	{
		_profileBackups = profileBackups ?? throw new ArgumentNullException(nameof(profileBackups));
		_restoreExitRequested = restoreExitRequested ?? throw new ArgumentNullException(nameof(restoreExitRequested));

		if (IsLoaded)
		{
			RefreshBackupStatus();
		}
	}

	/// <summary>
	/// Each call replaces the state controller. The refresh runs here only after load; otherwise
	/// Activated or opening the settings page triggers it.
	/// </summary>
	internal void ConfigureWindowsStartup(IWindowsStartupRegistrationService service)
	{
		_windowsStartup = service;
		_windowsStartupState = new WindowsStartupStateController(service);
		if (IsLoaded)
		{
			_ = RefreshWindowsStartupAsync();
		}
	}

	/// <summary>
	/// Returns quietly when nothing is configured or the named toggle does not exist yet.
	/// ConfigureAwait(true) keeps the continuation on the UI thread, which it needs to touch
	/// controls. Any failure falls back to the last known state, and the toggle is disabled only if
	/// no state has ever been read.
	/// </summary>
	private async Task RefreshWindowsStartupAsync()
	{
		if (_windowsStartupState is null || WindowsStartupToggle is null)
		{
			return;
		}

		try
		{
			WindowsStartupState state = await _windowsStartupState.RefreshAsync().ConfigureAwait(true);
			ApplyWindowsStartupState(state);
		}
		catch
		{
			if (_lastWindowsStartupState is WindowsStartupState cached)
			{
				ApplyWindowsStartupState(cached);
			}
			else
			{
				ShowWindowsStartupRefreshFailure();
			}
		}
	}

	/// <summary>
	/// The flag stops the programmatic IsChecked = false from reaching
	/// OnWindowsStartupToggleChanged and trying to change the registration.
	/// </summary>
	private void ShowWindowsStartupRefreshFailure()
	{
		_synchronizingWindowsStartupToggle = true;
		try
		{
			WindowsStartupToggle.IsChecked = false;
			WindowsStartupToggle.IsEnabled = false;
			WindowsStartupStatusText.Text = "ClingNote could not check Start with Windows. Reopen Settings to try again.";
		}
		finally
		{
			_synchronizingWindowsStartupToggle = false;
		}
	}

	/// <summary>
	/// Caches the state so later failed refreshes or failed changes can restore it. The
	/// presentation maps the state to the checked value, whether the user may change it, and the
	/// status text.
	/// </summary>
	private void ApplyWindowsStartupState(WindowsStartupState state)
	{
		_lastWindowsStartupState = state;
		WindowsStartupPresentation presentation = WindowsStartupPresentation.From(state);

		_synchronizingWindowsStartupToggle = true;
		try
		{
			WindowsStartupToggle.IsChecked = presentation.IsEnabled;
			WindowsStartupToggle.IsEnabled = presentation.CanChange;
			WindowsStartupStatusText.Text = presentation.StatusText;
		}
		finally
		{
			_synchronizingWindowsStartupToggle = false;
		}
	}

	/// <summary>
	/// Runs only for user changes. The toggle is disabled for the duration so a second click cannot
	/// start an overlapping SetEnabledAsync. For example, checking the box calls
	/// SetEnabledAsync(true) and applies the returned state. On failure, the last state is restored
	/// and the message shown. The finally block always re-reads the real state, which also sets
	/// IsEnabled again from CanChange.
	/// </summary>
	private async void OnWindowsStartupToggleChanged(object sender, RoutedEventArgs e)
	{
		if (_synchronizingWindowsStartupToggle || _windowsStartupState is null || sender is not ToggleButton toggle)
		{
			return;
		}

		toggle.IsEnabled = false;
		try
		{
			WindowsStartupState state = await _windowsStartupState
				.SetEnabledAsync(toggle.IsChecked == true)
				.ConfigureAwait(true);
			ApplyWindowsStartupState(state);
		}
		catch (Exception exception)
		{
			if (_lastWindowsStartupState is WindowsStartupState cached)
			{
				ApplyWindowsStartupState(cached);
			}

			MessageBox.Show(
				this,
				exception.Message,
				"Start with Windows",
				MessageBoxButton.OK,
				MessageBoxImage.Warning);
		}
		finally
		{
			await RefreshWindowsStartupAsync().ConfigureAwait(true);
		}
	}

	/// <summary>
	/// In library mode, F2 starts renaming the previewed note when it allows a rename, and F2 is
	/// marked handled even when there is nothing to rename. In note mode, only keys whose original
	/// source lies inside ApplicationToolbar are forwarded: first as a shell shortcut, and
	/// otherwise through the plain preview-key routing.
	/// </summary>
	private async void OnShellChromePreviewKeyDown(object sender, KeyEventArgs e)
	{
		if (_home is { IsNoteMode: false } && e.Key == Key.F2)
		{
			GeneralNoteViewModel? renameCandidate = _home.LibraryPreviewItem?.Note;
			if (renameCandidate?.CanRename == true)
			{
				renameCandidate.BeginRename();
			}

			e.Handled = true;
			return;
		}

		if (_home?.IsNoteMode != true ||
			e.OriginalSource is not DependencyObject source ||
			!IsWithin(source, ApplicationToolbar))
		{
			return;
		}

		if (await WorkspaceHost.RouteShellShortcutAsync(e.Key, Keyboard.Modifiers).ConfigureAwait(true))
		{
			e.Handled = true;
			return;
		}

		WorkspaceHost.RouteShellPreviewKeyDown(e);
	}

	/// <summary>
	/// Walks visual parents upward and counts the ancestor itself as a match.
	/// </summary>
	private static bool IsWithin(DependencyObject? current, DependencyObject ancestor)
	{
		while (current is not null)
		{
			if (ReferenceEquals(current, ancestor))
			{
				return true;
			}
			current = VisualTreeHelper.GetParent(current);
		}
		return false;
	}

	/// <summary>
	/// Focusing the search box switches the view model to the search page.
	/// </summary>
	private void OnGlobalSearchBoxGotFocus(object sender, RoutedEventArgs e)
	{
		_home?.ActivateSearchPageFromFocus();
	}

	/// <summary>
	/// The clicked row's DataContext supplies the result; rows bound to anything else are ignored.
	/// </summary>
	private void OnSearchResultRowMouseDown(object sender, MouseButtonEventArgs e)
	{
		if (sender is FrameworkElement { DataContext: NoteSearchResultViewModel result })
		{
			_home?.OpenSearchResultCommand.Execute(result);
		}
	}

	private void OnRecentlyEditedRowMouseDown(object sender, MouseButtonEventArgs e)
	{
		if (sender is FrameworkElement { DataContext: GeneralNoteViewModel note })
		{
			_home?.OpenWorkspace(note, true);
		}
	}

	/// <summary>
	/// Acts only when the element becomes visible. Focus is posted at Input priority so it runs
	/// after the visibility change has been processed.
	/// </summary>
	private void OnNoWorkHomeVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
	{
		if (sender is UIElement element && e.NewValue is true)
		{
			_ = Dispatcher.BeginInvoke(new Action(() => Keyboard.Focus(element)), System.Windows.Threading.DispatcherPriority.Input);
		}
	}

	/// <summary>
	/// Typing on the empty home screen starts a new general note seeded with the typed text.
	/// Handled is set before the await, so the character is not also processed elsewhere. Input
	/// judged not meaningful passes through untouched.
	/// </summary>
	private async void OnNoWorkHomeTextInput(object sender, TextCompositionEventArgs e)
	{
		if (_home is null || !_home.ShowNoWorkHome)
		{
			return;
		}

		if (!NoWorkHomeInput.IsMeaningfulTextInput(e.Text))
		{
			return;
		}

		e.Handled = true;
		await _home.StartGeneralNoteAsync(e.Text).ConfigureAwait(true);
	}

	/// <summary>
	/// Opens the button's own context menu, anchored below the button; a button without a
	/// ContextMenu does nothing.
	/// </summary>
	private void OnNoteActionsClicked(object sender, RoutedEventArgs e)
	{
		if (sender is Button { ContextMenu: { } menu } button)
		{
			menu.PlacementTarget = button;
			menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
			menu.IsOpen = true;
		}
	}

	/// <summary>
	/// Stores the update controllers and the shutdown callback. The refresh runs here only after
	/// load; otherwise opening the settings page triggers it.
	/// </summary>
	internal void ConfigureDirectUpdates(
		DirectUpdateSettingsController controller,
		DirectUpdatePreparationController preparation,
		Action beginShutdown)
	{
		_directUpdates = controller;
		_directUpdatePreparation = preparation;
		_beginDirectUpdateShutdown = beginShutdown;
		if (IsLoaded)
		{
			_ = RefreshDirectUpdatesAsync();
		}
	}

	/// <summary>
	/// Shows exactly one of the store panel and the direct-update panel. The automatic-updates
	/// toggle is set under _syncingAutomaticUpdates so its change handler does not save the value
	/// it just read.
	/// </summary>
	private async Task RefreshDirectUpdatesAsync()
	{
		if (_directUpdates is null)
		{
			return;
		}

		await _directUpdates.LoadAsync().ConfigureAwait(true);
		bool storeManaged = _directUpdates.IsStoreManaged;
		StoreUpdatesPanel.Visibility = storeManaged ? Visibility.Visible : Visibility.Collapsed;
		DirectUpdatesPanel.Visibility = storeManaged ? Visibility.Collapsed : Visibility.Visible;
		StoreUpdateVersionText.Text = _directUpdates.CurrentVersionText;
		DirectUpdateVersionText.Text = _directUpdates.CurrentVersionText;
		_syncingAutomaticUpdates = true;
		try { AutomaticUpdatesToggle.IsChecked = _directUpdates.AutomaticUpdatesEnabled; }
		finally { _syncingAutomaticUpdates = false; }
		ApplyDirectUpdateState();
	}

	/// <summary>
	/// While preparation is Downloading, Ready, Failed or Applying, the status comes from the
	/// preparation controller; otherwise it comes from the settings controller. The null-forgiving
	/// access is reached only when preparation is not Idle, and a missing preparation controller
	/// maps to Idle. Example: Ready hides Download and shows Apply; Idle with a manifest shows
	/// Download. Downloading, Applying or an active check disables both buttons.
	/// </summary>
	private void ApplyDirectUpdateState()
	{
		if (_directUpdates is null)
		{
			return;
		}

		DirectUpdatePreparationState preparation = _directUpdatePreparation?.State ?? DirectUpdatePreparationState.Idle;
		bool busy = preparation is DirectUpdatePreparationState.Downloading or DirectUpdatePreparationState.Applying || _directUpdates.IsChecking;
		DirectUpdateStatusText.Text = preparation is
			DirectUpdatePreparationState.Downloading or
			DirectUpdatePreparationState.Ready or
			DirectUpdatePreparationState.Failed or
			DirectUpdatePreparationState.Applying
			? _directUpdatePreparation!.Status ?? string.Empty
			: _directUpdates.StatusText ?? string.Empty;
		DownloadUpdateButton.Visibility = preparation != DirectUpdatePreparationState.Ready &&
			_directUpdates.LastAvailableManifest is not null
			? Visibility.Visible
			: Visibility.Collapsed;
		ApplyUpdateButton.Visibility = preparation == DirectUpdatePreparationState.Ready
			? Visibility.Visible
			: Visibility.Collapsed;
		CheckForUpdatesButton.IsEnabled = !busy;
		DownloadUpdateButton.IsEnabled = !busy;
	}

	/// <summary>
	/// Saves the preference only for user changes, not for values set during a refresh.
	/// </summary>
	private async void OnAutomaticUpdatesToggleChanged(object sender, RoutedEventArgs e)
	{
		if (!_syncingAutomaticUpdates && _directUpdates is not null)
		{
			await _directUpdates.SetAutomaticUpdatesEnabledAsync(AutomaticUpdatesToggle.IsChecked == true).ConfigureAwait(true);
		}
	}

	/// <summary>
	/// The IsChecking guard prevents concurrent checks. The state is reapplied afterwards so a
	/// newly found manifest shows the Download button.
	/// </summary>
	private async void OnCheckForUpdatesClicked(object sender, RoutedEventArgs e)
	{
		if (_directUpdates is null || _directUpdates.IsChecking)
		{
			return;
		}
		await _directUpdates.CheckAsync().ConfigureAwait(true);
		ApplyDirectUpdateState();
	}

	/// <summary>
	/// Requires both a manifest from an earlier check and a preparation controller. Reapplying the
	/// state afterwards shows Apply once the download is Ready.
	/// </summary>
	private async void OnDownloadUpdateClicked(object sender, RoutedEventArgs e)
	{
		if (_directUpdates?.LastAvailableManifest is not null && _directUpdatePreparation is not null)
		{
			await _directUpdatePreparation.DownloadAsync(_directUpdates.LastAvailableManifest).ConfigureAwait(true);
			ApplyDirectUpdateState();
		}
	}

	/// <summary>
	/// Passes the running executable's path, or an empty string when it is unknown. Shutdown begins
	/// only when the handoff started; any other result just shows its message.
	/// </summary>
	private void OnApplyUpdateClicked(object sender, RoutedEventArgs e)
	{
		if (_directUpdatePreparation is null)
		{
			return;
		}
		DirectUpdateApplyResult result = _directUpdatePreparation.BeginApply(Environment.ProcessPath ?? string.Empty);
		DirectUpdateStatusText.Text = result.Message ?? string.Empty;
		if (result.State == DirectUpdateApplyState.HandoffStarted)
		{
			_beginDirectUpdateShutdown?.Invoke();
		}
	}

	/// <summary>
	/// Unsubscribes from the previous view models first, so each view model holds at most one
	/// subscription from this window. The Workspace becomes both the theme source and
	/// WorkspaceHost's DataContext. The theme is applied at once, but width and layout only after
	/// load, because Loaded handles them otherwise.
	/// </summary>
	private void OnHomeDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
	{
		if (_themeShell is not null)
		{
			_themeShell.PropertyChanged -= OnWorkspaceThemeChanged;
		}
		if (_home is not null)
		{
			_home.PropertyChanged -= OnHomeLayoutChanged;
		}

		_home = e.NewValue as HomeViewModel;
		_themeShell = _home?.Workspace;
		WorkspaceHost.DataContext = _themeShell;
		if (_themeShell is not null)
		{
			_themeShell.PropertyChanged += OnWorkspaceThemeChanged;
		}
		if (_home is not null)
		{
			_home.PropertyChanged += OnHomeLayoutChanged;
		}
		ApplyLibraryTheme();
		if (IsLoaded)
		{
			_home?.UpdateAvailableWidth(ShellRoot.ActualWidth);
			ApplyPaneLayout();
		}
	}

	/// <summary>
	/// Reacts to three property names. A layout revision re-applies the columns. Opening the
	/// settings page refreshes backups, start with Windows and updates; the two async refreshes are
	/// not awaited. A scroll-reset revision scrolls the search results to the top.
	/// </summary>
	private void OnHomeLayoutChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
	{
		if (e.PropertyName == nameof(HomeViewModel.PaneLayoutRevision))
		{
			ApplyPaneLayout();
		}

		if (e.PropertyName == nameof(HomeViewModel.ShowSettingsPage) && _home?.ShowSettingsPage == true)
		{
			RefreshBackupStatus();
			_ = RefreshWindowsStartupAsync();
			_ = RefreshDirectUpdatesAsync();
		}

		if (e.PropertyName == nameof(HomeViewModel.SearchResultsScrollResetRevision))
		{
			SearchResultsScroll.ScrollToTop();
		}
	}

	/// <summary>
	/// Only width matters to the view model; a change in height alone is ignored.
	/// </summary>
	private void OnHomeSizeChanged(object sender, SizeChangedEventArgs e)
	{
		if (e.WidthChanged)
		{
			_home?.UpdateAvailableWidth(ShellRoot.ActualWidth);
		}
	}

	/// <summary>
	/// An expanded pane gets its min and max limits, its stored width and a visible splitter. A
	/// collapsed pane drops its limits, because a MinWidth larger than PaneStripWidth left in place
	/// would hold the narrow strip at MinWidth. A collapsed right pane takes zero width when its
	/// strip is hidden.
	/// </summary>
	private void ApplyPaneLayout()
	{
		if (_home is null)
		{
			return;
		}

		if (_home.IsLeftPaneExpanded)
		{
			LeftPaneColumn.MinWidth = HomeViewModel.LeftPaneMinWidth;
			LeftPaneColumn.MaxWidth = HomeViewModel.LeftPaneMaxWidth;
			LeftPaneColumn.Width = new GridLength(_home.LeftPaneWidth);
			LeftSplitterColumn.Width = new GridLength(HomeViewModel.PaneSplitterWidth);
		}
		else
		{
			LeftPaneColumn.MinWidth = 0;
			LeftPaneColumn.MaxWidth = double.PositiveInfinity;
			LeftPaneColumn.Width = new GridLength(HomeViewModel.PaneStripWidth);
			LeftSplitterColumn.Width = new GridLength(0);
		}

		if (_home.IsRightPaneExpanded)
		{
			RightPaneColumn.MinWidth = HomeViewModel.RightPaneMinWidth;
			RightPaneColumn.MaxWidth = HomeViewModel.RightPaneMaxWidth;
			RightPaneColumn.Width = new GridLength(_home.RightPaneWidth);
			RightSplitterColumn.Width = new GridLength(HomeViewModel.PaneSplitterWidth);
		}
		else
		{
			RightPaneColumn.MinWidth = 0;
			RightPaneColumn.MaxWidth = double.PositiveInfinity;
			RightPaneColumn.Width = new GridLength(
				_home.IsRightStripVisible ? HomeViewModel.PaneStripWidth : 0);
			RightSplitterColumn.Width = new GridLength(0);
		}
	}

	/// <summary>
	/// ActualWidth already reflects the column's Min and Max limits, so the stored width is the one
	/// actually rendered.
	/// </summary>
	private void OnLeftSplitterDragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
	{
		_home?.SetLeftPaneWidth(LeftPaneColumn.ActualWidth);
	}

	private void OnRightSplitterDragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
	{
		_home?.SetRightPaneWidth(RightPaneColumn.ActualWidth);
	}

	/// <summary>
	/// Only a left double-click on empty pane background toggles the pane; clicks on content pass
	/// through unhandled.
	/// </summary>
	private void OnPaneBackgroundMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
	{
		if (e.ChangedButton == MouseButton.Left &&
			e.ClickCount == 2 &&
			sender is Border pane &&
			TryCollapsePaneFromBackground(pane, e.OriginalSource as DependencyObject))
		{
			e.Handled = true;
		}
	}

	/// <summary>
	/// A double-click on either collapsed strip toggles its pane. Other senders are ignored and
	/// left unhandled.
	/// </summary>
	private void OnPaneStripMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
	{
		if (_home is null || e.ChangedButton != MouseButton.Left || e.ClickCount != 2 || sender is not Border strip)
		{
			return;
		}

		if (ReferenceEquals(strip, LeftPaneStrip))
		{
			_home.ToggleLeftPaneCommand.Execute(null);
		}
		else if (ReferenceEquals(strip, RightPaneStrip))
		{
			_home.ToggleRightPaneCommand.Execute(null);
		}
		else
		{
			return;
		}

		e.Handled = true;
	}

	/// <summary>
	/// The pane is recognised by reference to the named hosts; any other Border returns false
	/// without toggling.
	/// </summary>
	private bool TryCollapsePaneFromBackground(Border pane, DependencyObject? source)
	{
		if (_home is null || !IsEmptyPaneBackground(source, pane))
		{
			return false;
		}

		if (ReferenceEquals(pane, LeftPaneHost))
		{
			_home.ToggleLeftPaneCommand.Execute(null);
		}
		else if (ReferenceEquals(pane, RightPaneHost))
		{
			_home.ToggleRightPaneCommand.Execute(null);
		}
		else
		{
			return false;
		}

		return true;
	}

	/// <summary>
	/// Widens the header's host Border so the row spans every column from its own to the last. For
	/// example, a host in column 1 of a three-column grid gets span 2 and stretches. Templates
	/// without a ContentPresenter inside a Border inside a Grid are left unchanged.
	/// </summary>
	private void OnAttachedLibraryTreeItemLoaded(object sender, RoutedEventArgs e)
	{
		if (sender is not TreeViewItem item)
		{
			return;
		}

		item.ApplyTemplate();
		if (item.Template.FindName("PART_Header", item) is System.Windows.Controls.ContentPresenter header &&
			VisualTreeHelper.GetParent(header) is Border itemHost &&
			VisualTreeHelper.GetParent(itemHost) is System.Windows.Controls.Grid treeHost)
		{
			int firstColumn = System.Windows.Controls.Grid.GetColumn(itemHost);
			int columnSpan = treeHost.ColumnDefinitions.Count - firstColumn;
			if (columnSpan > 1)
			{
				System.Windows.Controls.Grid.SetColumnSpan(itemHost, columnSpan);
				itemHost.HorizontalAlignment = HorizontalAlignment.Stretch;
			}
		}
	}

	/// <summary>
	/// The click must start on a layout-type element, so clicks on text or glyphs fail at once.
	/// Walking upward, any interactive control, list or tree item, note row or preview met before
	/// the pane means the click landed on content. Reaching the top without meeting the pane also
	/// returns false.
	/// </summary>
	private static bool IsEmptyPaneBackground(DependencyObject? source, Border pane)
	{
		if (source is not (Panel or Border or ScrollContentPresenter or ScrollViewer or ItemsControl))
		{
			return false;
		}

		for (DependencyObject? current = source; current is not null; current = ParentOf(current))
		{
			if (current is ButtonBase or TextBoxBase or MenuBase or MenuItem or ScrollBar or Thumb
				or ListBoxItem or TreeViewItem or LibraryNoteRow or WorkspaceSiblingNoteRow or LibraryPreview)
			{
				return false;
			}

			if (ReferenceEquals(current, pane))
			{
				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// VisualTreeHelper.GetParent accepts only Visual or Visual3D, so other elements use their
	/// logical parent and the walk can continue past them.
	/// </summary>
	private static DependencyObject? ParentOf(DependencyObject current)
	{
		return current is Visual or Visual3D
			? VisualTreeHelper.GetParent(current)
			: LogicalTreeHelper.GetParent(current);
	}

	/// <summary>
	/// The dialog needs the view model and does nothing without one.
	/// </summary>
	private void OnWelcomeImportFileClicked(object sender, RoutedEventArgs e)
	{
		if (_home is not null)
		{
			FileActivationDialogs.ShowImportFileDialog(this, _home);
		}
	}

	private void OnWelcomeOpenMarkdownClicked(object sender, RoutedEventArgs e)
	{
		if (_home is not null)
		{
			FileActivationDialogs.ShowOpenMarkdownDialog(this, _home);
		}
	}

	/// <summary>
	/// Keeps a single owned guide window: a second click restores it if minimized and activates it.
	/// Closed clears the field so the next click creates a new window.
	/// </summary>
	private void OnQuickGuideClicked(object sender, RoutedEventArgs e)
	{
		if (_guideWindow is not null)
		{
			if (_guideWindow.WindowState == WindowState.Minimized)
			{
				_guideWindow.WindowState = WindowState.Normal;
			}

			_guideWindow.Activate();
			return;
		}

		_guideWindow = new GuideWindow
		{
			Owner = this
		};
		_guideWindow.Closed += (_, _) => _guideWindow = null;
		_guideWindow.Show();
	}

	/// <summary>
	/// Same single-instance pattern as the guide window; only creating a new window needs the view
	/// model.
	/// </summary>
	private void OnReviewFileLinksClicked(object sender, RoutedEventArgs e)
	{
		if (_fileLinksRecoveryWindow is not null)
		{
			if (_fileLinksRecoveryWindow.WindowState == WindowState.Minimized)
			{
				_fileLinksRecoveryWindow.WindowState = WindowState.Normal;
			}

			_fileLinksRecoveryWindow.Activate();
			return;
		}

		if (_home is null)
		{
			return;
		}

		_fileLinksRecoveryWindow = new FileLinksRecoveryWindow(_home)
		{
			Owner = this
		};
		_fileLinksRecoveryWindow.Closed += (_, _) => _fileLinksRecoveryWindow = null;
		_fileLinksRecoveryWindow.Show();
	}

	/// <summary>
	/// Opens the target through the shell and shows the given message if that fails.
	/// </summary>
	private void OnWebsiteClicked(object sender, RoutedEventArgs e)
	{
		OpenSettingsTarget(
			"https://product.example",
			"The ClingNote website could not be opened.");
	}

	private void OnFileRoostWebsiteClicked(object sender, RoutedEventArgs e)
	{
		OpenSettingsTarget(
			"https://companion.example",
			"The FileRoost website could not be opened.");
	}

	/// <summary>
	/// Without a support email the click does nothing.
	/// </summary>
	private void OnSupportClicked(object sender, RoutedEventArgs e)
	{
		if (NoteRoostProductInfo.HasSupportEmail)
		{
			OpenSettingsTarget(
				"mailto:support@product.example",
				"Couldn't open your email app. You can reach us directly at support@product.example.");
		}
	}

	/// <summary>
	/// The mailto target comes from NoteRoostProductInfo; OpenSettingsTarget ignores it if blank.
	/// </summary>
	private void OnReportBugClicked(object sender, RoutedEventArgs e)
	{
		if (!NoteRoostProductInfo.HasSupportEmail)
		{
			return;
		}

		OpenSettingsTarget(
			NoteRoostProductInfo.BuildBugReportMailtoUri(),
			"Couldn't open your email app. You can reach us directly at support@product.example.");
	}

	private void OnOpenDataFolderClicked(object sender, RoutedEventArgs e)
	{
		OpenSettingsFolder(NoteRoostProductInfo.DataDirectory);
	}

	/// <summary>
	/// Flushing first puts unsaved edits into the backup. After success the status is refreshed to
	/// the new time. The button is re-enabled in finally whatever the outcome.
	/// </summary>
	private async void OnBackupNowClicked(object sender, RoutedEventArgs e)
	{
		if (_profileBackups is null)
		{
			return;
		}

		BackupNowButton.IsEnabled = false;
		BackupStatusText.Text = "Creating backup…";

		try
		{
			FlushWorkspaceChanges();
			string backupPath = await _profileBackups
				.CreateBackupAsync()
				.ConfigureAwait(true);
			RefreshBackupStatus();
			MessageBox.Show(
				this,
				"Backup created successfully.\n\n" + Path.GetFileName(backupPath),
				"Backup complete",
				MessageBoxButton.OK,
				MessageBoxImage.Information);
		}
		catch (Exception exception)
		{
			BackupStatusText.Text = "The backup was not created.";
			MessageBox.Show(
				this,
				exception.Message,
				"Backup failed",
				MessageBoxButton.OK,
				MessageBoxImage.Error);
		}
		finally
		{
			BackupNowButton.IsEnabled = true;
		}
	}

	/// <summary>
	/// The backup directory is created so the picker can open in it. Cancelling the picker or
	/// answering No, the default button, leaves everything unchanged. After successful staging both
	/// buttons stay disabled, because the exit callback is about to close the app; they are
	/// re-enabled only when staging did not complete.
	/// </summary>
	private async void OnRestoreBackupClicked(object sender, RoutedEventArgs e)
	{
		if (_profileBackups is null)
		{
			return;
		}

		Directory.CreateDirectory(_profileBackups.BackupDirectory);
		string? backupPath = FileActivationDialogs.PickNoteRoostBackup(this, _profileBackups.BackupDirectory);
		if (backupPath is null)
		{
			return;
		}

		const string message =
			"Restore this backup?\n\n" +
			"ClingNote will first create a safety backup of your current notes, then close. " +
			"The selected backup will be verified and applied the next time ClingNote starts.";

		if (MessageBox.Show(
				this,
				message,
				"Restore from backup",
				MessageBoxButton.YesNo,
				MessageBoxImage.Warning,
				MessageBoxResult.No) != MessageBoxResult.Yes)
		{
			return;
		}

		RestoreBackupButton.IsEnabled = false;
		BackupNowButton.IsEnabled = false;
		BackupStatusText.Text = "Verifying backup and preserving current notes…";

		bool staged = false;
		try
		{
			FlushWorkspaceChanges();
			var result = await _profileBackups.StageRestoreAsync(backupPath).ConfigureAwait(true);
			staged = true;

			MessageBox.Show(
				this,
				"The backup is verified and ready. ClingNote will now close and reopen to finish the restore.\n\n" +
				"Safety backup:\n" + result.SafetyBackupPath,
				"Restore ready",
				MessageBoxButton.OK,
				MessageBoxImage.Information);

			_restoreExitRequested?.Invoke();
		}
		catch (Exception exception)
		{
			RefreshBackupStatus();
			MessageBox.Show(
				this,
				"The selected backup was not staged. Your current notes were not replaced.\n\n" + exception.Message,
				"Restore failed",
				MessageBoxButton.OK,
				MessageBoxImage.Error);
		}
		finally
		{
			if (!staged)
			{
				RestoreBackupButton.IsEnabled = true;
				BackupNowButton.IsEnabled = true;
			}
		}
	}

	/// <summary>
	/// On failure the toggle reverts to the view model's saved value under the synchronizing flag,
	/// so the revert does not trigger another save.
	/// </summary>
	private async void OnAutomaticBackupsToggleChanged(object sender, RoutedEventArgs e)
	{
		if (_synchronizingAutomaticBackupsToggle || _home is null || sender is not ToggleButton toggle)
		{
			return;
		}

		try
		{
			await _home.SetAutomaticBackupsEnabledAsync(toggle.IsChecked == true).ConfigureAwait(true);
			RefreshBackupStatus();
		}
		catch (Exception exception)
		{
			_synchronizingAutomaticBackupsToggle = true;
			toggle.IsChecked = _home.AutomaticBackupsEnabled;
			_synchronizingAutomaticBackupsToggle = false;
			MessageBox.Show(
				this,
				"Automatic backup preference could not be saved.\n\n" + exception.Message,
				"Automatic backups",
				MessageBoxButton.OK,
				MessageBoxImage.Warning);
		}
	}

	private void OnOpenBackupFolderClicked(object sender, RoutedEventArgs e)
	{
		if (_profileBackups is not null)
		{
			OpenSettingsFolder(_profileBackups.BackupDirectory);
		}
	}

	/// <summary>
	/// May be called before the named elements exist, hence the IsInitialized guard. The latest
	/// backup time is shown in local time as month, day, year and 12-hour clock. Without a backup
	/// service, all three backup buttons are disabled.
	/// </summary>
	private void RefreshBackupStatus()
	{
		if (!IsInitialized || BackupStatusText is null)
		{
			return;
		}

		DateTimeOffset? latest = _profileBackups?.GetLatestBackupUtc();
		BackupStatusText.Text = latest is { } value
			? $"Last successful backup: {value.ToLocalTime():MMM d, yyyy h:mm tt}"
			: "No local backups have been created yet.";

		bool available = _profileBackups is not null;
		BackupNowButton.IsEnabled = available;
		RestoreBackupButton.IsEnabled = available;
		OpenBackupFolderButton.IsEnabled = available;
		RefreshAutomaticBackupStatus();
	}

	/// <summary>
	/// The description is built against the current local time, so it can be relative to now.
	/// </summary>
	private void RefreshAutomaticBackupStatus()
	{
		if (!IsInitialized || AutomaticBackupStatusText is null)
		{
			return;
		}

		AutomaticBackupStatusText.Text = AutomaticBackupSettingsPresentation.DescribeLastBackup(
			_profileBackups?.GetLatestAutomaticBackupUtc(),
			DateTimeOffset.Now);
	}

	private void OnOpenDiagnosticsFolderClicked(object sender, RoutedEventArgs e)
	{
		Directory.CreateDirectory(NoteRoostProductInfo.DiagnosticsDirectory);
		OpenSettingsFolder(NoteRoostProductInfo.DiagnosticsDirectory);
	}

	/// <summary>
	/// Creates the folder if needed and opens it through the shell; errors become a warning box
	/// rather than an exception.
	/// </summary>
	private void OpenSettingsFolder(string path)
	{
		try
		{
			Directory.CreateDirectory(path);
			System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
		}
		catch (Exception exception)
		{
			MessageBox.Show(this, exception.Message, "Could not open folder", MessageBoxButton.OK, MessageBoxImage.Warning);
		}
	}

	/// <summary>
	/// Blank targets are ignored silently; launch failures show the given message followed by the
	/// exception text.
	/// </summary>
	private void OpenSettingsTarget(string target, string failureMessage)
	{
		if (string.IsNullOrWhiteSpace(target))
		{
			return;
		}

		try
		{
			System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(target) { UseShellExecute = true });
		}
		catch (Exception exception)
		{
			MessageBox.Show(
				this,
				failureMessage + "\n\n" + exception.Message,
				"ClingNote",
				MessageBoxButton.OK,
				MessageBoxImage.Warning);
		}
	}

	/// <summary>
	/// Other workspace property changes are ignored.
	/// </summary>
	private void OnWorkspaceThemeChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
	{
		if (e.PropertyName == nameof(WorkspaceShellViewModel.Theme))
		{
			ApplyLibraryTheme();
		}
	}

	/// <summary>
	/// Falls back to the Light theme when no workspace is bound.
	/// </summary>
	private void ApplyLibraryTheme()
	{
		ThemeResources.Apply(_themeShell?.Theme ?? WorkspaceTheme.Light);
		NativeWindowTheme.Apply(this);
	}

	/// <summary>
	/// Static, so it counts across all instances; it increases whenever the attribute calls finish
	/// without throwing, even if both returned failure codes.
	/// </summary>
	internal static int TitleBarThemeApplyCount { get; private set; }

	/// <summary>
	/// Does nothing before a native handle exists. Attribute 20 is tried first, and attribute 19
	/// only if that call returns nonzero; the second result is not checked.
	/// </summary>
	private void ApplyTitleBarTheme()
	{
		try
		{
			IntPtr handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
			if (handle == IntPtr.Zero)
			{
				return;
			}

			int dark = IsEffectiveDarkTheme() ? 1 : 0;
			if (DwmSetWindowAttribute(handle, 20, ref dark, sizeof(int)) != 0)
			{
				DwmSetWindowAttribute(handle, 19, ref dark, sizeof(int));
			}
			TitleBarThemeApplyCount++;
		}
		catch
		{
			// Windows 10 and other platforms may not expose this DWM attribute.
		}
	}

	/// <summary>
	/// Uses 0.299, 0.587 and 0.114 weights for luma. Example: a brush with R, G and B of 32 gives
	/// 32, and 32 / 255 ≈ 0.125 &lt; 0.5, so the theme is dark; white gives 1.0, so it is light. A
	/// missing or non-solid brush counts as light.
	/// </summary>
	private static bool IsEffectiveDarkTheme()
	{
		if (ThemeResources.Brush("ContentBackgroundBrush") is SolidColorBrush brush)
		{
			double luminance = (0.299 * brush.Color.R) + (0.587 * brush.Color.G) + (0.114 * brush.Color.B);
			return luminance / 255d < 0.5;
		}
		return false;
	}

	/// <summary>
	/// The native handle exists from this point on, so the taskbar icon can be set here.
	/// </summary>
	protected override void OnSourceInitialized(EventArgs e)
	{
		base.OnSourceInitialized(e);
		ApplyTaskbarBrandIcon();
	}

	/// <summary>
	/// Loads the embedded .ico, resizes it to the system icon size and sends it as the window's big
	/// icon. The icon lives in a field so its handle stays valid while the window uses it, and
	/// OnClosed disposes it. Any failure leaves the window without the custom icon.
	/// </summary>
	private void ApplyTaskbarBrandIcon()
	{
		try
		{
			Uri uri = new("pack://application:,,,/NoteRoost;component/Assets/Branding/NoteRoost.ico");
			var resource = System.Windows.Application.GetResourceStream(uri)
				?? throw new InvalidOperationException("The ClingNote taskbar icon resource is unavailable.");
			using Stream stream = resource.Stream;
			using var source = new Drawing.Icon(stream);
			_taskbarBrandIcon = new Drawing.Icon(source, Forms.SystemInformation.IconSize);
			IntPtr handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
			if (handle != IntPtr.Zero)
			{
				SendMessage(handle, WmSetIcon, IconBig, _taskbarBrandIcon.Handle);
			}
		}
		catch
		{
			_taskbarBrandIcon?.Dispose();
			_taskbarBrandIcon = null;
		}
	}

	/// <summary>
	/// Changes are flushed on every close attempt, even one that only hides the window. Returning
	/// before base.OnClosing means Closing subscribers are not raised when the window is merely
	/// hidden.
	/// </summary>
	protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
	{
		FlushWorkspaceChanges();
		if (!AllowClose)
		{
			e.Cancel = true;
			Hide();
			return;
		}
		base.OnClosing(e);
	}

	/// <summary>
	/// Releases the icon handle once the window no longer needs it.
	/// </summary>
	protected override void OnClosed(EventArgs e)
	{
		_taskbarBrandIcon?.Dispose();
		_taskbarBrandIcon = null;
		base.OnClosed(e);
	}

	/// <summary>
	/// Mirrors _home.Workspace; it is kept separately so the theme handler can be unsubscribed from
	/// the exact instance it was attached to.
	/// </summary>
	private NoteRoost.ViewModels.WorkspaceShellViewModel? _themeShell;
	private NoteRoost.ViewModels.HomeViewModel? _home;
	private GuideWindow? _guideWindow;
	private FileLinksRecoveryWindow? _fileLinksRecoveryWindow;
	private Roost.Data.Services.NoteRoostProfileBackupService? _profileBackups;
	private Action? _restoreExitRequested;
	private Drawing.Icon? _taskbarBrandIcon;
	/// <summary>
	/// Set while code writes the automatic-backups toggle, so the change handler ignores that
	/// write.
	/// </summary>
	private bool _synchronizingAutomaticBackupsToggle;
	private IWindowsStartupRegistrationService? _windowsStartup;
	private WindowsStartupStateController? _windowsStartupState;
	private bool _synchronizingWindowsStartupToggle;
	/// <summary>
	/// The last state applied, used as a fallback when a refresh or a change fails.
	/// </summary>
	private WindowsStartupState? _lastWindowsStartupState;
	private DirectUpdateSettingsController? _directUpdates;
	private DirectUpdatePreparationController? _directUpdatePreparation;
	private Action? _beginDirectUpdateShutdown;
	private bool _syncingAutomaticUpdates;
	/// <summary>
	/// Message id and big-icon slot passed to SendMessage when setting the taskbar icon.
	/// </summary>
	private const int WmSetIcon = 0x0080;
	private static readonly IntPtr IconBig = new(1);

	/// <summary>
	/// Used only to send the set-icon message to this window's handle.
	/// </summary>
	[DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
	private static extern nint SendMessage(nint hwnd, int message, nint wParam, nint lParam);
}
