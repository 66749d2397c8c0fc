// Stand-in for the host's colour scheme picker control (MapInfo.Types.Controls). See README.md.
using System;
using System.Windows.Controls;

namespace MapInfo.Types.Controls
{
    public class DualColorScheme : Control
    {
        public enum WhichCollection
        {
            Sequential,
            Diverging
        }

        public WhichCollection SelectedFromCollection => throw new NotImplementedException();
    }
}
