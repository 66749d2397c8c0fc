// Stand-in for the host data engine's styles (MapInfo.Styles): a style is kept as the MapBasic
// clause it was read from, e.g. "Pen (1, 2, 0) Brush (2, 542100, 16777215)". See README.md.
using System;
using System.Text.RegularExpressions;

namespace MapInfo.Styles
{
    public abstract class Style
    {
        protected Style(string clause)
        {
            Clause = clause;
        }

        protected string Clause { get; }

        public override string ToString() => Clause;
    }

    /// <summary>The border and interior of a region.</summary>
    public sealed class AreaStyle : Style
    {
        internal AreaStyle(string clause) : base(clause)
        {
        }
    }

    public sealed class CompositeStyle : Style
    {
        internal CompositeStyle(string clause) : base(clause)
        {
            AreaStyle = new AreaStyle(clause);
        }

        public AreaStyle AreaStyle { get; }
    }

    public sealed class StyleFactory
    {
        private static readonly Regex PenBrush = new Regex(
            @"^\s*Pen\s*\(\s*\d+\s*,\s*\d+\s*,\s*\d+\s*\)\s*Brush\s*\(\s*\d+\s*,\s*\d+\s*(,\s*\d+\s*)?\)\s*$",
            RegexOptions.IgnoreCase);

        /// <summary>Reads a "Pen (width, pattern, color) Brush (pattern, fore[, back])" clause.</summary>
        public Style FromMBString(string clause)
        {
            if (clause == null || !PenBrush.IsMatch(clause))
            {
                throw new ArgumentException($"Not a Pen/Brush clause: {clause}");
            }
            return new CompositeStyle(clause.Trim());
        }
    }
}
