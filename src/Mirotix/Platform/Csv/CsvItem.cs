namespace Mirotix.Platform.Csv
{
    /// <summary>
    /// A named entry of a <see cref="CsvGroup"/>: a <see cref="CsvProperty"/> or a <see cref="CsvTable"/>.
    /// </summary>
    public abstract class CsvItem
    {
        public string Name { get; set; }
    }
}
