/*
 * Modal window that turns a button press into a ContextRecoveryDialogDecision, which the caller
 * reads from Decision after ShowDialog returns. The use-once, use-for-session and remember
 * handlers need a selected candidate, remember and create-new also check view-model flags, and
 * these four handlers pass the conditional-replacement check before completing. Decision starts as
 * Cancelled, so a window closed any other way reports Cancelled.
 */
using System;
using System.Windows;

using NoteRoost.ViewModels;

namespace NoteRoost.Views
{
    public partial class ContextRecoveryDialog : Window
    {
        private readonly ContextRecoveryDialogViewModel _model;

        public ContextRecoveryDialogDecision Decision { get; private set; } = ContextRecoveryDialogDecision.Cancelled;

        public ContextRecoveryDialog(ContextRecoveryDialogViewModel model)
        {
            InitializeComponent();
            NoteRoost.Services.NativeWindowTheme.Apply(this);
            // The model is checked for null before it becomes the DataContext, so bindings never
            // see a null model.
            _model = model ?? throw new ArgumentNullException(nameof(model));
            DataContext = model;
        }

        private bool ConfirmConditional()
        {
            // Confirmation is needed only when the view model marks the replacement as
            // conditional; IsChecked is a bool?, so an indeterminate (null) checkbox counts as
            // unchecked.
            if (!_model.IsConditionalReplacement || ConditionalConfirmation.IsChecked == true)
            {
                return true;
            }

            System.Windows.MessageBox.Show(
                this,
                "Confirm that you want to continue with this possible replacement or rewritten file.",
                "Confirmation required",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            // Returning false makes the calling handler return early, leaving the dialog open so
            // the user can tick the box and try again.
            return false;
        }

        private void Complete(ContextRecoveryDialogDecision decision)
        {
            // Decision is set before DialogResult because setting DialogResult closes the modal
            // window and ends ShowDialog.
            Decision = decision;
            DialogResult = true;
        }

        private void OnUseOnce(object sender, RoutedEventArgs e)
        {
            if (_model.SelectedCandidate == null || !ConfirmConditional())
            {
                return;
            }

            Complete(new ContextRecoveryDialogDecision(
                ContextRecoveryDialogAction.UseContext,
                Roost.Core.FileIdentity.ContextRecoverySelectionScope.Once,
                _model.SelectedCandidate,
                _model.IsConditionalReplacement));
        }

        private void OnUseSession(object sender, RoutedEventArgs e)
        {
            if (_model.SelectedCandidate == null || !ConfirmConditional())
            {
                return;
            }

            Complete(new ContextRecoveryDialogDecision(
                ContextRecoveryDialogAction.UseContext,
                Roost.Core.FileIdentity.ContextRecoverySelectionScope.Session,
                _model.SelectedCandidate,
                _model.IsConditionalReplacement));
        }

        private void OnRemember(object sender, RoutedEventArgs e)
        {
            // Remember also requires CanRememberSelected, unlike the once and session choices.
            if (_model.SelectedCandidate == null || !_model.CanRememberSelected || !ConfirmConditional())
            {
                return;
            }

            Complete(new ContextRecoveryDialogDecision(
                ContextRecoveryDialogAction.UseContext,
                Roost.Core.FileIdentity.ContextRecoverySelectionScope.Remember,
                _model.SelectedCandidate,
                _model.IsConditionalReplacement));
        }

        private void OnCreateNew(object sender, RoutedEventArgs e)
        {
            if (!_model.CanCreateNewContext || !ConfirmConditional())
            {
                return;
            }

            // Creating a new context carries no candidate and always uses the Once scope.
            Complete(new ContextRecoveryDialogDecision(
                ContextRecoveryDialogAction.CreateNewContext,
                Roost.Core.FileIdentity.ContextRecoverySelectionScope.Once,
                null,
                _model.IsConditionalReplacement));
        }

        private void OnSaveWithoutAttaching(object sender, RoutedEventArgs e)
        {
            // Saving without attaching runs no checks and reports the replacement as unconfirmed,
            // whatever the model says.
            Complete(new ContextRecoveryDialogDecision(
                ContextRecoveryDialogAction.SaveWithoutAttaching,
                Roost.Core.FileIdentity.ContextRecoverySelectionScope.Once,
                null,
                ConditionalReplacementConfirmed: false));
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            Decision = ContextRecoveryDialogDecision.Cancelled;
            // A false DialogResult closes the window and makes ShowDialog return false.
            DialogResult = false;
        }
    }
}
