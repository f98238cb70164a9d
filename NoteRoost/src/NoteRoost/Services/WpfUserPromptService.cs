/*
 * Presents the app's questions and notices to the user through WPF and turns each answer into the
 * bool, enum, string or option the caller expects. Simple confirmations call MessageBox.Show with
 * the cautious button as default and map the result. Pickers, the license reminder, recovery
 * review and key entry build their Window content in code and read the outcome after ShowDialog
 * returns. Several methods choose the active visible window, or else a visible main window, as
 * dialog owner. A process-wide test-harness flag makes some prompts return a fixed answer without
 * showing anything, and a small non-modal progress window is closed through the disposable handle
 * the caller gets back.
 */
using System.Windows;
using System.Windows.Controls;
using NoteRoost.ViewModels;
using NoteRoost.Views;
using Roost.Windows;
using Roost.Windows.WindowTracking;

namespace NoteRoost.Services;

/// <summary>
/// Holds no per-instance state; the only field is the static harness flag, read once when the type
/// is first used.
/// </summary>
public sealed class WpfUserPromptService : IUserPromptService
{
/// <summary>
	/// 	True when launched by the test harness (<c>NOTEROOST_TEST_HARNESS=1</c>). Blocking modal prompts are then
	/// 	skipped and a non-interactive default is returned, so an unattended run never waits on a dialog.
	/// </summary>
	private static readonly bool IsTestHarness = Environment.GetEnvironmentVariable("NOTEROOST_TEST_HARNESS") == "1";

