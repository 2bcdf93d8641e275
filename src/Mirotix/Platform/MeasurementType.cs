/*
 * The kinds of measurement, from return loss to swept PIM.
 */
namespace Mirotix.Platform
{
    public enum MeasurementType
    {
        ReturnLoss,
        DTF,
        DTP,
        CableLoss,
        CableReturnLoss,
        Transmission,
        Spectrum,
        PIM,
        SweptPIM
    }
}
