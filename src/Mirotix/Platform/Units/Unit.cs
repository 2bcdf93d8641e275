namespace Mirotix.Platform.Units
{
    /// <summary>
    /// Units of measure. The names are written to saved files, so they must not change.
    /// </summary>
    public enum Unit
    {
        dBc,
        dBm,
        mW,
        W,
        dB,
        Mag,
        VSWR,
        deg,
        rad,
        m,
        ft,
        Hz,
        kHz,
        MHz,
        GHz,
        Real,
        Imaginary,
        ms,
        s,
        min,
        none
    }
}
