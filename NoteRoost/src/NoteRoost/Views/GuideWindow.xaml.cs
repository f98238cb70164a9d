/*
 * Code-behind for a guide window whose only handler closes it.
 */
using System.Windows;

namespace NoteRoost.Views;

public partial class GuideWindow : Window
{
    public GuideWindow()
    {
        InitializeComponent();
    }

    private void OnCloseClicked(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
