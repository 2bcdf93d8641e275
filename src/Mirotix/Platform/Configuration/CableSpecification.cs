using System;
using System.Collections.Generic;

namespace Mirotix.Platform.Configuration
{
    /// <summary>
    /// A coaxial cable type for distance-to-fault: its velocity factor and its loss, modelled as
    /// conductor loss rising with the square root of frequency plus dielectric loss rising with
    /// frequency.
    /// </summary>
    public class CableSpecification
    {
        /// <summary>
        /// The known cable types, looked up by Id: published velocity factors, with k1 and k2 fitted
        /// to two published attenuation figures in dB per 100 m (RG-58, RG-213 and the LDF lines at
        /// 150 and 850 MHz; LMR-400 at 900 and 2500 MHz).
        /// </summary>
        public static readonly List<CableSpecification> All = new List<CableSpecification>
        {
            new CableSpecification("RG-58", 0.66, 0.01370, 2.148e-4),      // 20.0, 58.2
            new CableSpecification("RG-213", 0.66, 0.006394, 7.128e-5),    // 8.9, 24.7
            new CableSpecification("LMR-400", 0.85, 0.003977, 9.667e-6),   // 12.8, 22.3
            new CableSpecification("LDF4-50A", 0.88, 0.002253, 2.732e-6),  // 2.8, 6.8
            new CableSpecification("LDF5-50A", 0.89, 0.001052, 7.452e-6),  // 1.4, 3.7
        };

        /// <param name="k1">Conductor loss in dB per metre at 1 MHz.</param>
        /// <param name="k2">Dielectric loss in dB per metre per MHz.</param>
        public CableSpecification(string id, double velocityFactor, double k1, double k2)
        {
            this.Id = id;
            this.VelocityFactor = velocityFactor;
            this.K1 = k1;
            this.K2 = k2;
        }

        public string Id { get; private set; }
        public double VelocityFactor { get; private set; }
        public double K1 { get; private set; }
        public double K2 { get; private set; }

        /// <summary>
        /// The loss in dB per metre at the frequency in kHz.
        /// </summary>
        public double CalculateAttenuation(double frequency_kHz)
        {
            double f_MHz = frequency_kHz / 1000.0;
            return this.K1 * Math.Sqrt(f_MHz) + this.K2 * f_MHz;
        }
    }
}
