using System;
using System.Windows;
using DriveTimeApi;

namespace DriveTime.Dialog
{
    public class OverwritePromptDialog : Window
    {
        public OverwritePromptDialog(string message) => throw new NotImplementedException();
    }

    public class PendingEditsDialog : Window
    {
        public enum PendingEditsDialogResult
        {
            None,
            Commit,
            Revert
        }

        public PendingEditsDialog(string message) => throw new NotImplementedException();

        public PendingEditsDialogResult Result { get; private set; }
    }

    public class ServerListDialog : Window
    {
        public ServerListDialog(ServerInfo selected) => throw new NotImplementedException();

        public ServerInfo SelectedServer { get; private set; }
    }

    public sealed class ServerConfigDialogViewModel
    {
        public static ServerInfo GetDefaultOrFirst() => throw new NotImplementedException();
    }
}
