// Stand-in for the host's colour palette types (MapInfo.Types.ColorPaletteUtilities): plain data
// holders for the colour groups that the add-in shows and styles its zones with. See README.md.
using System.Collections.ObjectModel;

namespace MapInfo.Types.ColorPaletteUtilities
{
    public enum ColorGroupType
    {
        Sequential,
        Diverging
    }

    public sealed class ColorPaletteColor
    {
        public string ColorLetter { get; set; }
        public int ColorNum { get; set; }
        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }
    }

    public sealed class StyleAttributes
    {
        public int BorderStyleNum { get; set; }
        public int BorderWidth { get; set; }
        public ColorPaletteColor BorderColor { get; set; }
    }

    public sealed class ColorGroup
    {
        public string GroupName { get; set; }
        public int NumOfColors { get; set; }
        public string Id { get; set; }
        public ObservableCollection<ColorPaletteColor> Colors { get; set; } = new ObservableCollection<ColorPaletteColor>();
        public StyleAttributes StyleAttributes { get; set; }
    }
}
