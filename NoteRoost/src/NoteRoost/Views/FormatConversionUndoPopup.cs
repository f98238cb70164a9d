/*
 * Shows a small popup above a placement target with a message and an underlined Undo link. Show
 * stores an undo callback, opens the popup and starts an eight-second countdown. The popup closes
 * when the timer fires, when Undo is clicked, or when Dismiss is called. The whole visual tree is
 * built in code, and its colours come from resource references.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace NoteRoost.Views;

internal sealed class FormatConversionUndoPopup
{
    private readonly Popup _popup;
    private readonly Run _messageRun;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Set by Show and cleared by Dismiss, so no callback is held once the popup is closed.
    /// </summary>
    private Action? _undo;

    public FormatConversionUndoPopup(UIElement placementTarget, Dispatcher dispatcher)
    {
        _messageRun = new Run();
        var message = new TextBlock
        {
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center
        };
        message.Inlines.Add(_messageRun);
        message.SetResourceReference(TextElement.ForegroundProperty, "PrimaryTextBrush");

        var undoButton = new Button
        {
            Content = "Undo",
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(12, 0, 0, 0),
            Cursor = Cursors.Hand,
            VerticalAlignment = VerticalAlignment.Center,
            Padding = new Thickness(0),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Template = new ControlTemplate(typeof(Button))
            {
                VisualTree = new FrameworkElementFactory(typeof(TextBlock))
            }
        };
        undoButton.Template.VisualTree.SetValue(TextBlock.TextProperty, "Undo");
        undoButton.Template.VisualTree.SetValue(TextBlock.TextDecorationsProperty, TextDecorations.Underline);
        undoButton.Template.VisualTree.SetResourceReference(TextElement.ForegroundProperty, "AccentBrush");
        undoButton.Click += (_, _) =>
        {
            // Undo runs before Dismiss because Dismiss clears the callback.
            _undo?.Invoke();
            Dismiss();
        };
        AutomationProperties.SetName(undoButton, "Undo format conversion");

        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        panel.Children.Add(message);
        panel.Children.Add(undoButton);

        var border = new Border
        {
            Padding = new Thickness(12, 8, 12, 8),
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1),
            Child = panel
        };
        border.SetResourceReference(Panel.BackgroundProperty, "CardBackgroundBrush");
        border.SetResourceReference(Border.BorderBrushProperty, "ShellPaneDividerBrush");
        border.Effect = new DropShadowEffect
        {
            BlurRadius = 14,
            ShadowDepth = 2,
            Opacity = 0.22,
            Color = Colors.Black
        };

        // StaysOpen and Focusable=false keep the popup open on outside clicks and stop it from
        // taking keyboard focus, so only the timer or Dismiss closes it.
        _popup = new Popup
        {
            AllowsTransparency = true,
            StaysOpen = true,
            Focusable = false,
            Placement = PlacementMode.Top,
            PlacementTarget = placementTarget,
            VerticalOffset = -8,
            Child = border
        };

        _timer = new DispatcherTimer(TimeSpan.FromSeconds(8), DispatcherPriority.Background, (_, _) => Dismiss(), dispatcher);
        // The DispatcherTimer constructor that takes a callback starts the timer at once, so it is
        // stopped here until Show.
        _timer.Stop();
    }

    public void Show(string message, Action undo)
    {
        _messageRun.Text = message;
        _undo = undo;
        _popup.IsOpen = true;
        // Stopping before starting resets the full eight seconds when a new message replaces one
        // still showing.
        _timer.Stop();
        _timer.Start();
    }

    public void Dismiss()
    {
        _popup.IsOpen = false;
        _timer.Stop();
        _undo = null;
    }
}
