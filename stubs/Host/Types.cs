// Stand-in for the host program's add-in interface (MapInfo.Types). The host itself, its renderer,
// map windows, MapBasic interpreter, help, notifications and cloud sign-in can't be had here:
// this is a plain stand-in that lets the add-in's code run. See README.md.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using MapInfo.Types.Data;
using MapInfo.Types.MapBasic;

namespace MapInfo.Types
{
    public interface IMapInfoPro
    {
        IntPtr MainHwnd { get; }
        ICatalog Catalog { get; }
        IBackgroundTasks BackgroundTasks { get; }
        IDockingManager DockingManager { get; }

        void OpenHelp(int topicId);
        LiApiSubscriptionInfo GetLiApiSubscriptionInfo();
        string GetLiApiAccessToken();
        void ShowNotification(NotificationObject notification);
        void RunMapBasicCommand(string command);
        void RunMapBasicCommand(string command, bool interactive);
        string EvalMapBasicCommand(string expression);
        IWindowInfo CreateUnattachedMapWindow(IEnumerable<string> tableAliases, PointF origin, SizeF size, int translucency);
        BitmapImage ExportMapToBitmap(IWindowInfo window, Size size, int resolution, string format, bool pixelStyle = false);
        void SaveQueryTable(ITable table, string folder, out string savedPath);
        void SaveCopyToNativeX(ITable table, string path);
        string GetPreferencePath(PreferencePath preferencePath);
        void AddRibbonButton(string caption, ICommand command);
        IWindowInfo ShowDockedPanel(object content, string title);

        /// <summary>Raised when the user signs out of the cloud services or switches account.</summary>
        event EventHandler<LiApiCredentialsEventArgs> LiApiCredentialsChanged;
    }

    public interface ICatalog
    {
        ITables Tables { get; }
        /// <summary>Number of rows in the current selection, 0 when nothing is selected.</summary>
        long SelectionCount();
        /// <summary>The current selection as a query table, null when nothing is selected.</summary>
        ITable SelectionTable();
        ITable OpenTable(string path);
        ITable OpenTable(string path, int flags, string alias);

        event EventHandler TableOpened;
        event EventHandler TableClosed;
        event EventHandler SelectionChanged;
        event EventHandler AllTablesClosed;
    }

    public interface ITables : IEnumerable<ITable>
    {
        ITable GetByPath(string path);
    }

    /// <summary>Work that the host runs in the background; its actions are offered when it ends.</summary>
    public interface ITask
    {
        string Name { get; }
        void Run();
        IEnumerable<TaskAction> Actions { get; }
    }

    public sealed class TaskAction
    {
        public string Caption { get; set; }
        public ICommand Command { get; set; }
        public object Parameter { get; set; }
    }

    public interface IBackgroundTasks
    {
        void AddTask(ITask task, bool notifyOnCompletion);
    }

    public interface IWindowInfo
    {
        void Close(bool save = false);

        event EventHandler Closed;
    }

    public interface IDockingManager
    {
        IDocumentWindow FrontDocumentWindow { get; }
    }

    public interface IDocumentWindow
    {
        bool IsEmbedded { get; }
        bool IsReparented { get; }
        WindowType WindowType { get; }
        int WindowId { get; }
    }

    public enum WindowType
    {
        Mapper,
        Browser,
        Layout
    }

    public sealed class LiApiSubscriptionInfo
    {
        public string Email { get; set; }
        public double? CreditsRemaining { get; set; }
    }

    public sealed class LiApiCredentialsEventArgs : EventArgs
    {
        public enum LiApiEventType
        {
            Revoked,
            SwitchLogin
        }

        public LiApiEventType EventType { get; set; }
        public string Email { get; set; }
    }

    public enum NotificationType
    {
        Info,
        Warning,
        Error
    }

    public sealed class NotificationObject
    {
        public string Message { get; set; }
        public string Title { get; set; }
        public NotificationType Type { get; set; }
        public int TimeToShow { get; set; }
    }
}

namespace MapInfo.Types.MapBasic
{
    public enum PreferencePath
    {
        ProfileDefaultWorkingDirectory
    }
}
