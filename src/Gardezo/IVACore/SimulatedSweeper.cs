using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Gardezo;
using Gardezo.IVACommon;
using Mirotix.Platform;
using Range = Mirotix.Platform.Range;
using Mirotix.Platform.Resources;

namespace Gardezo.IVACore
{
    /// <summary>
    /// Replays the loaded DUT sweep, or for IF filter alignment the loaded IF filter response, in
    /// chunks, with timing and multiplicative noise, in place of hardware sweeps.
    /// </summary>
    public class SimulatedSweeper : AbstractSweeper
    {
        // Constants
        // A chunk holds 208 values, as the device's sweep section does: 52 points of four ports, or
        // 208 points of one.
        private const int VALUES_PER_CHUNK = 208;
        private const double TIME_PER_POINT_MS = 3;
        /// <summary>
        /// Written as a fraction: 0.1 scales each value by a random factor between 0.9 and 1.1.
        /// </summary>
        private const double NOISE_MARGIN_PERCENT = 0.1;

        // Variable(s)
        private SweepData m_rawSweep = null;
        private SweepData m_ifFilter = null;
        private SweepData m_sweep = null;

        // Constructor(s)----------------------------------------------------------------------------------------------
        public SimulatedSweeper(AbstractIVA iva) : base(iva)
        {
            m_rawSweep = new SweepData(iva.Identifier);
            m_ifFilter = new SweepData(iva.Identifier);
            m_sweep = new SweepData(iva.Identifier);
        }

        // Overrides---------------------------------------------------------------------------------------------------
        protected override void ConfigureSweep(InstrumentState state, LOInjectionSide injectionSide, double fixed_kHz)
        {
            // Rebuilds the replay grid on the first sweep range only. Further ranges, such as the
            // split ranges from the spectrometer, are ignored.
            m_sweep.Clear();

            // A receive sweep with the mixer held at a fixed frequency steps the LO across a tone,
            // so it sees the IF filter response, recorded as offsets from the tone. The tone is
            // fixed_kHz, or in a multistatic receive (fixed_kHz 0) the transmitting instrument's.
            SynthOperation mixer;
            bool ifFilter = (state == InstrumentState.Receive || state == InstrumentState.MultistaticReceive) && SynthOperations.TryGetValue(SynthType.Mixer, out mixer) && mixer == SynthOperation.Frequency;
            double tone_kHz = !ifFilter ? 0 : fixed_kHz != 0 ? fixed_kHz : IVAManager.Devices.OfType<SimulatedIVA>().Where(d => d.IsConnected && d.InstrumentState == InstrumentState.Transmit).Select(d => d.Transmitter.Frequency_kHz).FirstOrDefault();
            SweepData recording = ifFilter ? m_ifFilter : m_rawSweep;
            m_sweep.Mode = recording.Mode;

            // All-ports recordings have four port readings per point; any other mode has one.
            int numPorts = recording.Mode == ADCMode.AllPorts ? 4 : 1;
            foreach (double frequency_kHz in SweepRanges_kHz.First().GetValues())
            {
                double[] powers = new double[numPorts];
                double[] adcs = new double[numPorts];

                for (int port = 0; port < numPorts; port++)
                {
                    adcs[port] = ComplexMath.Interpolate(frequency_kHz - tone_kHz, recording.Frequencies_kHz, recording.RawADCValues, r => r[port]);
                    powers[port] = ComplexMath.Interpolate(frequency_kHz - tone_kHz, recording.Frequencies_kHz, recording.Powers_dBm, p => p[port]);
                }

                // Four injection-side entries per point, whatever the port count, each the side asked for.
                m_sweep.LOInjectionSide.Add(new LOInjectionSide[] { injectionSide, injectionSide, injectionSide, injectionSide });
                m_sweep.Frequencies_kHz.Add(frequency_kHz);
                m_sweep.RawADCValues.Add(adcs);
                m_sweep.Powers_dBm.Add(powers);
            }
        }

