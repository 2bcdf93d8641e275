namespace Gardezo.IVACommon
{
    /// <summary>
    /// ADC sampling settings: how many samples are averaged per reading and how many samples are
    /// skipped first to let the input settle.
    /// </summary>
    public class ADCParams
    {
        public byte AverageFactor;
        public byte DelaySamples;
    }
}
