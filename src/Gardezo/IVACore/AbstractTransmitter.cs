/*
 * Declares a transmitter bound to its owning instrument, with a frequency each device-specific
 * subclass supplies.
 */
using Mirotix.Platform;

namespace Gardezo.IVACore
{
    using Proto = Mirotix.Platform.ProtoMan;

    public abstract class AbstractTransmitter
    {
        #region Properties

        protected AbstractIVA m_iva;

        public AbstractTransmitter(AbstractIVA iva)
        {
            m_iva = iva;
        }

        public abstract double Frequency_kHz { get; set; }

        #endregion
    }
}
