// The short example that plays the host program: a window with a ribbon row, the host stand-in
// around it, and the drive-time add-in loaded into it. Tables given as arguments (files of the
// data engine stand-in) are opened, so that the panel has points to work on. It runs on Windows.
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using DriveTime;
using MapInfo.Types;

namespace HostApp
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            var app = new Application();
            var ribbon = new StackPanel { Orientation = Orientation.Horizontal };
            var window = new Window { Title = "Host", Content = ribbon, Width = 600, Height = 100 };
            var host = new HostStandIn(window, ribbon);
            var addIn = new DriveTimeAddIn();
            window.Loaded += (s, e) =>
            {
                // The add-in finds its Styles folder beside its own file.
                addIn.Initialize(host, Path.Combine(Path.GetDirectoryName(typeof(DriveTimeAddIn).Assembly.Location), "DriveTime.mbx"));
                foreach (var table in args)
                {
                    host.Catalog.OpenTable(table);
                }
            };
            window.Closed += (s, e) => addIn.Unload();
            app.Run(window);
        }
    }
}
