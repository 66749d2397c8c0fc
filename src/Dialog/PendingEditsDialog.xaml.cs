/*
 * Asks what to do with unsaved edits. The Commit and Revert buttons store their choice in Result
 * and then close the window; any other way of closing leaves Result at its default, None.
 */
using System.Windows;

namespace DriveTime.Dialog
{
    /// <summary>Asks what to do with a table's unsaved edits; Result stays None when the user cancels.</summary>
    public partial class PendingEditsDialog : Window
    {
        public enum PendingEditsDialogResult
        {
            None,
            Commit,
            Revert
        }

        public PendingEditsDialog(string message)
        {
            InitializeComponent();
            MessageText.Text = message;
        }

        public PendingEditsDialogResult Result { get; private set; }

        private void OnCommit(object sender, RoutedEventArgs e) => CloseWith(PendingEditsDialogResult.Commit);

        private void OnRevert(object sender, RoutedEventArgs e) => CloseWith(PendingEditsDialogResult.Revert);

        private void CloseWith(PendingEditsDialogResult result)
        {
            // Result is set before Close, so the caller can read it once the window is gone.
            Result = result;
            Close();
        }
    }
}
