/*
 * Turns a frequency range into a spectrometer sweep, and the sweeper's chunks into power spectra.
 * SetupMeasurementSweep splits the range around CW power measurements so each one is swept at the
 * receiver's half-power bandwidth. It also sets up optional decimation and configures the
 * instrument's sweeper. Sweep then maps each chunk from the sweeper through Process on the default
 * scheduler. Setup must run before Sweep, because Process relies on the fields it sets, and the
 * decimation fields carry partial sums from one chunk to the next, so chunks must be processed in
 * order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Threading;
using Gardezo.IVACommon;
using Mirotix.Platform;
using Range = Mirotix.Platform.Range;
using Mirotix.Platform.Plots;

namespace Gardezo.IVACore
{
    public class Spectrometer
    {
        // Variable(s)
        private AbstractIVA m_iva;
        private bool m_preampMode;
        private Range m_currentSweepRange_kHz;
        private double m_decimatedFreq;          // Increments for each decimated point
        /// <summary>
        /// A value of -1 turns decimation off; otherwise this is the width of each decimated bin in
        /// kHz.
        /// </summary>
        private double m_decimatedStepSize;
        private double m_aggregatePower;            // Aggregate power across the half power bandwidth for a decimated point
        private double m_ifBandwidth_kHz;
        private double m_halfPowerBandwidth_kHz;


        // Constructor(s)----------------------------------------------------------------------------------------------
        public Spectrometer(AbstractIVA iva)
        {
            m_iva = iva;
            m_preampMode = false;
        }

        // Public Method(s)--------------------------------------------------------------------------------------------
        public void SetupMeasurementSweep(bool continuous, Range range_kHz, int numPoints, bool preampMode, List<PowerMeasurement> powerMeasurements)
        {
            // decimatedPoints of -1 means no decimation.
            SetupMeasurementSweep(continuous, range_kHz, numPoints, -1, preampMode, powerMeasurements);
        }


        public void SetupMeasurementSweep(bool continuous, Range range_kHz, int numPoints, int decimatedPoints, bool preampMode, List<PowerMeasurement> powerMeasurements)
        {
            // Zero or negative point counts are treated as one point.
            if (numPoints < 1)
                numPoints = 1;

            //Logic:
            // - We are assuming that the list of power measurements is sorted

            Range sweepRange_kHz = (numPoints == 1) ? new Range((range_kHz.Start + range_kHz.End) / 2, (range_kHz.Start + range_kHz.End) / 2) : new Range(range_kHz);
            // One point collapses to the midpoint with step 0. Otherwise the step spaces the
            // points evenly: 1000 to 2000 kHz with 11 points gives 100 kHz.
            sweepRange_kHz.Step = numPoints == 1 ? 0 : sweepRange_kHz.Span / (numPoints - 1);

            // Read once here and put into every result, so receiver changes show only after the
            // next setup.
            m_halfPowerBandwidth_kHz = m_iva.Receiver.HalfPowerBandwidth_kHz;
            m_ifBandwidth_kHz = m_iva.Receiver.IFBandwidth_kHz;

            List<Range> sweeps = null;

            if (powerMeasurements != null && powerMeasurements.Count > 0)
            {
                // Splitting needs CW measurements only, more than one point and a positive step;
                // otherwise the whole range is swept as one.
                if (powerMeasurements.All(p => p.Type == PowerMeasurementType.CW) && numPoints > 1 && sweepRange_kHz.Step > 0)
                {
                    sweeps = new List<Range>();

                    double sweepFrequency_kHz = sweepRange_kHz.Start;
                    int pmIndex = 0;
                    double rangeStart_kHz = sweepRange_kHz.Start;

                    // Walks the grid until the next step reaches the measurement. Example: range
                    // 1000 to 2000 kHz, step 100, one CW measurement at 1250 to 1350 kHz,
                    // half-power bandwidth 10 kHz. This gives 1000 to 1200 kHz at step 100, then
                    // 1250 to 1350 kHz at step 10, then 1400 to 2000 kHz at step 100.
                    while (true)
                        if (sweepFrequency_kHz + sweepRange_kHz.Step >= powerMeasurements[pmIndex].Range_kHz.Start)
                        {
                            // Add the range before the power measurement (Range) if there is any
                            if (rangeStart_kHz < powerMeasurements[pmIndex].Range_kHz.Start)
                            {
                                sweeps.Add(new Range(rangeStart_kHz, sweepFrequency_kHz, rangeStart_kHz == sweepFrequency_kHz ? 0 : sweepRange_kHz.Step));
                                rangeStart_kHz = 0;

                            }

                            // Measurement ranges use the half-power bandwidth, rounded to whole
                            // kHz, as their step.
                            Range pmRange_kHz = new Range(powerMeasurements[pmIndex].Range_kHz.Start, powerMeasurements[pmIndex].Range_kHz.End, Math.Round(m_halfPowerBandwidth_kHz, 0));
                            sweeps.Add(pmRange_kHz);
                            Console.WriteLine("[Spectrometer.cs] SetupMeasurementSweep(): PM {0} {1}",powerMeasurements[pmIndex].Type, pmRange_kHz);
                            
                            // Moves to the first grid point past the measurement's end.
                            while (sweepFrequency_kHz <= powerMeasurements[pmIndex].Range_kHz.End)
                                sweepFrequency_kHz += sweepRange_kHz.Step;

                            // If that point lies past the sweep's end, no trailing range is added.
                            if (sweepFrequency_kHz > sweepRange_kHz.End)
                                break;

                            if (++pmIndex >= powerMeasurements.Count)
                            {
                                // The trailing range has step 0 when it starts exactly at the
                                // sweep's end.
                                sweeps.Add(new Range(sweepFrequency_kHz, sweepRange_kHz.End, sweepFrequency_kHz == sweepRange_kHz.End ? 0 : sweepRange_kHz.Step));
                                break;
                            }
                            rangeStart_kHz = sweepFrequency_kHz;
                        }
                        else
                        {
                            sweepFrequency_kHz += sweepRange_kHz.Step;
                        }
                }
                else if (!powerMeasurements.All(p => p.Type == PowerMeasurementType.CW) && powerMeasurements.Any(p => p.Type == PowerMeasurementType.CW) && numPoints > 1)
                {
                       // Mixing CW and modulated measurements over more than one point is
                       // rejected; modulated-only lists fall through and sweep the whole range as
                       // one.
                       throw new Exception("Currently not supporting both CW and Modulated power measurements in the same sweep");
                }
            }
                
            // No power measurements, or single point
            if (sweeps == null)
                sweeps = new List<Range>() { sweepRange_kHz };

            if (decimatedPoints != -1)
            {
                // Bins divide the range as passed in. For 1000 to 2000 kHz with 11 decimated
                // points, the bins are 100 kHz wide and the first boundary is at 1050 kHz. One
                // decimated point makes the whole span a single bin.
                m_decimatedStepSize = range_kHz.Span / Math.Max(1, decimatedPoints - 1);

                m_decimatedFreq = range_kHz.Start + m_decimatedStepSize / 2;
                m_aggregatePower = 0;
            }
            else
                m_decimatedStepSize = -1;


            // Process compares chunk start frequencies with this first sub-range's start to spot
            // the start of a sweep.
            m_currentSweepRange_kHz = new Range(sweeps.First());
            m_preampMode = preampMode;
            m_iva.ADCParams = m_iva.Configuration.Spectrometer.ADC;
            // Stimulus is pulsed and LO is CW. The sweep count is 1, or 0 for continuous, and the
            // fixed frequency is 0.
            m_iva.Sweeper.SetupSweep(preampMode ? InstrumentState.SpectrometerPreamp: InstrumentState.Spectrometer,  
                                                    new Dictionary<SynthType, SynthOperation>()
                                                    {
                                                        {SynthType.Stimulus, SynthOperation.Pulsed},
                                                        {SynthType.LocalOsc, SynthOperation.CW }
                                                    }, 
                                                    sweeps, 
                                                    (uint)( continuous ? 0 : 1 ),
                                                    m_iva.Configuration.Spectrometer.LOInjectionSide,
                                                    0);
        }

        public IObservable<SpectrometerResult> Sweep(CancellationToken cancellationToken)
        {
            // Each chunk becomes one result, delivered on the default scheduler.
            return m_iva.Sweeper.Sweep(cancellationToken, MeasurementMode.FrequencySweep).ObserveOn(Scheduler.Default).Select(data => Process(data));
        }

        // Private Method(s)-------------------------------------------------------------------------------------------
        private SpectrometerResult Process(SweepData e)
        {
            SortedList<double, double> results = new SortedList<double, double>();
            if (m_decimatedStepSize == -1)
            {
                // Without decimation, each point's first-port power becomes one result; a
                // frequency repeated within a chunk makes SortedList.Add throw.
                for (int index = 0; index < e.Powers_dBm.Count; index++)
                    results.Add(e.Frequencies_kHz[index], e.Powers_dBm[index][0]);

            }
            else
            {
                
                // A chunk starting at the first sub-range's start begins a new sweep, so the first
                // boundary returns to half a bin in.
                if (e.Frequencies_kHz[0] == m_currentSweepRange_kHz.Start)
                    m_decimatedFreq = m_currentSweepRange_kHz.Start + m_decimatedStepSize / 2;              //Reset the decimated frequency to the middle of the first increment

                for (int index = 0; index < e.Powers_dBm.Count; index++)
                {
                    // Crossing a boundary closes the bin: the linear sum converts to dBm and is
                    // keyed by the bin start. For example, boundary 1050 with 100 kHz bins gives
                    // key 1000.
                    if (e.Frequencies_kHz[index] > m_decimatedFreq)
                    {
                        m_aggregatePower = 10 * Math.Log10(m_aggregatePower);
                        results.Add(m_decimatedFreq - (m_decimatedStepSize / 2), m_aggregatePower);
                        m_decimatedFreq += m_decimatedStepSize;
                        m_aggregatePower = 0;
                    }
                    // Powers add in milliwatts as 10^(dBm/10). Two points at -10 dBm give 0.2 mW,
                    // which closes as about -7.0 dBm.
                    m_aggregatePower += Math.Pow(10, e.Powers_dBm[index][0] / 10);
                }
                // On the last chunk the open bin is written at the chunk's last frequency rather
                // than at its bin start.
                if (e.Complete && m_aggregatePower != 0)
                {
                    m_aggregatePower = 10 * Math.Log10(m_aggregatePower);
                    results.Add(e.Frequencies_kHz.Last(), m_aggregatePower);
                    m_aggregatePower = 0;
                }
            }


            Console.WriteLine(string.Format("[Spectrometer.cs] Process() m_ifBandwidth_kHz: {0}", m_ifBandwidth_kHz));
            // The chunk start time goes from milliseconds to seconds; Results holds frequency in
            // kHz against power in dBm.
            return new SpectrometerResult(
                                  e.SweepDataStart_ms / 1000.0,
                                  e.SweepIteration,
                                  e.SweepRange_kHz,
                                  e.Complete,
                                  results,
                                  m_halfPowerBandwidth_kHz,
                                  m_ifBandwidth_kHz);
        }

        private void Log(string message, params object[] args)
        {
            Console.WriteLine("[Spectrometer] " + message, args);
        }

        // Classes-----------------------------------------------------------------------------------------------------
        public class SpectrometerResult
        {
            // Constructor(s)----------------------------------------------------------------------------------------------
            internal SpectrometerResult(double time_s, 
                                        uint sweepIteration, 
                                        Range sweepRange_kHz, 
                                        bool complete, 
                                        SortedList<double, double> results, 
                                        double halfPowerBandwidth_kHz, 
                                        double ifBandwidth_kHz)
            {
                Time_s = time_s;
                SweepIteration = sweepIteration;
                SweepRange_kHz = sweepRange_kHz;
                Complete = complete;
                Results = results;
                HalfPowerBandwidth_kHz = halfPowerBandwidth_kHz;
                IFBandwidth_kHz = ifBandwidth_kHz;
            }

            // Properties--------------------------------------------------------------------------------------------------
            public double Time_s { get; private set; }

            public uint SweepIteration { get; protected set; }

            public Range SweepRange_kHz { get; protected set; }

            public double HalfPowerBandwidth_kHz { get; protected set; }

            public double IFBandwidth_kHz { get; protected set; }

            public bool Complete { get; protected set; }

            public SortedList<double, double> Results { get; protected set; }
        }
    }
}
