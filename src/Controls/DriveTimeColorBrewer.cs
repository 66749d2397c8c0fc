using System;
using System.Collections.ObjectModel;
using System.Windows.Controls;
using MapInfo.Types.ColorPaletteUtilities;
using MapInfo.Types.Controls;

namespace DriveTime.Controls
{
    public class DriveTimeColorBrewer : UserControl
    {
        public static ObservableCollection<ColorGroup> SequentialSingleHueScheme => throw new NotImplementedException();
        public static ObservableCollection<ColorGroup> SequentialMultiHueScheme => throw new NotImplementedException();
        public DualColorScheme ColorList => throw new NotImplementedException();
    }
}
