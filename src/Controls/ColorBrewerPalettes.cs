using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using MapInfo.Types.ColorPaletteUtilities;

namespace DriveTime.Controls
{
    /// <summary>
    /// The sequential colour groups that the colour picker offers, read once from the palette file
    /// embedded in the add-in. Kept apart from the picker control, which needs WPF, so that the
    /// groups can be loaded without it.
    /// </summary>
    public static class ColorBrewerPalettes
    {
        // The palette's letters for the colours of a sequential group of 4, 5, 6 and 7 colours.
        private static readonly string[] Letters = { "BEGJ", "BEGIK", "BDFGIK", "BDFGHJL" };

        private static readonly Lazy<ObservableCollection<ColorGroup>> _singleHue =
            new Lazy<ObservableCollection<ColorGroup>>(() => Load("S", "SSH"));

        private static readonly Lazy<ObservableCollection<ColorGroup>> _multiHue =
            new Lazy<ObservableCollection<ColorGroup>>(() => Load("M", "SMH"));

        public static ObservableCollection<ColorGroup> SingleHue => _singleHue.Value;

        public static ObservableCollection<ColorGroup> MultiHue => _multiHue.Value;

        private static ObservableCollection<ColorGroup> Load(string kind, string idPrefix)
        {
            var groups = new ObservableCollection<ColorGroup>();
            var names = new List<string>();
            using (var reader = new StreamReader(typeof(ColorBrewerPalettes).Assembly.GetManifestResourceStream("DriveTime.Controls.ColorBrewerPalettes.txt")))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    var fields = line.Split(' ');
                    if (fields[0] != kind)
                    {
                        continue;
                    }
                    var name = fields[1];
                    if (!names.Contains(name))
                    {
                        names.Add(name);
                    }
                    var count = fields.Length - 2;
                    // Ids count through the palette's full run of sizes 3 to 9 per group name,
                    // names in file order, so the saved default, the 7-colour Blues, is SSH5
                    // (sizes 3, 8 and 9 are not shipped).
                    var group = new ColorGroup
                    {
                        GroupName = name,
                        NumOfColors = count,
                        Id = idPrefix + (7 * names.IndexOf(name) + count - 2)
                    };
                    for (var i = 0; i < count; i++)
                    {
                        var rgb = int.Parse(fields[i + 2], NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                        group.Colors.Add(new ColorPaletteColor
                        {
                            ColorLetter = Letters[count - 4][i].ToString(),
                            ColorNum = i + 1,
                            R = (byte)(rgb >> 16),
                            G = (byte)(rgb >> 8),
                            B = (byte)rgb
                        });
                    }
                    groups.Add(group);
                }
            }
            return groups;
        }
    }
}
