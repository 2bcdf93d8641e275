namespace Mirotix.Platform.Plots
{
    public enum PowerMeasurementType
    {
        CW,
        Modulated
    }

    /// <summary>
    /// A power measurement over a frequency band of a trace.
    /// </summary>
    public class PowerMeasurement
    {
        public PowerMeasurement(string id, Range range)
        {
            this.Id = id;
            this.Range_kHz = range;
        }

        public string Id { get; private set; }

        public PowerMeasurementType Type { get; set; }

        public Range Range_kHz { get; set; }
    }
}
