// Stand-in for the host's colour scheme picker control (MapInfo.Types.Controls): two lists of
// colour groups side by side, each group drawn as a row of colour swatches. See README.md.
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using MapInfo.Types.ColorPaletteUtilities;

namespace MapInfo.Types.Controls
{
    public class DualColorScheme : UserControl
    {
        public enum WhichCollection
        {
            Sequential,
            Diverging
        }

        private readonly ListBox _sequential = new ListBox { MaxHeight = 200 };
        private readonly ListBox _diverging = new ListBox { MaxHeight = 200 };

        public DualColorScheme()
        {
            _sequential.SelectionChanged += (s, e) => OnPicked(_sequential, _diverging, WhichCollection.Sequential);
            _diverging.SelectionChanged += (s, e) => OnPicked(_diverging, _sequential, WhichCollection.Diverging);
            var grid = new UniformGrid { Columns = 2 };
            grid.Children.Add(_sequential);
            grid.Children.Add(_diverging);
            Content = grid;
        }

        /// <summary>Raised when the user picks a group in either list.</summary>
        public event EventHandler GroupPicked;

        public IEnumerable<ColorGroup> SequentialGroups
        {
            set => Fill(_sequential, value);
        }

        public IEnumerable<ColorGroup> DivergingGroups
        {
            set => Fill(_diverging, value);
        }

        public WhichCollection SelectedFromCollection { get; private set; }

        public ColorGroup SelectedGroup { get; private set; }

        private static void Fill(ListBox list, IEnumerable<ColorGroup> groups)
        {
            list.Items.Clear();
            foreach (var group in groups)
            {
                var row = new StackPanel { Orientation = Orientation.Horizontal, ToolTip = group.GroupName };
                foreach (var color in group.Colors)
                {
                    row.Children.Add(new Rectangle
                    {
                        Width = 14,
                        Height = 14,
                        Fill = new SolidColorBrush(Color.FromRgb(color.R, color.G, color.B))
                    });
                }
                list.Items.Add(new ListBoxItem { Content = row, Tag = group });
            }
        }

        private void OnPicked(ListBox list, ListBox other, WhichCollection which)
        {
            // Clearing the other list's selection re-enters here with no item, which is no pick.
            if (!(list.SelectedItem is ListBoxItem item))
            {
                return;
            }
            other.SelectedIndex = -1;
            SelectedFromCollection = which;
            SelectedGroup = (ColorGroup)item.Tag;
            GroupPicked?.Invoke(this, EventArgs.Empty);
        }
    }
}
