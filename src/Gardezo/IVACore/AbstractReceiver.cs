/*
 * Declares the receiver-side settings that each device-specific receiver must supply: tuning
 * frequency, LO injection side and IF filter calibration values.
 */
using System;

using Mirotix.Platform;

namespace Gardezo.IVACore
{
    using Proto = Mirotix.Platform.ProtoMan;

    public abstract class AbstractReceiver
    {

        /// <summary>
        /// Owning instrument passed in by the constructor, for use by subclasses.
        /// </summary>
        protected AbstractIVA m_iva;

        public AbstractReceiver(AbstractIVA iva)
        {
            m_iva = iva;
        }

        #region Properties

        public abstract double Frequency_kHz { get; set; }

        public abstract Gardezo.IVACommon.LOInjectionSide InjectionSide { get; set; }

        public abstract float IFFilterOffset_kHz { get; set; } 

        public abstract float IFBandwidth_kHz { get; set; }

        public abstract float HalfPowerBandwidth_kHz { get; set; }

        public abstract DateTime BandwidthCalDate { get; set; }

        #endregion
    }
}
