// Stand-in for the host's data engine (MapInfo.Data, MapInfo.Engine): tables live in files at
// their paths, in a plain text format of this stand-in's own, so that a table written by one
// caller can be opened again by path. Line 1 holds the table's format, then its columns
// ("alias:Type:width"), tab separated; every further line is one feature: key, WKT geometry, style clause, then the
// column values. Tabs, line breaks and backslashes inside a field are escaped. See README.md.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using MapInfo.Styles;
using MapInfo.Types.Data;

namespace MapInfo.Data
{
    public enum MIDbType
    {
        Char,
        String,
        Int,
        SmallInt,
        Decimal,
        Float,
        Date,
        Boolean,
        FeatureGeometry
    }

    public interface IColumn
    {
        MIDbType DataType { get; }
        int Width { get; }
    }

    public sealed class Column : IColumn
    {
        public Column(string alias, MIDbType dataType, int width)
        {
            Alias = alias;
            DataType = dataType;
            Width = width;
        }

        public string Alias { get; }
        public MIDbType DataType { get; }
        public int Width { get; }
    }

    public sealed class TableInfo
    {
        internal TableInfo(IReadOnlyList<Column> columns)
        {
            Columns = columns;
        }

        public IReadOnlyList<Column> Columns { get; }
    }

    public sealed class Key
    {
        public Key(string value)
        {
            Value = value;
        }

        public string Value { get; }
    }

    public enum TableAccessMode
    {
        Access
    }

    /// <summary>Holds a table for a run of changes; one process shares the file, so it locks nothing.</summary>
    public sealed class TableAccessToken : IDisposable
    {
        public TableAccessToken(Table table, TableAccessMode mode)
        {
        }

        public void Dispose()
        {
        }
    }

    public sealed class Feature
    {
        private readonly Table _table;
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();

        /// <summary>A new feature, keyed when the table inserts it.</summary>
        public Feature(Table table) : this(table, null)
        {
        }

        public Feature(Table table, Key key)
        {
            _table = table;
            Key = key;
        }

        public Key Key { get; internal set; }

        /// <summary>The geometry as well-known text.</summary>
        public string Geometry { get; set; }

        public Style Style { get; set; }

        /// <summary>A column's value, kept as invariant text.</summary>
        public object this[string column]
        {
            get => _values.TryGetValue(column, out var value) ? value : null;
            set => _values[column] = Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>Reads the stored feature with this key.</summary>
        public void Load()
        {
            var stored = _table.Get(Key.Value);
            Geometry = stored.Geometry;
            Style = stored.Style;
            foreach (var pair in stored._values)
            {
                _values[pair.Key] = pair.Value;
            }
        }

        internal string ToLine(IEnumerable<Column> columns)
        {
            var fields = new[] { Key.Value, Geometry, Style?.ToString() }
                .Concat(columns.Select(c => (string)this[c.Alias]));
            return string.Join("\t", fields.Select(Escape));
        }

        internal static Feature FromLine(Table table, IReadOnlyList<Column> columns, string line)
        {
            var fields = line.Split('\t').Select(Unescape).ToArray();
            var feature = new Feature(table, new Key(fields[0]))
            {
                Geometry = fields[1],
                Style = string.IsNullOrEmpty(fields[2]) ? null : new StyleFactory().FromMBString(fields[2])
            };
            for (var i = 0; i < columns.Count; i++)
            {
                feature._values[columns[i].Alias] = fields[i + 3];
            }
            return feature;
        }

        private static string Escape(string field) =>
            (field ?? string.Empty).Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r");

        private static string Unescape(string field)
        {
            var text = new StringBuilder();
            for (var i = 0; i < field.Length; i++)
            {
                if (field[i] == '\\' && i + 1 < field.Length)
                {
                    var next = field[++i];
                    text.Append(next == 't' ? '\t' : next == 'n' ? '\n' : next == 'r' ? '\r' : next);
                }
                else
                {
                    text.Append(field[i]);
                }
            }
            return text.ToString();
        }
    }

    public sealed class Table
    {
        private readonly List<Feature> _features;
        // The highest key so far, so that an insert need not look through every feature.
        private int _lastKey;

        private Table(string path, DataFormat format, IReadOnlyList<Column> columns, List<Feature> features)
        {
            Path = path;
            Format = format;
            TableInfo = new TableInfo(columns);
            _features = features;
        }

        public string Path { get; }

        public DataFormat Format { get; }

        public TableInfo TableInfo { get; }

        public IEnumerable<Feature> Features => _features.ToArray();

        internal static Table Open(string path)
        {
            var lines = File.ReadAllLines(path);
            var header = lines[0].Split('\t');
            var columns = header.Skip(1).Select(def =>
            {
                var parts = def.Split(':');
                return new Column(parts[0], (MIDbType)Enum.Parse(typeof(MIDbType), parts[1]), int.Parse(parts[2], CultureInfo.InvariantCulture));
            }).ToList();
            var table = new Table(path, (DataFormat)Enum.Parse(typeof(DataFormat), header[0]), columns, new List<Feature>());
            table._features.AddRange(lines.Skip(1).Where(l => l.Length > 0).Select(l => Feature.FromLine(table, columns, l)));
            table._lastKey = table._features.Select(f => int.TryParse(f.Key.Value, out var k) ? k : 0).DefaultIfEmpty(0).Max();
            return table;
        }

        internal static Table Create(string path, DataFormat format, IEnumerable<Column> columns)
        {
            var table = new Table(path, format, columns.ToList(), new List<Feature>());
            table.Save();
            return table;
        }

        /// <summary>Adds the feature under the next free key and appends it to the file.</summary>
        public void InsertFeature(Feature feature)
        {
            feature.Key = new Key((++_lastKey).ToString(CultureInfo.InvariantCulture));
            _features.Add(feature);
            File.AppendAllText(Path, feature.ToLine(TableInfo.Columns) + Environment.NewLine);
        }

        /// <summary>Replaces the stored feature with the same key and rewrites the file.</summary>
        public void UpdateFeature(Feature feature)
        {
            var index = _features.FindIndex(f => f.Key.Value == feature.Key.Value);
            if (index < 0)
            {
                throw new KeyNotFoundException($"No feature with key {feature.Key.Value} in {Path}");
            }
            _features[index] = feature;
            Save();
        }

        public void Close()
        {
        }

        internal Feature Get(string key) =>
            _features.FirstOrDefault(f => f.Key.Value == key) ?? throw new KeyNotFoundException($"No feature with key {key} in {Path}");

        private void Save()
        {
            var header = Format + "\t" + string.Join("\t", TableInfo.Columns.Select(c => $"{c.Alias}:{c.DataType}:{c.Width}"));
            File.WriteAllLines(Path, new[] { header }.Concat(_features.Select(f => f.ToLine(TableInfo.Columns))));
        }
    }
}

namespace MapInfo.Engine
{
    using System.Collections.Generic;
    using MapInfo.Data;
    using MapInfo.Types.Data;

    public sealed class Session
    {
        public static Session Current { get; } = new Session();

        public Catalog Catalog { get; } = new Catalog();
    }

    public sealed class Catalog
    {
        public Table OpenTable(string path) => Table.Open(path);

        /// <summary>Creates (or replaces) the table file at path with these columns and no features.</summary>
        public Table CreateTable(string path, DataFormat format, IEnumerable<Column> columns) => Table.Create(path, format, columns);
    }
}
