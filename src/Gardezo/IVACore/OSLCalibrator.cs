/*
 * Gathers reflectometer sweeps for every OSLStandard value on both the low and the high LO
 * injection side, then turns them into reference-plane calibration constants for the instrument. A
 * caller first calls SetupCalibrationSweep to choose the standard and the range, then subscribes
 * to Sweep, which stores each incoming result under that standard and reports that standard's
 * progress. After all standards are swept, ProcessSweeps builds a ReferencePlaneData on a
 * background task from the calibration kit values and the stored measurements. It writes the data
 * to a per-instrument file and installs it on the instrument. Sweep and processing progress live
 * in shared fields that the public properties read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Mirotix.Platform;
using Range = Mirotix.Platform.Range;
using Mirotix.Platform.Calibration;
using System.IO;
using Gardezo.IVACommon;

namespace Gardezo.IVACore
{
    public class OSLCalibrator
    {
        /// <summary>
        /// Reports either one standard's sweep progress (built with a standard) or processing
        /// progress (built with only a value); Sweeping and Processing differ only in whether a
        /// standard was given.
        /// </summary>
        public class CalibrationProgressEventArgs : EventArgs
        {
            private OSLStandard? m_sweepStandard = null;
            private double m_progress;

            public CalibrationProgressEventArgs(OSLStandard standard, double sweepProgress)
            {
                m_progress = sweepProgress;
                m_sweepStandard = standard;
            }

            public CalibrationProgressEventArgs(double processingProgress)
            {
                m_progress = processingProgress;
            }

            public double Progress
            {
                get { return m_progress; }
            }
            
            public bool Sweeping
            {
                get { return m_sweepStandard.HasValue; }
            }

            public bool Processing
            {
                get { return !m_sweepStandard.HasValue; }
            }

            /// <summary>
            /// Throws for processing events, so callers must test Sweeping before reading this.
            /// </summary>
            public OSLStandard SweepStandard
            {
                get
                {
                    if (Sweeping)
                        return m_sweepStandard.Value;
                    else
                        throw new InvalidOperationException("Not sweeping. Check 'Sweeping' first");
                }
            }
        }

        private AbstractIVA m_iva;

        /// <summary>
        /// Measured results per standard and then per LO side; Process fills it and ClearSweep
        /// empties one standard.
        /// </summary>
        private Dictionary<OSLStandard, Dictionary<LOInjectionSide, AbstractReflectometer.ReflectometerResult>> m_sweeps;

        /// <summary>
        /// The range the sweeper actually reports, not the requested one; setup compares against it
        /// to decide whether older sweeps still share a frequency grid.
        /// </summary>
        private Range m_range_kHz;

        /// <summary>
        /// Standard that incoming results are stored under; only SetupCalibrationSweep sets it.
        /// </summary>
        private OSLStandard m_standard;

        /// <summary>
        /// Fraction from 0 to 1 of each standard's sweep, averaged over both LO sides.
        /// </summary>
        private Dictionary<OSLStandard, double> m_sweepProgress;
        private double m_processingProgress;
        
        /// <summary>
        /// Creates an empty entry for each enum value so later lookups by standard never miss a
        /// key.
        /// </summary>
        public OSLCalibrator(AbstractIVA iva)
        {
            m_iva = iva;
            m_sweeps = new Dictionary<OSLStandard, Dictionary<LOInjectionSide, AbstractReflectometer.ReflectometerResult>>();
            m_sweepProgress = new Dictionary<OSLStandard, double>();
            foreach (OSLStandard standard in Enum.GetValues(typeof(OSLStandard)))
            {
                m_sweeps[standard] = new Dictionary<LOInjectionSide, AbstractReflectometer.ReflectometerResult>();
                m_sweepProgress[standard] = 0.0;
            }
            m_processingProgress = 0.0;
        }

        public void SetupCalibrationSweep(OSLStandard standard)
        {
            var range_kHz = m_iva.Configuration.Reflectometer.OSLCalRange_kHz;
            SetupCalibrationSweep(standard, range_kHz);
        }

        /// <summary>
        /// If the range in effect has changed, every standard is cleared, because ProcessSweeps
        /// looks up each standard at the same frequencies; otherwise only the chosen standard is
        /// cleared so it can be swept again.
        /// </summary>
        public void SetupCalibrationSweep(OSLStandard standard, Range range_kHz, int numPoints = 0)
        {
            m_iva.Reflectometer.SetupMeasurementSweep(false, range_kHz, LOInjectionSide.Low, numPoints);
            // Reads back the first sweep range actually configured, which may differ from
            // range_kHz.
            var swRange = m_iva.Sweeper.SweepRanges_kHz[0]; 
            if (!swRange.Equals(m_range_kHz))
            {
                foreach (var standardValue in m_sweeps.Keys)
                {
                    ClearSweep(standardValue);
                }
            }
            else
                ClearSweep(standard);
            m_range_kHz = swRange;
            m_standard = standard;
        }

        /// <summary>
        /// Nothing runs until subscription; Concat subscribes to the high-side sweep only after the
        /// low-side sweep completes, and each result passes through Process.
        /// </summary>
        public IObservable<CalibrationProgressEventArgs> Sweep(CancellationToken cancellationToken)
        {
            return new LOInjectionSide[]{LOInjectionSide.Low, LOInjectionSide.High}.Select(side => m_iva.Reflectometer.Sweep(false, m_range_kHz, side, cancellationToken))
                .Concat()
                .Select<AbstractReflectometer.ReflectometerResult, CalibrationProgressEventArgs>(data => Process(data));
        }

        /// <summary>
        /// A result for a side that already holds data is appended to it, so a sweep delivered in
        /// pieces accumulates. Each side counts the share of the range covered up to its last
        /// frequency. Example: range 100 to 300 kHz (span 200), low side ending at 300 gives 1.0,
        /// high side at 150 gives 0.25, so progress is 1.25 / 2 = 0.625.
        /// </summary>
        private CalibrationProgressEventArgs Process(AbstractReflectometer.ReflectometerResult result)
        {
            if (m_sweeps[m_standard].ContainsKey(result.LOInjectionSide))
            {
                m_sweeps[m_standard][result.LOInjectionSide].Append(result);
            }
            else
                m_sweeps[m_standard][result.LOInjectionSide] = result;

            var lois = new LOInjectionSide[] { LOInjectionSide.Low, LOInjectionSide.High };
            var progress = 0.0;
            double span = m_range_kHz.Span;
            foreach (var loi in lois)
            {
                if (span > 0)
                {
                    if (m_sweeps[m_standard].ContainsKey(loi))
                    {
                        var lastFreq = m_sweeps[m_standard][loi].Results.Keys.LastOrDefault();
                        // Frequencies below the start add nothing, so progress never goes
                        // negative; a zero-width range counts each side as complete.
                        if (lastFreq >= m_range_kHz.Start)
                            progress += (lastFreq - m_range_kHz.Start) / span;
                    }
                }
                else
                    progress += 1.0;
            }
            m_sweepProgress[m_standard] = progress / lois.Length;
            return new CalibrationProgressEventArgs(m_standard, m_sweepProgress[m_standard]);
        }

        /// <summary>
        /// Does nothing when the standard is already empty and at zero progress.
        /// </summary>
        public void ClearSweep(OSLStandard s)
        {
            if (m_sweeps[s].Count > 0 || m_sweepProgress[s] != 0)
            {
                m_sweeps[s].Clear();
                m_sweepProgress[s] = 0;
            }
        }

        private void ClearProcessingProgress()
        {
            if (m_processingProgress != 0)
                m_processingProgress = 0;
        }

        public void Reset()
        {
            lock (m_sweeps)
            {
                foreach (var standard in m_sweeps.Keys)
                {
                    ClearSweep(standard);
                }
                ClearProcessingProgress();
            }
        }

        public Dictionary<OSLStandard,double> SweepProgress
        {
            get { return m_sweepProgress; }
        }

        /// <summary>
        /// Plain average of every standard's fraction, so it reaches 1 only when all standards are
        /// fully swept.
        /// </summary>
        public double TotalSweepProgress
        {
            get 
            {
                double progress = 0;
                foreach (var standard in m_sweeps.Keys)
                {
                    progress += m_sweepProgress[standard];
                }
                return progress / m_sweeps.Count;
            }
        }

        public double ProcessingProgress
        {
            get { return m_processingProgress; }
        }

        /// <summary>
        /// Each subscription starts its own task, and the returned Disposable.Empty means
        /// unsubscribing does not stop it; only the token does. A cancelled run returns before
        /// writing the file and sends no further notification.
        /// </summary>
        public IObservable<CalibrationProgressEventArgs> ProcessSweeps(ICalKit<OSLStandard> calKit, CancellationToken cancellationToken)
        {
            return Observable.Create<CalibrationProgressEventArgs>( obs =>
            {
                Task.Run(() =>
                {
                    try
                    {
                        var refPlaneData = new ReferencePlaneData();
                        // The frequency grid comes from the Open standard's low side; every
                        // standard on both sides must hold a result at each of these frequencies,
                        // otherwise the lookup fails and the error is reported through OnError.
                        var freqs_kHz = m_sweeps[OSLStandard.Open][LOInjectionSide.Low].Results.Keys.ToList();
                        var numFreqs = freqs_kHz.Count;
                        LOInjectionSide[] lois = new LOInjectionSide[] { LOInjectionSide.Low, LOInjectionSide.High};
                        for (int k = 0; k < lois.Length; k++)
                        {
                            var loi = lois[k];
                            var rhoStd = new Dictionary<OSLStandard, ComplexNumber>();
                            var rhom = new Dictionary<OSLStandard, ComplexNumber>();
                            var oldPercentage = 0;
                            for (int j = 0; j < numFreqs; j++)
                            {
                                if (cancellationToken.IsCancellationRequested)
                                {
                                    return;
                                }
                                var freq_kHz = freqs_kHz[j];
                                foreach (var std in m_sweeps.Keys)
                                {
                                    rhoStd[std] = calKit.GetReflectionCoefficient(std, freq_kHz);
                                    rhom[std] = m_sweeps[std][loi].Results[freq_kHz];
                                }
                                refPlaneData.AddPoint(freq_kHz, rhoStd, rhom, loi);
                                // Low side fills 0 to 0.5 and high side 0.5 to 1. Example with 200
                                // frequencies: k = 1, j = 199 gives 400 / 200 / 2 = 1.0.
                                m_processingProgress = (k * numFreqs + j + 1) / (double)numFreqs / 2.0;

                                // update progress, if reached whole percentage
                                var newPercentage = (int)(m_processingProgress * 100);
                                // Emits only when the whole percentage changes, which keeps the
                                // count of events near 100 however many frequencies there are.
                                if (oldPercentage != newPercentage)
                                {
                                    oldPercentage = newPercentage;
                                    obs.OnNext(new CalibrationProgressEventArgs(m_processingProgress));
                                }
                            }
                        }
                        // Date and board temperature are stored so ReferencePlaneData.Validate can
                        // later judge age and temperature drift.
                        refPlaneData.CalDate = DateTime.UtcNow;
                        refPlaneData.Temperature = m_iva.Info.ControlBoardTemp_C.Value;
                        // The file is written before the data is installed, so a write failure
                        // leaves the new constants uninstalled and falls into the catch.
                        refPlaneData.Write(GetFileName(m_iva));
                        m_iva.Calibration.ReferencePlane = refPlaneData;                        
                    }
                    catch (Exception ex)
                    {
                        // On any failure the instrument's current reference plane is cleared
                        // before the error is forwarded.
                        m_iva.Calibration.ReferencePlane.Clear();
                        obs.OnError(ex);
                        return;
                    }
                    obs.OnCompleted();
                });
                return Disposable.Empty;
            });
        }
        
        /// <summary>
        /// One .osl file per instrument identifier; ProcessSweeps and ClearCal both use this path.
        /// </summary>
        public static string GetFileName(AbstractIVA iva)
        {
            return System.IO.Path.Combine(IVAResources.CALIBRATION_PATH, iva.Identifier + ".osl");
        }

        /// <summary>
        /// Clears the in-memory calibration and deletes the stored file.
        /// </summary>
        public void ClearCal()
        {
            m_iva.Calibration.ReferencePlane.Clear();
            if (File.Exists(GetFileName(m_iva)))
                File.Delete(GetFileName(m_iva));
        }

        public string IVAIdentifier
        {
            get { return m_iva.Identifier; }
        }
    }
}
