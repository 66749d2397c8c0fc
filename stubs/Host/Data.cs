// Stand-in for the host's table and column types (MapInfo.Types.Data). See README.md.
using System.Collections.Generic;
using MapInfo.Data;

namespace MapInfo.Types.Data
{
    public interface ITable
    {
        string Alias { get; }
        string FullPath { get; }
        TableType TableType { get; }
        DataFormat DataFormat { get; }
        IEnumerable<IColumn> Columns { get; }
        /// <summary>The table a query was made from; null for a base table.</summary>
        ITable BaseTable { get; }
        long RowCount();
        void Close(bool interactive);
        bool PendingEdits();
        bool InUse();
        void AdoptTransactions();
    }

    public interface IColumn
    {
        string Name { get; }
        ColumnType Type { get; }
        int Width { get; }
    }

    public enum ColumnType
    {
        Char,
        Integer,
        SmallInt,
        Decimal,
        Float,
        Date,
        Logical,
        Graphic
    }

    public static class ColumnTypeExtensions
    {
        private static readonly Dictionary<ColumnType, MIDbType> MdalTypes = new Dictionary<ColumnType, MIDbType>
        {
            { ColumnType.Char, MIDbType.Char },
            { ColumnType.Integer, MIDbType.Int },
            { ColumnType.SmallInt, MIDbType.SmallInt },
            { ColumnType.Decimal, MIDbType.Decimal },
            { ColumnType.Float, MIDbType.Float },
            { ColumnType.Date, MIDbType.Date },
            { ColumnType.Logical, MIDbType.Boolean },
            { ColumnType.Graphic, MIDbType.FeatureGeometry }
        };

        /// <summary>The data engine's type for a host column type.</summary>
        public static MIDbType ToMdalType(this ColumnType type) => MdalTypes[type];

        /// <summary>The host column type for a data engine type; String is shown as Char.</summary>
        public static ColumnType ToColumnType(this MIDbType type)
        {
            foreach (var pair in MdalTypes)
            {
                if (pair.Value == type)
                {
                    return pair.Key;
                }
            }
            return ColumnType.Char;
        }
    }

    public enum TableType
    {
        Base,
        Query,
        Memory
    }

    public enum DataFormat
    {
        Native,
        NativePlus,
        NativeX
    }

    public enum TableOperations
    {
        ReadOnly,
        ReadWrite
    }
}
