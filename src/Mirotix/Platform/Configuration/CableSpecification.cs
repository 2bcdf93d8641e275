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
        /// The known cable types, looked up by Id. No catalogue ships with the program, so the list
        /// starts empty.
        /// </summary>
        public static readonly List<CableSpecification> All = new List<CableSpecification>();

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
