using System;
using System.Windows.Forms;

namespace DriveTime
{
    /// <summary>The host's main window as the owner of a Windows Forms dialog.</summary>
    public sealed class WindowWrapper : IWin32Window
    {
        public WindowWrapper(IntPtr handle)
        {
            Handle = handle;
        }

        public IntPtr Handle { get; }
    }
}
