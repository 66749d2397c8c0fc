using System.Drawing;

namespace DriveTime.Styles
{
    // Value types: the panel copies a shared default pen and changes the copy.
    public struct Pen
    {
        public int Width { get; set; }
        public int Pattern { get; set; }
        public Color Color { get; set; }
    }

    public struct Brush
    {
        public int Pattern { get; set; }
        public Color ForegroundColor { get; set; }
        public Color BackgroundColor { get; set; }
    }
}
