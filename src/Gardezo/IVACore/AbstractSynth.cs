/*
 * Declares what a synthesiser driver for one SynthType of an IVA must provide: frequency,
 * resolution, power, mode and algorithm settings, a lock flag, raw register values and a PollInfo
 * call.
 */
using Gardezo.IVACommon;

namespace Gardezo.IVACore
{
    public abstract class AbstractSynth
    {
        protected AbstractIVA m_iva;

        protected SynthType m_synth;

        public AbstractSynth(AbstractIVA iva, SynthType type)
        {
            m_iva = iva;
            this.m_synth = type;
        }


        public abstract void PollInfo();


        public abstract double Frequency_kHz { get; set; }

        public abstract double Resolution_kHz { get; set; }

        public abstract SynthPower Power { get; set; }

        public abstract SynthMode Mode { get; set; }

        public abstract SynthAlgorithm Algorithm { get; set; }

        public abstract bool Lock { get; }

        public abstract uint[] RegisterValues { get; }
    }
}
