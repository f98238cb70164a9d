/*
 * Window bound to HomeViewModel that lists file-link attention items; each row's Locate & Relink
 * button hands its item to the shared relink dialog helper.
 */
using System.Windows;
using System.Windows.Controls;

using NoteRoost.ViewModels;

namespace NoteRoost.Views
{
    public partial class FileLinksRecoveryWindow : Window
    {
        public FileLinksRecoveryWindow(HomeViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }

        private void OnCloseClicked(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private async void OnLocateAndRelinkClicked(object sender, RoutedEventArgs e)
        {
            // The button's DataContext is its row item; if either binding has another type, the
            // click is silently ignored.
            if (sender is FrameworkElement element &&
                element.DataContext is FileLinkAttentionItem item &&
                DataContext is HomeViewModel viewModel)
            {
                await FileActivationDialogs.ShowLocateAndRelinkDialogAsync(this, viewModel, item).ConfigureAwait(true);
            }
        }
    }
}
