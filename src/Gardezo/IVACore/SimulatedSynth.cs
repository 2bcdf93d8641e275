/*
 * Simulated synthesizer whose settings are stored properties with no effect. PollInfo does
 * nothing, Lock reports locked and RegisterValues are all zeros.
 */
using System.Threading;

namespace Gardezo.IVACore
{
    public class SimulatedSynth : AbstractSynth
    {
        /// <summary>
        /// Never assigned after this, so Lock always returns true.
        /// </summary>
        bool m_lock = true;

        // Constructor(s)----------------------------------------------------------------------------------------------
        public SimulatedSynth(AbstractIVA iva, SynthType type) : base(iva, type)
        {
        }

        // Overrides---------------------------------------------------------------------------------------------------
        public override void PollInfo()
        {
        }

        public override double Frequency_kHz { get; set; }

        public override double Resolution_kHz { get; set; }

        public override SynthPower Power { get; set; }

        public override SynthMode Mode { get; set; }

        public override SynthAlgorithm Algorithm { get; set; }

        public override bool Lock
        {
            get 
            {
                return m_lock;
            }
        }

        public override uint[] RegisterValues
        {
            get
            {
                // A new six-element array of zeros is returned on each read, so writes into it
                // don't change later reads.
                return new uint[6];
            }
        }
    }
}