	/// <summary>
	/// No is the default button, so pressing Enter without choosing declines and only an explicit
	/// Yes returns true.
	/// </summary>
	public bool ConfirmArchive(string displayTitle)
    {
        return MessageBox.Show($"Archive \"{displayTitle}\"? You can restore it later from Archived.",
            "Archive Note", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes;
    }

    /// <summary>
    /// Same pattern as archiving, with a warning icon; a Yes click is the only way to get true.
    /// </summary>
    public bool ConfirmMoveToTrash(string displayTitle)
    {
        return MessageBox.Show($"Move \"{displayTitle}\" to Trash? You can restore it later from Trash.",
            "Move Note to Trash", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes;
    }

    /// <summary>
    /// Only Yes returns true; No is preselected so an accidental Enter keeps the note.
    /// </summary>
    public bool ConfirmPermanentDelete(string displayTitle)
    {
        return MessageBox.Show($"Permanently delete \"{displayTitle}\"? This cannot be undone.",
            "Delete Note", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes;
    }

    /// <summary>
    /// Unlike the other confirmations, Yes is the default button here, so pressing Enter accepts
    /// the attachment.
    /// </summary>
    public bool ConfirmAttachment(string windowTitle, string applicationExecutable) =>
        MessageBox.Show($"Attach this note to:{Environment.NewLine}{windowTitle} — {applicationExecutable}?",
            "Attach to Current Window", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes) == MessageBoxResult.Yes;

    /// <summary>
    /// Returns null without showing anything when the list is empty, and also when the dialog is
    /// cancelled; otherwise it returns the snapshot selected when Attach closed the dialog.
    /// </summary>
    public ExternalWindowSnapshot? PickOpenWindow(IReadOnlyList<ExternalWindowSnapshot> windows)
    {
        if (windows.Count == 0) { return null; }
        ListBox list = new() { ItemsSource = windows, DisplayMemberPath = nameof(ExternalWindowSnapshot.VisibleWindowTitle), MinHeight = 220 };
        Button attachButton = new() { Content = "Attach Note", IsDefault = true, MinWidth = 105, Margin = new(6, 12, 0, 0) };
        Button cancelButton = new() { Content = "Cancel", IsCancel = true, MinWidth = 85, Margin = new(6, 12, 0, 0) };
        StackPanel actionPanel = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        // Cancel is added before Attach so that, in this right-aligned horizontal panel, Attach
        // ends up on the far right.
        actionPanel.Children.Add(cancelButton);
        actionPanel.Children.Add(attachButton);
        DockPanel content = new() { Margin = new(18) };
        // The button row is docked to the bottom and added before the list; the list, as the last
        // DockPanel child, fills the remaining space.
        DockPanel.SetDock(actionPanel, Dock.Bottom);
        content.Children.Add(actionPanel);
        content.Children.Add(list);
        Window dialog = new()
        {
            Title = "Pick an Open Window",
            Width = 520,
            Height = 390,
            Content = content,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = Application.Current?.MainWindow,
            ShowInTaskbar = false
        };
        // With nothing selected the click does nothing and the dialog stays open; Cancel
        // (IsCancel) and the window close box set no true result.
        attachButton.Click += (_, _) => { if (list.SelectedItem is not null) { dialog.DialogResult = true; } };
        DialogTheme.Apply(dialog, attachButton);
        // The cast yields null if the selected item were not a snapshot, so a null return covers
        // cancel, close and that case alike.
        return dialog.ShowDialog() == true
            ? list.SelectedItem as ExternalWindowSnapshot
            : null;
    }

/// <summary>
/// Shows up to three lists (General, Open Work, Saved Contexts) whose selections are mutually
/// exclusive, tracks the chosen option in a captured local, and returns it only when the dialog
/// closes with a true result.
/// </summary>
public AttachmentDestinationOption? PickAttachmentDestination(AttachmentDestinationRequest request)
    {
        AttachmentDestinationOption? selected = null;
        // Starts empty so the local function Track can capture it before the three lists exist; it
        // is filled once they are built.
        ListBox[] lists = [];
        // Disabled until Track sees a real option, so Enter or a click cannot confirm before
        // something is chosen.
        Button confirmButton = new()
        {
            Content = request.Purpose == AttachmentDestinationPurpose.MoveNote ? "Move Note" : "Attach / Create",
            IsDefault = true,
            IsEnabled = false,
            MinWidth = 130,
            Margin = new(6, 12, 0, 0)
        };
        Button cancelButton = new() { Content = "Cancel", IsCancel = true, MinWidth = 85, Margin = new(6, 12, 0, 0) };
        StackPanel actionPanel = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        actionPanel.Children.Add(cancelButton);
        actionPanel.Children.Add(confirmButton);
        DockPanel content = new() { Margin = new(18) };
        DockPanel.SetDock(actionPanel, Dock.Bottom);
        content.Children.Add(actionPanel);
        Window dialog = new()
        {
            Title = request.Purpose == AttachmentDestinationPurpose.MoveNote ? "Move / Attach this note…" : "Attach to…",
            Width = 560,
            Height = 470,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = Application.Current?.MainWindow,
            ShowInTaskbar = false
        };
        // With nothing to offer, the dialog shows only an explanation and the button row (confirm
        // stays disabled), waits for the user to close it, and returns null whatever they did.
        if (request.IsEmpty)
        {
            content.Children.Add(new TextBlock
            {
                Text = request.Purpose == AttachmentDestinationPurpose.MoveNote
                    ? "No supported destination is available for this note."
                    : "No supported open work or saved work contexts are available to attach to.",
                TextWrapping = TextWrapping.Wrap,
                Margin = new(0, 0, 0, 10)
            });
            dialog.Content = content;
            // No default button is passed here, because the confirm button can never be used in
            // this branch.
            DialogTheme.Apply(dialog);
            dialog.ShowDialog();
            return null;
        }
        // General is a single optional option; it is wrapped in a one-item list or an empty one so
        // it can go through the same list builder.
        IReadOnlyList<AttachmentDestinationOption> generalOptions = request.General is { } generalOption
            ? [generalOption]
            : [];
        // The compact list gets no minimum or maximum height, so it sizes to its single row.
        ListBox generalList = BuildDestinationList(generalOptions, "General is not available.", compact: true);
        ListBox openList = BuildDestinationList(request.OpenWork, "No supported open work right now.");
        ListBox savedList = BuildDestinationList(request.SavedContexts, "No saved work contexts yet.");
        lists = [generalList, openList, savedList];
        // Called on every selection change of any list; it records the option and clears the other
        // two lists so only one selection is visible at a time.
        void Track(ListBox source)
        {
            // Ignores null selections and the disabled placeholder row (which has no Tag); this is
            // what stops the clearing below from looping, since each cleared list raises
            // SelectionChanged with a null item and returns here.
            if (source.SelectedItem is not ListBoxItem { Tag: AttachmentDestinationOption option })
            {
                return;
            }
            selected = option;
            foreach (ListBox list in lists.Where(list => list != source))
            {
                list.SelectedItem = null;
            }
            // Once enabled it stays enabled, and selected keeps its option even if a later search
            // repopulates the saved list.
            confirmButton.IsEnabled = true;
        }
        generalList.SelectionChanged += (_, _) => Track(generalList);
        openList.SelectionChanged += (_, _) => Track(openList);
        savedList.SelectionChanged += (_, _) => Track(savedList);
        // Shared by the double-click handlers: it confirms whenever some list has already produced
        // a selection, regardless of which list was double-clicked.
        void ConfirmSelection()
        {
            if (confirmButton.IsEnabled)
            {
                dialog.DialogResult = true;
            }
        }
        generalList.MouseDoubleClick += (_, _) => ConfirmSelection();
        openList.MouseDoubleClick += (_, _) => ConfirmSelection();
        savedList.MouseDoubleClick += (_, _) => ConfirmSelection();
        // The confirm click and ConfirmSelection both require a prior selection before closing
        // with a true result.
        confirmButton.Click += (_, _) => { if (selected is not null) { dialog.DialogResult = true; } };
        // The search box only ever repopulates the saved list, always filtering the full
        // SavedContexts from the request, not the currently shown rows.
        UIElement searchBox = BuildSavedContextsSearchBox(savedList, request.SavedContexts);
        StackPanel section = new();
        // The General list is built in every case but shown only when the request has a General
        // option, so without one it can never be selected.
        if (request.General is not null)
        {
            section.Children.Add(SectionLabel("General"));
            section.Children.Add(generalList);
        }
        section.Children.Add(SectionLabel("Open Work"));
        section.Children.Add(openList);
        section.Children.Add(SectionLabel("Saved Contexts"));
        section.Children.Add(searchBox);
        section.Children.Add(savedList);
        // The sections scroll as a whole; as the last DockPanel child the ScrollViewer fills the
        // space above the button row.
        content.Children.Add(new ScrollViewer { Content = section, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        dialog.Content = content;
        DialogTheme.Apply(dialog, confirmButton);
        // Cancel, Escape or the close box give a non-true result, so null is returned even if
        // something had been selected.
        return dialog.ShowDialog() == true ? selected : null;
    }

    /// <summary>
    /// Bold heading placed above each list, with spacing above and below.
    /// </summary>
    private static TextBlock SectionLabel(string text) =>
        new() { Text = text, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 10, 0, 4) };

    /// <summary>
    /// Overlays a hint text on a TextBox inside one Grid cell and filters the saved list on each
    /// keystroke.
    /// </summary>
    private static UIElement BuildSavedContextsSearchBox(ListBox savedList, IReadOnlyList<AttachmentDestinationOption> savedContexts)
    {
        // Padding matches the license key box so both text inputs look alike.
        TextBox searchBox = new() { Padding = new Thickness(6, 4, 6, 4) };
        // Not hit-testable, so clicks on the hint reach the TextBox underneath.
        TextBlock placeholder = new()
        {
            Text = "Search saved contexts…",
            IsHitTestVisible = false,
            Margin = new Thickness(9, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = (System.Windows.Media.Brush?)Application.Current?.TryFindResource("MutedTextBrush")
        };
        // Runs on every text change: the hint shows only while the box is empty, and the list is
        // rebuilt; a query with no match shows a disabled "no match" row instead of an empty list.
        searchBox.TextChanged += (_, _) =>
        {
            placeholder.Visibility = string.IsNullOrEmpty(searchBox.Text) ? Visibility.Visible : Visibility.Collapsed;
            RepopulateDestinationList(savedList, FilterSavedContexts(savedContexts, searchBox.Text), "No saved work contexts match your search.");
        };
        Grid searchGrid = new() { Margin = new Thickness(0, 0, 0, 4) };
        // Added before the hint so the hint draws on top of the TextBox in the same cell.
        searchGrid.Children.Add(searchBox);
        searchGrid.Children.Add(placeholder);
        return searchGrid;
    }

    /// <summary>Case-insensitive substring match on display name; an empty or whitespace-only query matches everything.</summary>
    internal static IReadOnlyList<AttachmentDestinationOption> FilterSavedContexts(
        IReadOnlyList<AttachmentDestinationOption> savedContexts,
        string? query)
    {
        // A null query is treated as empty, and surrounding spaces are removed before matching;
        // for example "  rep " becomes "rep" and matches "Quarterly Report".
        string trimmed = (query ?? string.Empty).Trim();
        if (trimmed.Length == 0)
        {
            // Returns the very list passed in rather than a copy when there is nothing to filter
            // on.
            return savedContexts;
        }
        // Otherwise builds a new list in the original order, matching anywhere in DisplayName and
        // ignoring case.
        return savedContexts
            .Where(option => option.DisplayName.Contains(trimmed, StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    /// <summary>
    /// Non-compact lists are held between 96 and 150 pixels tall so that each section stays visible
    /// and long lists scroll inside.
    /// </summary>
    private static ListBox BuildDestinationList(IReadOnlyList<AttachmentDestinationOption> options, string emptyText, bool compact = false)
    {
        ListBox list = new();
        if (!compact)
        {
            list.MinHeight = 96;
            list.MaxHeight = 150;
        }
        RepopulateDestinationList(list, options, emptyText);
        return list;
    }

    /// <summary>
    /// Replaces all rows; every real row carries its option in Tag, which is how Track recognizes a
    /// selectable destination.
    /// </summary>
    private static void RepopulateDestinationList(ListBox list, IReadOnlyList<AttachmentDestinationOption> options, string emptyText)
    {
        list.Items.Clear();
        // An empty source gets one disabled row with the given text and no Tag, so it can be
        // neither selected nor confirmed.
        if (options.Count == 0)
        {
            list.Items.Add(new ListBoxItem
            {
                Content = emptyText,
                IsEnabled = false,
                Foreground = (System.Windows.Media.Brush?)Application.Current?.TryFindResource("MutedTextBrush")
            });
            return;
        }
        foreach (AttachmentDestinationOption option in options)
        {
            list.Items.Add(new ListBoxItem { Content = FormatDestination(option), Tag = option });
        }
    }

    /// <summary>
    /// Appends Application and Qualifier when present; for example DisplayName "Budget",
    /// Application "editor", Qualifier "draft" gives "Budget  —  editor · draft", and with both
    /// blank only "Budget" is shown.
    /// </summary>
    private static string FormatDestination(AttachmentDestinationOption option)
    {
        List<string> qualifiers = [];
        // Null, empty and whitespace-only values are all skipped, so no stray separator appears.
        if (!string.IsNullOrWhiteSpace(option.Application))
        {
            qualifiers.Add(option.Application!);
        }
        if (!string.IsNullOrWhiteSpace(option.Qualifier))
        {
            qualifiers.Add(option.Qualifier!);
        }
        return qualifiers.Count == 0
            ? option.DisplayName
            : $"{option.DisplayName}  —  {string.Join(" · ", qualifiers)}";
    }

    /// <summary>
    /// Under the test harness the text goes to standard error and no dialog is shown; otherwise it
    /// is an OK-only information box.
    /// </summary>
    public void ShowMessage(string message)
    {
        if (IsTestHarness) { Console.Error.WriteLine($"[test harness] Suppressed a modal message: \"{message}\". See WpfUserPromptService.IsTestHarness."); return; }
        MessageBox.Show(message, "ClingNote", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Builds the reminder from the prompt model and returns which action was taken plus whether
    /// the user opted out; a null prompt throws before anything else.
    /// </summary>
    public LaunchLicenseReminderResponse ShowLaunchLicenseReminder(LaunchLicenseReminderPrompt prompt)
    {
        ArgumentNullException.ThrowIfNull(prompt);

        // The harness answer is "continue free" with no opt-out, so an unattended run changes no
        // reminder setting.
        if (IsTestHarness)
        {
            return new(LaunchLicenseReminderAction.ContinueFree, false);
        }

        TextBlock body = new()
        {
            Text = prompt.Body,
            TextWrapping = TextWrapping.Wrap,
            Margin = new(0, 0, 0, 10),
            MaxWidth = 430
        };
        TextBlock supporting = new()
        {
            Text = prompt.SupportingText,
            TextWrapping = TextWrapping.Wrap,
            Margin = new(0, 0, 0, 10),
            MaxWidth = 430,
            Foreground = (System.Windows.Media.Brush?)Application.Current?.TryFindResource("MutedTextBrush")
        };
        // Always added to the panel but collapsed unless the prompt allows opting out.
        CheckBox permanentOptOut = new()
        {
            Content = "Don't remind me about Pro again",
            Margin = new(0, 0, 0, 4),
            Visibility = prompt.ShowPermanentOptOut
                ? Visibility.Visible
                : Visibility.Collapsed
        };

        Button primaryButton = new()
        {
            Content = prompt.PrimaryButtonText,
            MinWidth = 148,
            IsDefault = true
        };
        // A blank secondary text means no second button at all; Escape is still handled by the key
        // hook below.
        Button? secondaryButton = string.IsNullOrWhiteSpace(prompt.SecondaryButtonText)
            ? null
            : new Button
            {
                Content = prompt.SecondaryButtonText,
                MinWidth = 132,
                IsCancel = true,
                Margin = new(8, 0, 0, 0)
            };

        StackPanel actions = new()
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new(0, 12, 0, 0)
        };
        // Here the primary button is added first, so it sits to the left of the secondary one.
        actions.Children.Add(primaryButton);
        if (secondaryButton is not null)
        {
            actions.Children.Add(secondaryButton);
        }

        StackPanel contentPanel = new() { Margin = new(20) };
        contentPanel.Children.Add(body);
        // Supporting text is added only when non-blank, so no empty gap appears under the body.
        if (!string.IsNullOrWhiteSpace(prompt.SupportingText))
        {
            contentPanel.Children.Add(supporting);
        }
        contentPanel.Children.Add(permanentOptOut);
        contentPanel.Children.Add(actions);

        // Width is fixed and height follows the content, so the wrapped text decides the dialog
        // height; resizing is off.
        Window dialog = new()
        {
            Title = prompt.Title,
            Width = 500,
            SizeToContent = SizeToContent.Height,
            MinHeight = 0,
            Content = contentPanel,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false,
            ResizeMode = ResizeMode.NoResize
        };
        // Prefers the window that is active and visible, else the main window if it is visible;
        // with neither, the dialog is shown without an owner.
        Window? owner = System.Windows.Application.Current?.Windows
                            .OfType<Window>()
                            .FirstOrDefault(window => window.IsActive && window.IsVisible)
                        ?? (System.Windows.Application.Current?.MainWindow?.IsVisible == true
                            ? System.Windows.Application.Current.MainWindow
                            : null);
        if (owner is not null)
        {
            dialog.Owner = owner;
        }

        // Remains ContinueFree unless the primary button is clicked; the secondary button, Escape
        // and the close box leave it unchanged.
        LaunchLicenseReminderAction action = LaunchLicenseReminderAction.ContinueFree;
        primaryButton.Click += (_, _) =>
        {
            // The primary button's meaning depends on the phase: RenewNow during a renewal
            // warning, LearnMore in every other phase.
            action = prompt.Phase == LaunchLicenseReminderPhase.RenewalWarning
                ? LaunchLicenseReminderAction.RenewNow
                : LaunchLicenseReminderAction.LearnMore;
            dialog.DialogResult = true;
        };
        if (secondaryButton is not null)
        {
            secondaryButton.Click += (_, _) =>
            {
                dialog.DialogResult = false;
            };
        }
        // Previewed at window level so Escape closes the dialog even when there is no cancel
        // button; marking it handled keeps other controls from also acting on the key.
        dialog.PreviewKeyDown += (_, eventArgs) =>
        {
            if (eventArgs.Key != System.Windows.Input.Key.Escape)
            {
                return;
            }
            eventArgs.Handled = true;
            dialog.Close();
        };

        DialogTheme.Apply(dialog);
        // The ShowDialog result is ignored; the outcome comes only from the action local and the
        // checkbox.
        dialog.ShowDialog();

        // The opt-out counts only when the checkbox was offered and is checked; IsChecked can be
        // null, which counts as not checked.
        return new(
            action,
            prompt.ShowPermanentOptOut && permanentOptOut.IsChecked == true);
    }

    /// <summary>
    /// Shows the recovery dialog for the given view model, owned by the active visible window or a
    /// visible main window, and reads its Decision only when it closes with a true result.
    /// </summary>
    public ContextRecoveryDialogDecision ShowContextRecovery(ViewModels.ContextRecoveryDialogViewModel model)
    {
        ContextRecoveryDialog dialog = new(model);
        Window? recoveryOwner = System.Windows.Application.Current?.Windows
                                    .OfType<Window>()
                                    .FirstOrDefault(window => window.IsActive && window.IsVisible)
                                ?? (System.Windows.Application.Current?.MainWindow?.IsVisible == true
                                    ? System.Windows.Application.Current.MainWindow
                                    : null);
        if (recoveryOwner is not null)
        {
            dialog.Owner = recoveryOwner;
        }
        // Any other close is reported as Cancelled, whatever Decision holds.
        return dialog.ShowDialog() == true
            ? dialog.Decision
            : ContextRecoveryDialogDecision.Cancelled;
    }

    /// <summary>
    /// Only Yes deletes; No is the default button.
    /// </summary>
    public bool ConfirmDeleteVersion(string displayTitle, string versionLabel)
    {
        return MessageBox.Show($"Delete the {versionLabel} version of \"{displayTitle}\"? The current Note is not changed.",
            "Delete Version", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes;
    }

    /// <summary>
    /// The action word is used as the verb in both title and text, so a caller passing "Archive"
    /// gets an "Archive Embedded Note" title.
    /// </summary>
    public bool ConfirmEmbeddedLifecycle(string displayTitle, string action, int otherParentCount)
    {
        // Singular for exactly one other parent; any other count, including 0, uses the plural,
        // e.g. 3 gives "It is also embedded in 3 other Notes."
        string scope = otherParentCount == 1
            ? "It is also embedded in 1 other Note."
            : $"It is also embedded in {otherParentCount} other Notes.";
        return MessageBox.Show(
            $"{action} \"{displayTitle}\"?\n\n{scope}\n{action} affects the Embedded Note globally and removes its active references.",
            $"{action} Embedded Note",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No) == MessageBoxResult.Yes;
    }

    /// <summary>
    /// Three-way choice with Cancel as the default button, so Enter does nothing to the file.
    /// </summary>
    public ExternalFileConflictChoice ShowExternalFileConflict(string filePath)
    {
        MessageBoxResult result = MessageBox.Show(
            $"This file changed outside ClingNote:\n{filePath}\n\nYes: Reload from disk (discards ClingNote's unsaved changes)\nNo: Save anyway (overwrites the external change)\nCancel: Do nothing",
            "File Changed Outside ClingNote",
            MessageBoxButton.YesNoCancel,
            MessageBoxImage.Warning,
            MessageBoxResult.Cancel);
        // Yes reloads and No saves; any other result, including a closed box, maps to Cancel.
        return result switch
        {
            MessageBoxResult.Yes => ExternalFileConflictChoice.ReloadFromDisk,
            MessageBoxResult.No => ExternalFileConflictChoice.SaveAnyway,
            _ => ExternalFileConflictChoice.Cancel
        };
    }

    /// <summary>
    /// True means the user chose to pick a new save location; OK is the default button here.
    /// </summary>
    public bool ShowExternalFileMissing(string filePath)
    {
        MessageBoxResult result = MessageBox.Show(
            $"The original Markdown file can no longer be found:\n{filePath}\n\nChoose a new location to save this note, or cancel.",
            "Markdown File Not Found",
            MessageBoxButton.OKCancel,
            MessageBoxImage.Warning,
            MessageBoxResult.OK);
        return result == MessageBoxResult.OK;
    }

    /// <summary>
    /// Shows the text from BuildLargeImportMessage; No is the default, so only an explicit Yes
    /// continues the import.
    /// </summary>
    public bool ConfirmLargeImport(string fileName, long fileSizeBytes, int lineCount) =>
        MessageBox.Show(
            BuildLargeImportMessage(fileName, fileSizeBytes, lineCount),
            "Large file",
            MessageBoxButton.YesNo,
            MessageBoxImage.Information,
            MessageBoxResult.No) == MessageBoxResult.Yes;

    /// <summary>
    /// Size is bytes divided by 1024 twice, shown with one decimal; for example 5,242,880 bytes and
    /// 120000 lines give "120,000 lines (5.0 MB)", with separators following the current culture.
    /// </summary>
    internal static string BuildLargeImportMessage(string fileName, long fileSizeBytes, int lineCount)
    {
        double megabytes = fileSizeBytes / 1024d / 1024d;
        return $"\"{fileName}\" is {lineCount:N0} lines ({megabytes:F1} MB).\n\n" +
               "Importing may take several seconds. Continue?";
    }

    /// <summary>
    /// Asks whether to import a file that is not edited in place; only Yes returns true.
    /// </summary>
    public bool ConfirmImportUnsupportedDirectOpen(string fileName) =>
        MessageBox.Show(
            BuildImportUnsupportedDirectOpenMessage(fileName),
            "Import this file?",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question,
            MessageBoxResult.No) == MessageBoxResult.Yes;

    /// <summary>
    /// Kept separate from the dialog so the exact wording can be built and checked without showing
    /// a window.
    /// </summary>
    internal static string BuildImportUnsupportedDirectOpenMessage(string fileName) =>
        "ClingNote directly edits Markdown files. " +
        $"\"{fileName}\" can be imported as a ClingNote note instead. The original file will not be changed.\n\n" +
        "Import it?";

    /// <summary>
    /// Yes, returned as true, means "choose a different file"; No, the default, means give up.
    /// </summary>
    public bool ShowRelinkNotVerified(string message) =>
        MessageBox.Show(
            BuildRelinkNotVerifiedMessage(message),
            "Locate & Relink",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No) == MessageBoxResult.Yes;

    /// <summary>
    /// The caller's message comes first, followed by the fixed question after a blank line.
    /// </summary>
    internal static string BuildRelinkNotVerifiedMessage(string message) => $"{message}\n\nChoose a different file, or cancel?";

    /// <summary>
    /// Cancel is the default button; Yes and No map to the two relink paths, and anything else
    /// leaves the link alone.
    /// </summary>
    public ForceRelinkChoice ShowForceRelinkOffer(string message)
    {
        MessageBoxResult result = MessageBox.Show(
            BuildForceRelinkOfferMessage(message),
            "Different file detected",
            MessageBoxButton.YesNoCancel,
            MessageBoxImage.Warning,
            MessageBoxResult.Cancel);
        return result switch
        {
            MessageBoxResult.Yes => ForceRelinkChoice.UseThisFileInstead,
            MessageBoxResult.No => ForceRelinkChoice.ChooseAnotherFile,
            _ => ForceRelinkChoice.Cancel
        };
    }

    /// <summary>
    /// Fixed text that spells out what each of the three buttons means, in the same order as the
    /// mapping in ShowForceRelinkOffer.
    /// </summary>
    internal static string BuildForceRelinkOfferMessage(string message) =>
        $"{"ClingNote verified that this is a different file from the one originally attached."}\n\nDo you want to use this file instead?\n\nYes — continue with this file\nNo — choose a different file\nCancel — leave the current link unchanged";

    /// <summary>
    /// The argument is passed on as the selected path, which appears on its own line in the final
    /// confirmation; No is the default.
    /// </summary>
    public bool ShowForceRelinkSecondConfirmation(string message) =>
        MessageBox.Show(
            BuildForceRelinkSecondConfirmationMessage(message),
            "Confirm relink",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No) == MessageBoxResult.Yes;

    /// <summary>
    /// True (Yes) means locate and relink; No, the default, means the user says it is not the same
    /// file.
    /// </summary>
    public bool ShowFileLinkRecoveryOffer(string displayName, string path) =>
        MessageBox.Show(
            BuildFileLinkRecoveryOfferMessage(displayName, path),
            "Can't verify this file",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No) == MessageBoxResult.Yes;

    /// <summary>
    /// An empty path ends the sentence with a period; otherwise a colon follows and the path stands
    /// in its own paragraph.
    /// </summary>
    internal static string BuildFileLinkRecoveryOfferMessage(string displayName, string path) =>
        "ClingNote couldn't safely verify that this is still the same file as \"" + displayName + "\"" +
        (string.IsNullOrEmpty(path) ? "." : ":\n\n" + path) +
        "\n\nYes — Locate & relink\nNo — Not the same file";

    /// <summary>
    /// Opens a single-file chooser that starts near the previous file and preselects its name;
    /// returns the chosen full path, or null on cancel.
    /// </summary>
    public string? PickFileForRelink(string? previousPath)
    {
        Microsoft.Win32.OpenFileDialog dialog = new()
        {
            Title = "Locate & Relink",
            InitialDirectory = FileActivationDialogs.ResolveLocateAndRelinkInitialDirectory(previousPath),
            FileName = string.IsNullOrEmpty(previousPath) ? null : System.IO.Path.GetFileName(previousPath),
            Filter = "All files (*.*)|*.*",
            CheckFileExists = true,
            Multiselect = false
        };
        // Same owner rule as the reminder: the active visible window first, else a visible main
        // window.
        Window? owner = System.Windows.Application.Current?.Windows
            .OfType<Window>()
            .FirstOrDefault(window => window.IsActive && window.IsVisible)
            ?? (System.Windows.Application.Current?.MainWindow?.IsVisible == true ? System.Windows.Application.Current.MainWindow : null);
        // Without an owner the parameterless overload is used, so the chooser still opens modally.
        bool? result = owner is not null ? dialog.ShowDialog(owner) : dialog.ShowDialog();
        return result == true ? dialog.FileName : null;
    }

    /// <summary>
    /// The selected path is inserted alone between blank lines; the text states Yes relinks and No
    /// keeps the current association.
    /// </summary>
    internal static string BuildForceRelinkSecondConfirmationMessage(string selectedPath) =>
        "Use this file instead?\n\nClingNote verified that this is a different file from the one originally attached.\n\nYou are choosing to attach these existing notes to:\n\n" + selectedPath + "\n\nThis will replace the file currently associated with these notes.\n\nSelect Yes to relink these notes to this file.\nSelect No to cancel and keep the current file association unchanged.";

    /// <summary>
    /// Shows a small, non-modal "Preparing your note…" window, visible immediately, and
    /// returns an <see cref="IDisposable"/> that closes it.
    /// </summary>
    public async Task<IDisposable> ShowPreparingNoteAsync()
    {
        // Two lines of text: a bold heading and a smaller explanation below it.
        StackPanel content = new() { Margin = new Thickness(28, 22, 28, 22) };
        content.Children.Add(new TextBlock
        {
            Text = "Preparing your note…",
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 6)
        });
        content.Children.Add(new TextBlock
        {
            Text = "This may take a few moments for larger files.",
            FontSize = 12
        });

        // Topmost, centered on the screen and with no owner, so it stays visible above other
        // windows while the caller's work runs.
        Window window = new()
        {
            Title = "ClingNote",
            Content = content,
            SizeToContent = SizeToContent.WidthAndHeight,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            ResizeMode = ResizeMode.NoResize,
            WindowStyle = WindowStyle.ToolWindow,
            Topmost = true,
            ShowInTaskbar = false
        };
        // Shown non-modally so this method can return the handle while the window stays open.
        window.Show();

        // Yield once so WPF lays this window out and actually paints it before the caller starts blocking work
        // (e.g. reading the file and running the import on the same dispatcher thread). Without this the "preparing"
        // window exists but the user never really sees it, because nothing gives the dispatcher a chance to handle
        // the render/paint message before the synchronous work begins.
        await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Render);
        // The caller must dispose the handle to close the window; nothing else closes it.
        return new PreparingNoteHandle(window);
    }

    /// <summary>
    /// Ties the progress window's lifetime to a using block or Dispose call in the caller.
    /// </summary>
    private sealed class PreparingNoteHandle : IDisposable
    {
        private readonly Window window;
        public PreparingNoteHandle(Window window) => this.window = window;
        public void Dispose()
        {
            // Closing only a visible window makes a second Dispose, or Dispose after the user
            // already closed it, do nothing.
            if (window.IsVisible)
            {
                window.Close();
            }
        }
    }

    /// <summary>
/// 	Asks whether to review notes whose recovered content may not have been saved normally.
/// 	Not shown at all in the test harness -- returns false (review later) so an unattended run never
/// 	wedges on this modal.
	/// </summary>
	public bool ReviewRecovery(int pendingRecoveryCount)
    {
        // Skips all window creation, so no owner lookup happens in the harness.
        if (IsTestHarness) { return false; }

        // Unlike the other prompts, only the main window is considered as owner here, and
        // AssignDialogOwner guards the self-owner case.
        Window? owner = System.Windows.Application.Current?.MainWindow;
        Button recoverButton = new()
        {
            Content = "Review Recovery",
            IsDefault = true,
            MinWidth = 120,
            Margin = new Thickness(6, 12, 0, 0)
        };
        Button laterButton = new()
        {
            Content = "Later",
            IsCancel = true,
            MinWidth = 76,
            Margin = new Thickness(6, 12, 0, 0)
        };
        StackPanel actionPanel = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        actionPanel.Children.Add(laterButton);
        actionPanel.Children.Add(recoverButton);
        // Pluralized by count: 1 gives "1 note", and 0 or 2 give "0 notes" and "2 notes".
        TextBlock body = new()
        {
            Text = $"ClingNote found {pendingRecoveryCount} note{(pendingRecoveryCount == 1 ? string.Empty : "s")} with changes that may not have been saved normally.\n\nReview the recovered content before deciding what to keep.",
            TextWrapping = TextWrapping.Wrap,
            Width = 380
        };
        DockPanel content = new() { Margin = new Thickness(18) };
        DockPanel.SetDock(actionPanel, Dock.Bottom);
        content.Children.Add(actionPanel);
        content.Children.Add(body);
        Window dialog = new()
        {
            Title = "ClingNote found notes to review",
            Width = 440,
            SizeToContent = SizeToContent.Height,
            Content = content,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false
        };
        // Goes through the guard so a dialog is never made its own owner.
        AssignDialogOwner(dialog, owner);
        // Only this button gives true; Later (IsCancel), Escape and the close box all return
        // false, meaning review later.
        recoverButton.Click += (_, _) => dialog.DialogResult = true;
        DialogTheme.Apply(dialog, recoverButton);
        return dialog.ShowDialog() == true;

    }

    /// <summary>
/// 	Makes <paramref name="owner"/> the owner of <paramref name="dialog"/>, unless there is no owner or the
/// 	owner is the dialog itself.
	/// </summary>
	internal static void AssignDialogOwner(Window dialog, Window? owner)
    {
        // A null dialog throws; a null owner or the dialog itself is skipped, because WPF does not
        // allow a window to own itself.
        ArgumentNullException.ThrowIfNull(dialog);
        if (owner is not null && owner != dialog)
        {
            dialog.Owner = owner;
        }
    }

    /// <summary>
    /// Asks whether to recover, discard or keep for later an unsaved recovery copy of a note.
    /// Cancel (the default answer) means "decide later".
    /// </summary>
    public RecoveryChoice ChooseRecovery(string displayTitle, string persistedPreview, string recoveryPreview, int pendingRecoveryCount = 1)
    {
        // In the harness, keep-for-later is returned and a line is written to standard error, so
        // neither copy is lost.
        if (IsTestHarness) { Console.Error.WriteLine($"[test harness] Suppressed a real 'Recover Note' dialog for \"{displayTitle}\" -- defaulting to KeepForLater. See WpfUserPromptService.IsTestHarness."); return RecoveryChoice.KeepForLater; }
        // The extra paragraph appears only when more than one copy is pending; both previews are
        // shown in full one after the other.
        MessageBoxResult result = MessageBox.Show(
            $"ClingNote found an unsaved recovery copy for \"{displayTitle}\"." +
                (pendingRecoveryCount > 1 ? $"\n\nThere are {pendingRecoveryCount} recovery copies waiting. Resolve this one now; the others will remain available for a later launch." : string.Empty) +
                $"\n\nLast saved:\n{persistedPreview}\n\nRecovery copy:\n{recoveryPreview}\n\n" +
                "Yes: Recover   No: Discard recovery   Cancel: Decide later",
            "Recover Note",
            MessageBoxButton.YesNoCancel,
            MessageBoxImage.Warning,
            MessageBoxResult.Cancel);
        // Cancel is both the default button and the fallback mapping for any other result, so an
        // unclear answer keeps the recovery copy.
        return result switch
        {
            MessageBoxResult.Yes => RecoveryChoice.Recover,
            MessageBoxResult.No => RecoveryChoice.Discard,
            _ => RecoveryChoice.KeepForLater
        };
    }

    /// <summary>
    /// Only Yes deactivates; No is preselected.
    /// </summary>
    public bool ConfirmDeactivateDevice()
    {
        return MessageBox.Show("Deactivate ClingNote Pro on this device?\n\nThis frees up one of your license's activation slots. Your notes are never affected -- ClingNote remains fully usable, just without Context Following until you activate again.",
            "Deactivate This Device", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes;
    }

    /// <summary>
    /// Returns the key text exactly as typed, including surrounding spaces, when Activate closes
    /// the dialog, and null on cancel.
    /// </summary>
    public string? ShowActivateLicenseDialog()
    {
        TextBlock prompt = new() { Text = "Enter your ClingNote Pro license key:", Margin = new Thickness(0, 0, 0, 8) };
        TextBox keyBox = new() { Padding = new Thickness(6, 4, 6, 4) };
        Button getLicenseButton = new() { Content = "Get ClingNote Pro", MinWidth = 130, Margin = new Thickness(0, 12, 0, 0) };
        Button activateButton = new() { Content = "Activate", IsDefault = true, MinWidth = 90, Margin = new Thickness(6, 12, 0, 0) };
        Button cancelButton = new() { Content = "Cancel", IsCancel = true, MinWidth = 85, Margin = new Thickness(6, 12, 0, 0) };
        // The get-license button is docked left and the last child, the right-aligned stack, takes
        // the rest of the row.
        DockPanel actions = new();
        DockPanel.SetDock(getLicenseButton, Dock.Left);
        StackPanel rightActions = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        rightActions.Children.Add(cancelButton);
        rightActions.Children.Add(activateButton);
        actions.Children.Add(getLicenseButton);
        actions.Children.Add(rightActions);
        DockPanel content = new() { Margin = new Thickness(18) };
        DockPanel.SetDock(actions, Dock.Bottom);
        // The prompt is docked to the top; the key box, added last, fills the space between the
        // prompt and the buttons.
        DockPanel.SetDock(prompt, Dock.Top);
        content.Children.Add(actions);
        content.Children.Add(prompt);
        content.Children.Add(keyBox);
        Window dialog = new()
        {
            Title = "Activate License",
            Width = 460,
            SizeToContent = SizeToContent.Height,
            Content = content,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = System.Windows.Application.Current?.MainWindow,
            ShowInTaskbar = false
        };
        // A blank or whitespace-only key keeps the dialog open instead of closing with a true
        // result.
        activateButton.Click += (_, _) =>
        {
            if (!string.IsNullOrWhiteSpace(keyBox.Text))
            {
                dialog.DialogResult = true;
            }
        };
        // Opens the upgrade address in the system browser when one is configured; the dialog stays
        // open so the user can paste a key afterward.
        getLicenseButton.Click += (_, _) =>
        {
            string url = LicensingUrls.UpgradeUrl;
            if (url is not null)
            {
                new SystemBrowserLauncher().OpenUrl(url);
            }
        };
        DialogTheme.Apply(dialog, activateButton);
        // Focus is requested before ShowDialog so the user can type the key straight away.
        keyBox.Focus();
        return dialog.ShowDialog() == true ? keyBox.Text : null;
    }
}
