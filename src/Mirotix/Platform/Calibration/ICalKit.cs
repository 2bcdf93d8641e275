namespace Mirotix.Platform.Calibration
{
    /// <summary>
    /// The known reflection coefficients of the standards of a calibration kit, over frequency.
    /// T is the enum naming the standards (FiveCalStandard, OSLStandard).
    /// </summary>
    public interface ICalKit<T>
    {
        ComplexNumber GetReflectionCoefficient(T standard, double frequency_kHz);
    }
}
