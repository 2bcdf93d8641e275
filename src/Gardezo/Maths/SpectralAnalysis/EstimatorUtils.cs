using System;
using Mirotix.Platform;

namespace Gardezo.Maths.SpectralAnalysis
{
    public static class EstimatorUtils
    {
        public static ComplexNumber ToComplexRL(double logMag, double phase_deg)
        {
            return ToComplex(DataType.RETURN_LOSS, 0.0, logMag, phase_deg);
        }

        public static ComplexNumber ToComplexPIM(double z0, double logMag, double phase_deg)
        {
            return ToComplex(DataType.PIM, z0, logMag, phase_deg);
        }

        /// <summary>
        /// Inverse of ToLogMag. For PIM the level is in dBm into z0, so z0 must be positive; return
        /// loss is in dB and ignores z0.
        /// </summary>
        public static ComplexNumber ToComplex(DataType type, double z0, double logMag, double phase_deg)
        {
            double mag;

            if (type != DataType.RETURN_LOSS)
                mag = Math.Sqrt((2 * z0 * Math.Pow(10.0, logMag / 10.0)) / 1000.0);
            else
                mag = Math.Pow(10.0, logMag / 20.0);

            return mag * ComplexMath.ExpJ((phase_deg * Math.PI) / 180.0);
        }

        /// <summary>
        /// A zero magnitude gives negative infinity.
        /// </summary>
        public static double ToLogMag(DataType type, double z0, ComplexNumber cn)
        {
            if (type != DataType.RETURN_LOSS)
                return 10.0 * Math.Log10((1000 * ComplexMath.Norm(cn)) / (2 * z0));
            else
                return 20.0 * Math.Log10(ComplexMath.Mag(cn));
        }
    }
}
