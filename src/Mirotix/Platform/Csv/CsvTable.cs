using System.Collections.Generic;

namespace Mirotix.Platform.Csv
{
    /// <summary>
    /// A named table: a header line of column names followed by one line per row.
    /// </summary>
    public class CsvTable : CsvItem
    {
        public CsvTable()
        {
            this.Columns = new List<string>();
            this.Data = new List<string[]>();
        }

        public List<string> Columns { get; private set; }

        public List<string[]> Data { get; private set; }

        /// <summary>
        /// The cell of the given row under the named column; null when there is no such column
        /// or the row is shorter.
        /// </summary>
        public string GetValue(int row, string column)
        {
            int index = this.Columns.IndexOf(column);
            string[] values = this.Data[row];
            return index < 0 || index >= values.Length ? null : values[index];
        }
    }
}
