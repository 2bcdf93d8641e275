namespace Mirotix.Platform.Csv
{
    /// <summary>
    /// A name and value pair, written as one "Name,Value" line.
    /// </summary>
    public class CsvProperty : CsvItem
    {
        public string Value { get; set; }
    }
}
