/*
 * Receiver settings of the simulated instrument are plain stored properties. Each value read back
 * is the last one set, with no range checks and no hardware behind them.
 */
using System;
using Gardezo.IVACommon;

namespace Gardezo.IVACore
{
    public class SimulatedReceiver : AbstractReceiver
    {
        // Constructor(s)----------------------------------------------------------------------------------------------
        public SimulatedReceiver(AbstractIVA iva)
            : base(iva)
        {
        }

        // Overrides---------------------------------------------------------------------------------------------------
        public override double Frequency_kHz { get; set; }

        public override LOInjectionSide InjectionSide { get; set; }

        public override float IFFilterOffset_kHz { get; set; }

        public override float IFBandwidth_kHz { get; set; }

        /// <summary>
        /// Spectrometer reads this and IFBandwidth_kHz when a sweep is set up.
        /// </summary>
        public override float HalfPowerBandwidth_kHz { get; set; }

        public override DateTime BandwidthCalDate { get; set; }
    }
}
