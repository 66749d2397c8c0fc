using System;
using System.Windows;
using System.Windows.Data;
using DriveTimeApi;

namespace DriveTime.Dialog
{
    /// <summary>
    /// Picks a routing service and manages the user's servers. The list is saved whichever way the
    /// dialog closes; OK also gives the picked entry in SelectedServer.
    /// </summary>
    public partial class ServerListDialog : Window
    {
        private readonly ServerConfigDialogViewModel _viewModel;

        public ServerListDialog(ServerInfo toSelect)
        {
            InitializeComponent();
            _viewModel = new ServerConfigDialogViewModel(toSelect?.Description);
            // A PasswordBox cannot be bound, so it follows the selection here.
            _viewModel.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(ServerConfigDialogViewModel.SelectedServer))
                {
                    ShowPassword();
                }
            };
            DataContext = _viewModel;
            ShowPassword();
        }

        public ServerInfo SelectedServer { get; private set; }

        protected override void OnClosed(EventArgs e)
        {
            // Field edits go into the entries directly; this writes them to the settings.
            _viewModel.Save();
            base.OnClosed(e);
        }

        private void ShowPassword() => PasswordBox.Password = _viewModel.SelectedServer?.Password ?? string.Empty;

        private void OnPasswordChanged(object sender, RoutedEventArgs e)
        {
            // Also raised when ShowPassword fills the box: only a change is written, never to the cloud entry.
            if (_viewModel.IsServerSelected && (_viewModel.SelectedServer.Password ?? string.Empty) != PasswordBox.Password)
            {
                _viewModel.SelectedServer.Password = PasswordBox.Password;
            }
        }

        // The entries do not notify, so the list shows a new description only when refreshed.
        private void OnDescriptionChanged(object sender, DataTransferEventArgs e) => ServerList.Items.Refresh();

        private void OnOk(object sender, RoutedEventArgs e)
        {
            SelectedServer = _viewModel.SelectedServer;
            DialogResult = true;
        }
    }
}
