/*
 * Turns raw sweep chunks from the IVA's sweeper into reflection coefficients and, optionally, a
 * tab-separated per-point log file. A caller first configures the sweeper through a
 * SetupMeasurementSweep overload, then calls Sweep, which opens the log, subscribes to the
 * sweeper's SweepData stream and maps each chunk through Process on the default scheduler. Process
 * applies the factory six-port calibration to every point, then the reference-plane calibration
 * when it is valid. It also writes one log row per point and returns a ReflectometerResult. The
 * log is closed when the stream ends, fails or is disposed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Concurrency;
using System.Diagnostics;
using System.IO;
using System.Reactive.Disposables;
using System.Reactive;
using System.Threading;
using Mirotix.Platform;
using Range = Mirotix.Platform.Range;
using Mirotix.Platform.Calibration;
using Gardezo.IVACommon;

namespace Gardezo.IVACore
{
    public abstract class AbstractReflectometer
    {
        /// <summary>
        /// File name, possibly with subfolders, joined to IVAResources.LOG_PATH; it is read only
        /// when Sweep opens the log, so a change takes effect on the next Sweep call.
        /// </summary>
        public string LogFileName
        {
            get { return m_logFileName; }
            set { m_logFileName = value; }
        }


        public AbstractReflectometer(AbstractIVA iva)
        {
            m_iva = iva;
        }


        /// <summary>
        /// Uses the configured LO injection side, then the configured ADC settings, via the
        /// overload chain below.
        /// </summary>
        public void SetupMeasurementSweep(bool continuous, Range range_kHz, int numPoints = 0)
        {
            SetupMeasurementSweep(continuous, range_kHz, m_iva.Configuration.Reflectometer.LOInjectionSide, numPoints);
        }


        public void SetupMeasurementSweep(bool continuous, Range range_kHz, LOInjectionSide side, int numPoints = 0)
        {
            SetupMeasurementSweep(continuous, range_kHz, side, m_iva.Configuration.Reflectometer.ADC, numPoints);
        }


        /// <summary>
        /// A null adcParams leaves the IVA's current ADC settings in place. With numPoints of 0 the
        /// step is taken from range_kHz and must be non-zero; otherwise the step is derived from
        /// the point count by the sweeper. Both reflectometer and transometer synths are set to
        /// sweep. Continuous maps to a sweep count of 0 and a single sweep to 1.
        /// </summary>
        public void SetupMeasurementSweep(bool continuous, Range range_kHz, LOInjectionSide side, ADCParams adcParams, int numPoints = 0)
        {
            if (adcParams != null)
            {
                m_iva.ADCParams = adcParams;
            }

            if (numPoints == 0)
            {
                if (range_kHz.Step == 0)
                {
                    throw new ArgumentException("Either Number of points or range step must be specified.");
                }

                m_iva.Sweeper.SetupSweep(InstrumentState.ReturnLoss,
                                         new Dictionary<SynthType, SynthOperation>()
                                         {
                                             {SynthType.Transometer, SynthOperation.Sweep},
                                             {SynthType.Reflectometer, SynthOperation.Sweep},
                                         },
                                         new List<Range>() { range_kHz },
                                         continuous ? 0u : 1u, side);
            }
            else
            {
                m_iva.Sweeper.SetupSweep(InstrumentState.ReturnLoss,
                                         new Dictionary<SynthType, SynthOperation>()
                                         {
                                             {SynthType.Transometer, SynthOperation.Sweep},
                                             {SynthType.Reflectometer, SynthOperation.Sweep},
                                         }, 
                                         new List<Range>() { range_kHz }, 
                                         (uint)numPoints, 
                                         continuous ? 0u : 1u, 
                                         side);
            }
        }


        /// <summary>
        /// Configures the sweep with the configured ADC settings and the default point count of 0,
        /// so range_kHz.Step must be non-zero or ArgumentException is thrown before any log is
        /// opened.
        /// </summary>
        public IObservable<ReflectometerResult> Sweep(bool continuous, Range range_kHz, LOInjectionSide side, CancellationToken cancellationToken)
        {
            SetupMeasurementSweep(continuous, range_kHz, side);
            return Sweep(cancellationToken);
        }


        /// <summary>
        /// The log file is opened at call time, not at subscription. ObserveOn moves the
        /// calibration work off the sweeper's producer thread. An exception from Process reaches
        /// subscribers as OnError. Finally closes the log on completion, error or disposal.
        /// </summary>
        public IObservable<ReflectometerResult> Sweep(CancellationToken cancellationToken)
        {
            OpenSweepLog();

            return m_iva.Sweeper
                        .Sweep(cancellationToken, MeasurementMode.FrequencySweep)
                        .ObserveOn(Scheduler.Default)
                        .Select((SweepData data) => 
                                {
                                    return Process(data);
                                })
                        .Finally(() => 
                                 {
                                     CloseSweepLog();
                                 });
        }


        /// <summary>
        /// Converts one chunk of sweep points to results keyed by frequency. A chunk with raw ADC
        /// readings but no converted powers means the ADC has no factory calibration, so the chunk
        /// is rejected. Any failure for a point, including a duplicate frequency inside the chunk
        /// (SortedList.Add throws), is rethrown as IVAException with the original as inner
        /// exception. Timing statistics are summed across chunks and logged and reset only when a
        /// chunk marks the sweep complete.
        /// </summary>
        private ReflectometerResult Process(SweepData data)
        {
            // Check if any ADC measurements were reported
            if(data.RawADCValues.Count > 0 && data.Powers_dBm.Count == 0)
            {
                // This IVA unit is missing factory calibration for a configured ADC, we cannot process this data.
                throw new IVAException("No factory calibration available");
            }


            SortedList<double, ComplexNumber> results = new SortedList<double, ComplexNumber>();
            SortedList<double, ComplexNumber> calibratedResults = new SortedList<double, ComplexNumber>();

            DateTime start = DateTime.Now;

            // Holds the side of the last point processed, which is reported in the result; it
            // stays Low for an empty chunk.
            LOInjectionSide loInjectionSide = LOInjectionSide.Low;

            // Forward power is computed for the whole chunk up front and indexed per point below,
            // so it is only available when both the log flag and factory forward-power data are
            // present.
            List<double[]> forwardPowerTable = null;
            if (IVAResources.INCLUDE_FOWARD_POWER_IN_LOGS && m_iva.Calibration.Factory.ReflectometerData.ForwardPowerAvailable)
            {
                forwardPowerTable =
                    data.CalibrateWithTable(m_iva,
                                            m_iva.Calibration.Factory.ReflectometerData.LowTemp,
                                            m_iva.Calibration.Factory.ReflectometerData.HighTemp);
            }

            for (int i = 0; i < data.Count; i++)
            {
                double freq_kHz = data.Frequencies_kHz[i];

                double[] rawADCValues = data.RawADCValues[i];
                double[] powers_dBm = data.Powers_dBm[i];
                // Only the first entry of each point's injection-side array is used.
                loInjectionSide = data.LOInjectionSide[i][0];

                try
                {
                    Tuple<ComplexNumber, SixPortConstants, SixPortUtilities.QCircle[]> res =
                        m_iva.Calibration.Factory.ReflectometerData.GetReflectionCoefficientAndDiagnostics(freq_kHz, powers_dBm, loInjectionSide);
                    ComplexNumber refCo = res.Item1;
                    SixPortUtilities.QCircle[] qc = res.Item3;

                    results.Add(freq_kHz, refCo);


                    // These stay null when no valid reference-plane calibration exists, and the
                    // log then gets NaN in those columns.
                    RefCalConstants rcc = null;
                    ComplexNumber? refCoOSL = null;
                    if (m_iva.Calibration.ReferencePlane.IsValid)
                    {
                        Tuple<RefCalConstants, ComplexNumber> res2 =
                            m_iva.Calibration
                                 .ReferencePlane
                                 .GetReflectionCoefficientAndDiagnostics(freq_kHz, refCo, loInjectionSide);
                        rcc = res2.Item1;
                        refCoOSL = res2.Item2;

                        // CalibratedResults is left empty when the reference plane is invalid; the
                        // completion log uses that emptiness to report whether field calibration
                        // was applied.
                        calibratedResults.Add(freq_kHz, refCoOSL.Value);
                    }

                    double? fwdPower = null;
                    if(IVAResources.INCLUDE_FOWARD_POWER_IN_LOGS && m_iva.Calibration.Factory.ReflectometerData.ForwardPowerAvailable)
                    {
                        fwdPower = m_iva.Calibration.Factory.ReflectometerData.GetForwardPower_dBm(freq_kHz, loInjectionSide, forwardPowerTable[i]);
                    }

                    LogMeasurement(freq_kHz,
                                   loInjectionSide,
                                   rawADCValues,
                                   powers_dBm,
                                   refCo,
                                   qc,
                                   rcc,
                                   refCoOSL,
                                   fwdPower);
                }
                catch (System.Exception ex)
                {
                    throw new IVAException("Reflectometer: Failed to get calibrated value.", ex);
                }
            }

            // Performance logging
            m_count += data.Count;
            m_time_ms += (new TimeSpan(DateTime.Now.Ticks - start.Ticks)).TotalMilliseconds;
            if (data.Complete)
            {
                // Average time per point is total milliseconds over total points. For example, 401
                // points processed over 802 ms in all logs 2.0 ms, 401 points in 0.8 s.
                Log("Average processing time: {0:0.0}ms, {1} points in {2:0.0}s, Queue size: {3}, Field Calibrated: {4}", (m_time_ms / m_count), m_count, (m_time_ms / 1000), m_iva.Events.Count + 1, calibratedResults.Count > 0);
                m_count = 0;
                m_time_ms = 0;
            }

            // Time_s is the chunk start in seconds, e.g. 2500 ms becomes 2.5 s.
            return new ReflectometerResult(data.SweepDataStart_ms / 1000.0, data.SweepIteration, data.SweepRange_kHz, data.Complete, results, calibratedResults, loInjectionSide);
        }


        /// <summary>
        /// The message is used as a composite format string with args, so literal braces in it must
        /// be doubled.
        /// </summary>
        protected void Log(string message, params object[] args)
        {
            Console.WriteLine(string.Format("[{0}] {1}", GetType().Name, message), args);
        }


        /// <summary>
        /// Writes one row of 36 tab-separated fields matching the header written by OpenSweepLog.
        /// There are 27 numbers (frequency, coefficient in dB and degrees, forward power, 4 raw ADC
        /// values, 4 powers, 3 circle centres, 3 radii, 6 diagnostic NaNs), then the LO side, then
        /// 8 reference-plane values. It needs at least 4 raw values, 4 powers and 3 circles. A zero
        /// magnitude gives negative infinity dB. Any failure is only reported to the console, so
        /// logging never aborts the sweep.
        /// </summary>
        protected void LogMeasurement(double freq_kHz, 
                                      LOInjectionSide loInjectionSide, 
                                      double[] rawADCValues, 
                                      double[] powers_dBm, 
                                      ComplexNumber refCo, 
                                      SixPortUtilities.QCircle[] qc, 
                                      RefCalConstants rcc,
                                      ComplexNumber? refCoOSL,
                                      double? fwdPower)
        {
            // Null when LOG_PATH is empty or opening the log failed; measurements are then
            // silently not logged.
            if(m_logger == null)
            {
                return;
            }

            try
            {
                m_logger.Log(string.Join("\t",
                                         new string[]
                                         {
                                             string.Join("\t",
                                                         new double[] {freq_kHz,
                                                                       20 * Math.Log10(ComplexMath.Mag(refCo)),
                                                                       Maths.ToDegrees(ComplexMath.Phase(refCo)),
                                                                       fwdPower.HasValue ? fwdPower.Value : double.NaN,
                                                                           // Raw ADC Values
                                                                       rawADCValues[0],
                                                                       rawADCValues[1],
                                                                       rawADCValues[2],
                                                                       rawADCValues[3],
                                                                           // Powers
                                                                       powers_dBm[0],
                                                                       powers_dBm[1],
                                                                       powers_dBm[2],
                                                                       powers_dBm[3],
                                                                           // QCircle
                                                                       qc[0].Centre.Real,
                                                                       qc[0].Centre.Imag,
                                                                       qc[1].Centre.Real,
                                                                       qc[1].Centre.Imag,
                                                                       qc[2].Centre.Real,
                                                                       qc[2].Centre.Imag,
                                                                       qc[0].Radius,
                                                                       qc[1].Radius,
                                                                       qc[2].Radius,
                                                                           // Diagnostics
                                                                       double.NaN,
                                                                       double.NaN,
                                                                       double.NaN,
                                                                       double.NaN,
                                                                       double.NaN,
                                                                       double.NaN}),
                                             loInjectionSide.ToString(),
                                             string.Join("\t",
                                                         new double[] {rcc != null ? rcc.A.Real : double.NaN,
                                                                       rcc != null ? rcc.A.Imag : double.NaN,
                                                                       rcc != null ? rcc.B.Real : double.NaN,
                                                                       rcc != null ? rcc.B.Imag : double.NaN,
                                                                       rcc != null ? rcc.C.Real : double.NaN,
                                                                       rcc != null ? rcc.C.Imag : double.NaN,
                                                                       refCoOSL != null ? 20 * Math.Log10(ComplexMath.Mag(refCoOSL.Value)) : double.NaN,
                                                                       refCoOSL != null ? Maths.ToDegrees(ComplexMath.Phase(refCoOSL.Value)) : double.NaN})
                                         }));
            }
            catch (System.Exception ex)
            {
                Log("LogMeasurement: " + ex.ToString());
            }
        }


        /// <summary>
        /// An empty or whitespace LOG_PATH disables file logging. Any earlier logger is closed
        /// first so a new sweep never leaves the previous stream open. The directory is created
        /// because the file name may contain subfolders. StreamWriter overwrites an existing file,
        /// so each sweep starts a fresh log with a title, date and header row.
        /// </summary>
        private void OpenSweepLog()
        {
            if(String.IsNullOrWhiteSpace(IVAResources.LOG_PATH))
            {
                return;
            }

            try
            {
                CloseSweepLog();

                string fileName = Path.Combine(IVAResources.LOG_PATH, m_logFileName);

                Directory.CreateDirectory(Path.GetDirectoryName(fileName));

                m_logger = new Mirotix.Platform.Logger(new StreamWriter(fileName), true);
                m_logger.Log("Reflectometer Sweep Log");
                m_logger.Log("Date: " + DateTime.Now.ToString());
                m_logger.Log(string.Join("\t",
                                         new string[]
                                         {
                                             "Freq (kHz)",
                                             "Refco_dB",
                                             "Refco_deg",
                                             "FwdPwr_dBm",
                                             "P3 Raw",
                                             "P4 Raw",
                                             "P5 Raw",
                                             "P6 Raw",
                                             "P3 (dBm)",
                                             "P4 (dBm)",
                                             "P5 (dBm)",
                                             "P6 (dBm)",
                                             "C0_real",
                                             "C0_imag",
                                             "C1_real",
                                             "C1_imag",
                                             "C2_real",
                                             "C2_imag",
                                             "R0",
                                             "R1",
                                             "R2",
                                             "DTO1",
                                             "DTO2",
                                             "DTO3",
                                             "AngSep12",
                                             "AngSep23",
                                             "AngSep31",
                                             "LO Side",
                                             "A_real",
                                             "A_imag",
                                             "B_real",
                                             "B_imag",
                                             "C_real",
                                             "C_imag",
                                             "RefcoOSL_dB",
                                             "RefcoOSL_deg"
                                         }));
            }
            catch (System.Exception ex)
            {
                // Failures are only reported; the sweep then runs without a log.
                Log("OpenSweepLog: " + ex.ToString());
            }
        }


        /// <summary>
        /// Nulling the logger after closing stops LogMeasurement writing to a closed stream.
        /// Calling this again does nothing.
        /// </summary>
        private void CloseSweepLog()
        {
            try
            {
                if (m_logger != null)
                {
                    m_logger.Stream.Close();
                    m_logger = null;
                }
            }
            catch (System.Exception ex)
            {
                Log("CloseSweepLog: " + ex.ToString());
            }
        }


        #region Fields
        /// <summary>
        /// Owning instrument; supplies configuration, calibration, sweeper and events.
        /// </summary>
        protected AbstractIVA m_iva;
        private Mirotix.Platform.Logger m_logger;
        private string m_logFileName = "Reflectometer.log";
        /// <summary>
        /// Point count and processing time summed over the chunks of the current sweep; reset when
        /// a complete chunk arrives.
        /// </summary>
        private int m_count;
        private double m_time_ms;
        #endregion


        #region ReflectometerResult Subclass
        /// <summary>
        /// One chunk's results, or several merged with Append. Results holds factory-calibrated
        /// coefficients by frequency. CalibratedResults holds reference-plane corrected ones, empty
        /// when that calibration is invalid.
        /// </summary>
        public class ReflectometerResult
        {
            internal ReflectometerResult(double time_s, 
                                         uint sweepIteration,
                                         Range sweepRange_kHz,
                                         bool complete, 
                                         SortedList<double, ComplexNumber> results,
                                         SortedList<double, ComplexNumber> calibratedResults,
                                         LOInjectionSide loInjectionSide)
            {
                Time_s = time_s;
                SweepIteration = sweepIteration;
                // The range is copied through its constructor rather than shared with the sweep
                // data.
                SweepRange_kHz = new Range(sweepRange_kHz);
                Complete = complete;
                Results = results;
                CalibratedResults = calibratedResults;
                LOInjectionSide = loInjectionSide;
            }

            public double Time_s { get; private set; }

            public uint SweepIteration { get; private set; }

            public Range SweepRange_kHz { get; private set; }

            public bool Complete { get; private set; }

            public SortedList<double, ComplexNumber> Results { get; private set; }

            public SortedList<double, ComplexNumber> CalibratedResults { get; private set; }

            public LOInjectionSide LOInjectionSide { get; private set; }
            
            /// <summary>
            /// Merges a later chunk into this one. Complete is taken from the later chunk, while
            /// Time_s, SweepIteration, SweepRange_kHz and LOInjectionSide keep this result's
            /// values. A frequency already present makes SortedList.Add throw ArgumentException.
            /// </summary>
            public void Append(ReflectometerResult result)
            {
                Complete = result.Complete;

                foreach (KeyValuePair<double, ComplexNumber> pair in result.Results)
                {
                    Results.Add(pair.Key, pair.Value);
                }

                foreach (KeyValuePair<double, ComplexNumber> pair in result.CalibratedResults)
                {
                    CalibratedResults.Add(pair.Key, pair.Value);
                }
            }
        }
        #endregion
    }
}
