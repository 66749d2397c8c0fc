using MapInfo.Types.Data;

namespace DriveTime.Model
{
    /// <summary>An entry of the input table list: an open table, the selection, or the prompt.</summary>
    public sealed class Table
    {
        /// <summary>The "choose a table" prompt at the head of the list.</summary>
        public bool IsFake { get; set; }

        public bool IsSelectionTable { get; set; }

        /// <summary>The host's table; for the selection, its query table, renewed when the selection changes.</summary>
        public ITable Source { get; set; }

        public string Alias { get; set; }

        /// <summary>For the selection, the table it was made from.</summary>
        public ITable BaseTable { get; set; }

        public override string ToString() => Alias;
    }
}
