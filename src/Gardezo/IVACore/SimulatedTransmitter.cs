/*
 * Only stores the frequency; SimulatedSweeper reads it from a transmitting instrument as the tone
 * of a multistatic receive.
 */
using Mirotix.Platform;

namespace Gardezo.IVACore
{
    public class SimulatedTransmitter : AbstractTransmitter
    {
        public SimulatedTransmitter(AbstractIVA iva)
            : base(iva)
        {
        }

        public override double Frequency_kHz { get; set; }
    }
}
