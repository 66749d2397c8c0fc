// Stand-in for the host's catalog of open tables: it opens the data engine stand-in's table files
// and tells the add-in when tables open and close. It has no selection: the host's browser and
// map windows, where a user selects rows, are not rebuilt. See README.md.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MapInfo.Types.Data;
using EngineTable = MapInfo.Data.Table;

namespace MapInfo.Types
{
    public sealed class HostCatalog : ICatalog, ITables
    {
        private readonly List<HostTable> _tables = new List<HostTable>();
        private readonly List<HostTable> _hidden = new List<HostTable>();

        public event EventHandler TableOpened;
        public event EventHandler TableClosed;
        // The stand-in has no selection that could change.
#pragma warning disable 67
        public event EventHandler SelectionChanged;
#pragma warning restore 67
        public event EventHandler AllTablesClosed;

        public ITables Tables => this;

        public long SelectionCount() => 0;

        public ITable SelectionTable() => null;

        public ITable OpenTable(string path) => OpenTable(path, 0, Path.GetFileNameWithoutExtension(path));

        /// <param name="flags">1 opens the table hidden, as the add-in opens its sample table: it is not listed.</param>
        public ITable OpenTable(string path, int flags, string alias)
        {
            var table = GetByPath(path) ?? _hidden.FirstOrDefault(t => SamePath(t, path));
            if (table == null)
            {
                var opened = new HostTable(this, Path.GetFullPath(path), alias);
                (flags == 1 ? _hidden : _tables).Add(opened);
                if (flags != 1)
                {
                    TableOpened?.Invoke(this, EventArgs.Empty);
                }
                table = opened;
            }
            return table;
        }

        public ITable GetByPath(string path) => string.IsNullOrEmpty(path) ? null : _tables.FirstOrDefault(t => SamePath(t, path));

        public IEnumerator<ITable> GetEnumerator() => _tables.Cast<ITable>().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        private static bool SamePath(ITable table, string path) => string.Equals(table.FullPath, Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase);

        internal void Closed(HostTable table)
        {
            if (_hidden.Remove(table))
            {
                return;
            }
            _tables.Remove(table);
            TableClosed?.Invoke(this, EventArgs.Empty);
            if (_tables.Count == 0)
            {
                AllTablesClosed?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    /// <summary>An open table file of the data engine stand-in, as the host shows it.</summary>
    internal sealed class HostTable : ITable
    {
        private sealed class HostColumn : IColumn
        {
            public string Name { get; set; }
            public ColumnType Type { get; set; }
            public int Width { get; set; }
        }

        private readonly HostCatalog _catalog;

        public HostTable(HostCatalog catalog, string path, string alias)
        {
            _catalog = catalog;
            FullPath = path;
            Alias = alias;
            var table = EngineTable.Open(path);
            DataFormat = table.Format;
            // Every engine table holds geometries, which the host shows as its graphic column.
            Columns = table.TableInfo.Columns
                .Select(c => new HostColumn { Name = c.Alias, Type = c.DataType.ToColumnType(), Width = c.Width })
                .Concat(new[] { new HostColumn { Name = "Obj", Type = ColumnType.Graphic } })
                .ToArray();
        }

        public string Alias { get; }
        public string FullPath { get; }
        public TableType TableType => TableType.Base;
        public DataFormat DataFormat { get; }
        public IEnumerable<IColumn> Columns { get; }
        public ITable BaseTable => null;

        public long RowCount() => EngineTable.Open(FullPath).Features.Count();

        public void Close(bool interactive) => _catalog.Closed(this);

        // The engine writes every change at once, so there is nothing to commit or lock.
        public bool PendingEdits() => false;

        public bool InUse() => false;

        public void AdoptTransactions()
        {
        }
    }
}
