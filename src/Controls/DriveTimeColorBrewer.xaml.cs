using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using MapInfo.Types.ColorPaletteUtilities;

namespace DriveTime.Controls
{
    /// <summary>
    /// The panel's colour theme picker: the host's dual colour scheme list, offering the
    /// single hue groups as its sequential collection and the multi hue groups as its other one.
    /// </summary>
    public partial class DriveTimeColorBrewer : UserControl
    {
        public static readonly RoutedEvent ColorGroupSelectedEvent = EventManager.RegisterRoutedEvent(
            nameof(ColorGroupSelected), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(DriveTimeColorBrewer));

        public DriveTimeColorBrewer()
        {
            InitializeComponent();
            // The view model reads the sequential collection as single hue, the other as multi hue.
            ColorList.SequentialGroups = SequentialSingleHueScheme;
            ColorList.DivergingGroups = SequentialMultiHueScheme;
        }

        public static ObservableCollection<ColorGroup> SequentialSingleHueScheme => ColorBrewerPalettes.SingleHue;

        public static ObservableCollection<ColorGroup> SequentialMultiHueScheme => ColorBrewerPalettes.MultiHue;

        /// <summary>
        /// Raised when the user picks a group: OriginalSource is the ColorGroup and Source is this
        /// brewer, whose ColorList tells which collection the group came from.
        /// </summary>
        public event RoutedEventHandler ColorGroupSelected
        {
            add => AddHandler(ColorGroupSelectedEvent, value);
            remove => RemoveHandler(ColorGroupSelectedEvent, value);
        }

        private void ColorList_GroupPicked(object sender, EventArgs e)
        {
            // The constructor sets both sources to the group; RaiseEvent then sets Source to this
            // brewer for the handlers and leaves OriginalSource as the group.
            RaiseEvent(new RoutedEventArgs(ColorGroupSelectedEvent, ColorList.SelectedGroup));
        }
    }
}
