using System.Collections.Generic;

namespace Mirotix.Platform.Csv
{
    /// <summary>
    /// A named section of a CSV document holding properties and tables in order.
    /// </summary>
    public class CsvGroup
    {
        public CsvGroup()
        {
            this.Items = new List<CsvItem>();
        }

        public string Name { get; set; }

        public List<CsvItem> Items { get; private set; }
    }
}
