namespace Gardezo.IVACore
{
    /// <summary>
    /// Conversions between the IVACommon types and their ProtoMan message forms. The two
    /// InstrumentState enums share their byte values, so the state is cast through its byte.
    /// </summary>
    internal static class ProtomanConversions
    {
        internal static ProtoMan.InstrumentState ToProtoman(this IVACommon.InstrumentState state)
        {
            return (ProtoMan.InstrumentState)(byte)state;
        }

        internal static IVACommon.InstrumentState FromProtoman(this ProtoMan.InstrumentState state)
        {
            return (IVACommon.InstrumentState)(byte)state;
        }

        internal static ProtoMan.ADCParams ToProtoman(this IVACommon.ADCParams adcParams)
        {
            return new ProtoMan.ADCParams
            {
                AverageFactor = adcParams.AverageFactor,
                DelaySamples = adcParams.DelaySamples,
            };
        }

        internal static IVACommon.ADCParams FromProtoman(this ProtoMan.ADCParams adcParams)
        {
            return new IVACommon.ADCParams
            {
                AverageFactor = adcParams.AverageFactor,
                DelaySamples = adcParams.DelaySamples,
            };
        }
    }
}