        public override uint SetupTransometerTx(ushort startOffset_ms, byte pointDelay_ms)
        {
            return 0;
        }

        public override void SetupTransometerRx(uint start_ticks, ushort startOffset_ms, byte pointDelay_ms, float ifFilterOffset_kHz)
        {

        }

        /// <summary>
        /// Loads the DUT sweep, or with ifFilter the IF filter response. Both must be loaded
        /// before ConfigureSweep runs, or the interpolation works on an empty sweep.
        /// </summary>
        public bool Load(IResourceProvider resourceProvider, string path, bool ifFilter = false)
        {
            try
            {
                using (Stream stream = resourceProvider.GetStream(path, FileMode.Open, FileAccess.Read))
                {
                    (ifFilter ? m_ifFilter : m_rawSweep).Read(stream);
                }

                return true;
            }
            catch (Exception e)
            {
                Log("Failed to load simulated sweep:\n{0}", e);
            }

            return false;
        }

        protected async override Task Sweep(IObserver<SweepData> obs, System.Threading.CancellationToken cancellationToken, MeasurementMode mode)
        {
            // ConfigureSweep gives m_sweep the recording's mode, which sets the port count.
            int numPorts = m_sweep.Mode == ADCMode.AllPorts ? 4 : 1;
            int pointsPerChunk = VALUES_PER_CHUNK / numPorts;
            Random random = new Random();
            // NumberSweeps of 0 means repeat until cancelled; any other value runs that many sweeps.
            bool continuous = NumberSweeps == 0;
            
            uint sweepIteration = 0;
            do
            { 
                DateTime start = DateTime.Now;

                int fIndex = 0;
                while ((fIndex < m_sweep.Count) && !cancellationToken.IsCancellationRequested)
                {
                    SweepData data = new SweepData(m_iva.Identifier); 

                    int pIndex = 0;

                    // The delay stands in for acquisition time and comes before the points are
                    // produced, so even the first chunk is delayed.
                    await Task.Delay((int)(pointsPerChunk * TIME_PER_POINT_MS));

                    while(pIndex < pointsPerChunk && !cancellationToken.IsCancellationRequested && !data.Complete)
                    {
                        double frequency_kHz = m_sweep.Frequencies_kHz[fIndex];

                        double[] powers = new double[numPorts];
                        double[] adcs = new double[numPorts];
                        for (int port = 0; port < numPorts; port++)
                        {
                            // Get some randomness
                            double percent = (1 - NOISE_MARGIN_PERCENT) + (NOISE_MARGIN_PERCENT * 2 * random.NextDouble());

                            // Add some randomness to the result
                            double adc = m_sweep.RawADCValues[fIndex][port];
                            adcs[port] = (adc * percent);

                            double power_dBm = m_sweep.Powers_dBm[fIndex][port];
                            // The noise multiplies dBm values. For a negative level, a factor
                            // above 1 lowers the power, for example -50 dBm × 1.1 = -55 dBm.
                            powers[port] = (power_dBm * percent);
                        }

                        data.Frequencies_kHz.Add(frequency_kHz);
                        data.RawADCValues.Add(adcs);
                        data.Powers_dBm.Add(powers);
                        data.Mode = m_sweep.Mode;
                        data.LOInjectionSide.Add(m_sweep.LOInjectionSide[fIndex]);
                        data.SweepIteration = sweepIteration;
                        data.SweepRange_kHz = new Range(FindCurrentRange(data));
                        // Only the last point of the sweep marks a chunk Complete. The inner loop
                        // then stops even if the chunk is not full.
                        data.Complete = (fIndex == m_sweep.Count - 1);
                        fIndex++;
                        pIndex++;
                    }


                    // When cancelled mid-chunk, points already gathered are still sent. Empty
                    // chunks are dropped.
                    if (data.Count > 0 || data.Complete)
                    {
                                obs.OnNext(data);
                    }
                }

                sweepIteration++;
            }
            while ((continuous || sweepIteration < NumberSweeps) && !cancellationToken.IsCancellationRequested);
        }
            
    }
}
