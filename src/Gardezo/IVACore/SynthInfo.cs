/*
 * Copies a protocol synthesizer report into public fields; mode, power and algorithm are cast by
 * numeric value, so the enum members on both sides must share values.
 */
namespace Gardezo.IVACore
{
    using ProtoMan;

    public class SynthInfo
    {
        #region Public Fields

        public SynthMode Mode;
        public ulong Frequency_Hz;
        public uint Resolution_Hz;
        public SynthPower Power;
        public SynthAlgorithm Algorithm;
        public bool Lock;

        #endregion Public Fields

        #region Internal Constructors

        internal SynthInfo(Gardezo.IVACore.ProtoMan.SynthInfo info)
        {
            this.Mode = (SynthMode)info.Mode;
            this.Frequency_Hz = info.Frequency_Hz;
            this.Resolution_Hz = info.Resolution_Hz;
            this.Power = (SynthPower)info.Power;
            this.Algorithm = (SynthAlgorithm)info.Algorithm;
            this.Lock = info.Lock;
        }

        #endregion Internal Constructors
    }
}
