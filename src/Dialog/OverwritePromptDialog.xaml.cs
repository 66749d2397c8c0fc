using System.Windows;

namespace DriveTime.Dialog
{
    /// <summary>Asks whether a table may be overwritten: ShowDialog gives true for Yes, false for No.</summary>
    public partial class OverwritePromptDialog : Window
    {
        public OverwritePromptDialog(string message)
        {
            InitializeComponent();
            MessageText.Text = message;
        }

        private void OnYes(object sender, RoutedEventArgs e) => DialogResult = true;
    }
}
