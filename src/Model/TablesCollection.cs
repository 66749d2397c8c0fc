using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using DriveTime.Properties;
using MapInfo.Types;
using MapInfo.Types.Data;

namespace DriveTime.Model
{
    /// <summary>
    /// The input table list: the "choose a table" prompt, the selection when there is one, then
    /// the open tables that hold points.
    /// </summary>
    public sealed class TablesCollection : ObservableCollection<Table>
    {
        private readonly ICatalog _catalog;
        private readonly Table _fake = new Table { IsFake = true, Alias = Resources.ChooseTable_Text };
        private readonly Table _selection = new Table { IsSelectionTable = true, Alias = Resources.Selection_Table_Alias_String };

        public TablesCollection(ICatalog catalog)
        {
            _catalog = catalog;
            Refresh();
        }

        /// <summary>
        /// Brings the list in line with the host's tables. An entry whose table stays open stays
        /// the same object, since the panel compares its choice by reference; the list is changed
        /// in place so that a bound list keeps its choice.
        /// </summary>
        public void Refresh(bool bNeedSelectionRefresh = false)
        {
            var wanted = new List<Table> { _fake };
            if (_catalog.SelectionCount() > 0)
            {
                if (bNeedSelectionRefresh || _selection.Source == null)
                {
                    _selection.Source = _catalog.SelectionTable();
                    _selection.BaseTable = _selection.Source?.BaseTable;
                }
                wanted.Add(_selection);
            }
            else
            {
                _selection.Source = null;
                _selection.BaseTable = null;
            }

            foreach (var table in _catalog.Tables.Where(t => t.TableType != TableType.Query && t.Columns.Any(c => c.Type == ColumnType.Graphic)))
            {
                wanted.Add(this.FirstOrDefault(entry => ReferenceEquals(entry.Source, table) && !entry.IsSelectionTable)
                           ?? new Table { Source = table, Alias = table.Alias });
            }

            for (var i = Count - 1; i >= 0; i--)
            {
                if (!wanted.Contains(this[i]))
                {
                    RemoveAt(i);
                }
            }
            for (var i = 0; i < wanted.Count; i++)
            {
                var at = IndexOf(wanted[i]);
                if (at < 0)
                {
                    Insert(i, wanted[i]);
                }
                else if (at != i)
                {
                    Move(at, i);
                }
            }
        }
    }
}
