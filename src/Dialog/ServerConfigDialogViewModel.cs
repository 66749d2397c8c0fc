using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using DriveTime.Properties;
using DriveTimeApi;
using DriveTimeApi.Service;
using MapInfo.AddIns.Common;

namespace DriveTime.Dialog
{
    /// <summary>
    /// The routing service list: the cloud routing service first, then the user's servers from the
    /// settings. Holds no WPF type, so that it also loads where WPF does not run.
    /// </summary>
    public sealed class ServerConfigDialogViewModel : INotifyPropertyChanged
    {
        private readonly DelegateCommand _removeCommand;
        private ServerInfo _selectedServer;
        private ServerInfo _defaultServer;

        /// <param name="toSelect">Description of the entry to select; the first is selected when none matches.</param>
        public ServerConfigDialogViewModel(string toSelect)
        {
            var cloud = new ServerInfo { ServiceType = ServiceType.LitreApi, Description = Resources.ServerConfig_CloudService_Text };
            Servers = new ObservableCollection<ServerInfo>(new[] { cloud }.Concat(Settings.Default.DT_SERVERS ?? Enumerable.Empty<ServerInfo>()));
            // Kept by reference, so that renaming the default server keeps it the default.
            _defaultServer = Find(Settings.Default.DT_DEFAULT_SERVER);
            _selectedServer = Find(toSelect) ?? cloud;
            _removeCommand = new DelegateCommand(p => Remove(), p => IsServerSelected);
            AddCommand = new DelegateCommand(p => Add());
            SetDefaultCommand = new DelegateCommand(p => DefaultServer = SelectedServer);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public ObservableCollection<ServerInfo> Servers { get; }

        public ServerInfo SelectedServer
        {
            get => _selectedServer;
            set
            {
                _selectedServer = value;
                OnPropertyChanged(nameof(SelectedServer));
                OnPropertyChanged(nameof(IsServerSelected));
                _removeCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>Only the user's servers can be edited or removed, not the cloud routing service.</summary>
        public bool IsServerSelected => SelectedServer?.ServiceType == ServiceType.ProServer;

        public ServerInfo DefaultServer
        {
            get => _defaultServer;
            private set
            {
                _defaultServer = value;
                OnPropertyChanged(nameof(DefaultServer));
                Save();
            }
        }

        public ICommand AddCommand { get; }

        public ICommand RemoveCommand => _removeCommand;

        public ICommand SetDefaultCommand { get; }

        /// <summary>The entry named by the default setting, else the first (the cloud routing service).</summary>
        public static ServerInfo GetDefaultOrFirst() => new ServerConfigDialogViewModel(Settings.Default.DT_DEFAULT_SERVER).SelectedServer;

        /// <summary>Writes the list and the default to the settings; edits of an entry's fields are saved through this.</summary>
        public void Save()
        {
            Settings.Default.DT_SERVERS = Servers.Skip(1).ToList();
            Settings.Default.DT_DEFAULT_SERVER = _defaultServer?.Description ?? string.Empty;
            Settings.Default.Save();
        }

        private ServerInfo Find(string description) => Servers.FirstOrDefault(s => s.Description == description);

        private void Add()
        {
            var server = new ServerInfo { ServiceType = ServiceType.ProServer, Description = string.Format(Resources.ServerConfig_NewServer_Text, Servers.Count) };
            Servers.Add(server);
            SelectedServer = server;
            Save();
        }

        private void Remove()
        {
            if (SelectedServer == _defaultServer)
            {
                _defaultServer = null;
                OnPropertyChanged(nameof(DefaultServer));
            }
            Servers.Remove(SelectedServer);
            SelectedServer = Servers[0];
            Save();
        }

        private void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
