// Stand-in for the host's shared add-in library (MapInfo.AddIns.Common). See README.md.
using System;
using System.IO;
using System.Windows.Input;
using System.Windows.Threading;
using MapInfo.Types;

namespace MapInfo.AddIns.Common
{
    /// <summary>
    /// An ICommand over two delegates. It holds no WPF type, so that it also loads where WPF does
    /// not run.
    /// </summary>
    public class DelegateCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Func<object, bool> _canExecute;

        public DelegateCommand(Action<object> execute) : this(execute, null)
        {
        }

        public DelegateCommand(Action<object> execute, Func<object, bool> canExecute)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter) => _canExecute == null || _canExecute(parameter);

        public void Execute(object parameter) => _execute(parameter);

        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>What the host tells an add-in about itself.</summary>
    public sealed class AddInApplication
    {
        public string MbxPath { get; set; }
    }

    /// <summary>Base class of a host add-in: the statics that the host fills when it loads one.</summary>
    public abstract class MapInfoProAddInBase
    {
        public static IMapInfoPro MapInfoApplication { get; set; }

        public static AddInApplication ThisApplication { get; set; }

        /// <summary>An object of the UI thread, whose Dispatcher runs work there.</summary>
        public static DispatcherObject Ui { get; set; }

        public static string TempFolderPath { get; set; } = Path.GetTempPath();

        public static void LogEvent(string message)
        {
            Console.WriteLine(message);
        }

        public abstract void Initialize(IMapInfoPro app, string mbxPath);

        public abstract void Unload();
    }
}
