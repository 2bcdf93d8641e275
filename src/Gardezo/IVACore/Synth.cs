/*
 * Exposes one synthesizer of an instrument through kHz-based and enum properties. Getters read a
 * SynthInfo snapshot that is fetched on first use and replaced only by PollInfo. Setters send each
 * change straight to the client and leave that snapshot untouched, so reads after a write show the
 * old state until PollInfo runs again. Register values bypass the snapshot.
 */
using System;

using Gardezo.IVACore.ProtoMan;
namespace Gardezo.IVACore
{
    public class Synth : AbstractSynth
    {
        private SynthInfo m_info;

        public Synth(AbstractIVA iva, SynthType type)
            : base(iva, type)
        {

        }

        /// <summary>
        /// Polls only on first access; later reads reuse the cached snapshot.
        /// </summary>
        private SynthInfo Info
        {
            get
            {
                if (m_info == null)
                {
                    PollInfo();
                }
                return m_info;
            }
        }

        public override void PollInfo()
        {
            m_info = new SynthInfo(m_iva.Client.SynthPoll((ProtoMan.Synth)m_synth));
        }

        public override double Frequency_kHz
        {
            get { return Info.Frequency_Hz / 1E3; }
            // Converts kHz to whole Hz, e.g. 1.0004 kHz becomes 1000.4, rounded to 1000.
            set { m_iva.Client.SetSynthFrequency((ProtoMan.Synth)m_synth, (ulong)Math.Round(value * 1E3)); }
        }

        public override double Resolution_kHz
        {
            get { return Info.Resolution_Hz / 1E3; }
            set { m_iva.Client.SetSynthResolution((ProtoMan.Synth)m_synth, (uint)Math.Round(value * 1E3)); }
        }

        public override SynthPower Power
        {
            get { return Info.Power; }
            set { m_iva.Client.SetSynthPower((ProtoMan.Synth)m_synth, (ProtoMan.SynthPower)value); }
        }

        public override SynthMode Mode
        {
            get { return Info.Mode; }
            set { m_iva.Client.SetSynthMode((ProtoMan.Synth)m_synth, (ProtoMan.SynthMode)value); }
        }

        public override SynthAlgorithm Algorithm
        {
            get { return Info.Algorithm; }
            set { m_iva.Client.SetSynthAlgorithm((ProtoMan.Synth)m_synth, (ProtoMan.SynthAlgorithm)value); }
        }

        /// <summary>
        /// Read-only; reflects the lock state as of the last poll.
        /// </summary>
        public override bool Lock
        {
            get { return Info.Lock; }
        }

        /// <summary>
        /// Issues one client query per register index 0 to 5 on every read.
        /// </summary>
        public override uint[] RegisterValues
        {
            get
            {
                uint[] regvals = new uint[6];
                for (byte i = 0; i < regvals.Length; i++)
                {
                    regvals[i] = m_iva.Client.GetSynthRegVal((ProtoMan.Synth)m_synth, i);
                }
                return regvals;
            }
        }
    }
}
