/*
 * Exposes the transmitter frequency in kHz while the client works in Hz; every get and set calls
 * the client.
 */
namespace Gardezo.IVACore
{
    public class Transmitter : AbstractTransmitter
    {
        #region Public Constructors

        public Transmitter(AbstractIVA iva)
            : base(iva)
        {
        }

        #endregion Public Constructors

        #region Public Properties

        public override double Frequency_kHz
        {
            get { return this.GetFrequency_kHz(); }
            set { this.SetFrequency_kHz(value); }
        }

        #endregion Public Properties

        #region Private Methods

        private double GetFrequency_kHz()
        {
            return this.m_iva.Client.GetTransmitterFrequency() / 1e3;
        }

        /// <summary>
        /// Rounds to the nearest Hz before the ulong cast: 2400.0004 kHz gives 2400000 Hz.
        /// </summary>
        private void SetFrequency_kHz(double value)
        {
            this.m_iva.Client.SetTransmitterFrequency((ulong)System.Math.Round(value * 1e3));
        }

        #endregion Private Methods
    }
}
