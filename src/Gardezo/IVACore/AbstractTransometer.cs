using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Mirotix.Platform;
using Mirotix.Platform.ProtoMan;
using Range = Mirotix.Platform.Range;

namespace Gardezo.IVACore
{
    /// <summary>
    /// Base for transmission (transometer) drivers: one unit transmits a sweep while other units
    /// receive it on clocks kept in step. Holds the sweep settings and the per-pair sweep logs and,
    /// shared by all units, the clock sync state and the drift compensation that keeps synced
    /// clocks together.
    /// </summary>
    public abstract class AbstractTransometer
    {
        /// <summary>
        /// The units' timers count tenths of a millisecond, as TransometerCalibrator converts a
        /// clock error in ms to timer ticks.
        /// </summary>
        private const double TICKS_PER_MS = 10;

        /// <summary>
        /// How often drift compensation moves the timers on.
        /// </summary>
        private const int DRIFT_INTERVAL_ms = 5000;

        private static readonly object s_lock = new object();
        private static bool s_synced;
        private static CancellationTokenSource s_driftCancellation;
        private static Task s_driftTask;
        private static DateTime s_driftStart;
        private static Dictionary<string, double> s_driftApplied_ms;

        protected AbstractIVA m_iva;
        protected bool m_continuous;
        protected List<AbstractIVA> m_rxIVAs = new List<AbstractIVA>();
        protected byte m_sweepSpeed_ms;
        private readonly Dictionary<string, Logger> m_loggers = new Dictionary<string, Logger>();


        public AbstractTransometer(AbstractIVA iva)
        {
            m_iva = iva;
            // The middle of the sweeper's allowed range for each threshold.
            RxHighThreshold_dBm = (AbstractSweeper.RX_HIGH_THRESHOLD_MIN + AbstractSweeper.RX_HIGH_THRESHOLD_MAX) / 2.0;
            RxLowThreshold_dBm = (AbstractSweeper.RX_LOW_THRESHOLD_MIN + AbstractSweeper.RX_LOW_THRESHOLD_MAX) / 2.0;
        }


        #region Sweep
        /// <summary>
        /// The range swept by the last setup, with its step.
        /// </summary>
        public Range SweepRange_kHz { get; private set; }

        /// <summary>
        /// Rx switching thresholds given to the receiving units.
        /// </summary>
        public double RxHighThreshold_dBm { get; set; }

        public double RxLowThreshold_dBm { get; set; }

        public abstract Guid SyncGUID { get; set; }

        public abstract IObservable<TransometerResult> Sweep(CancellationToken cancellationToken);

        public abstract void RFSyncVerify(AbstractIVA slave, double freq_kHz, byte iterations, int delay_ms, out uint sendTicks, out uint receiveTicks, ushort threshold);


        /// <summary>
        /// This unit transmits and rxIVAs receive. numPoints of 0 means the range's own step spaces
        /// the points; otherwise the step is derived from the point count. sweepSpeed_ms is the
        /// time spent on each point. Continuous sweeps until cancelled, otherwise sweeps once.
        /// </summary>
        public void SetupMeasurementSweep(bool continuous, Range range_kHz, List<AbstractIVA> rxIVAs, byte sweepSpeed_ms, int numPoints = 0)
        {
            Range sweepRange_kHz;
            if (numPoints == 0)
            {
                if (range_kHz.Step == 0)
                {
                    throw new ArgumentException("Either Number of points or range step must be specified.");
                }
                sweepRange_kHz = new Range(range_kHz);
            }
            else if (numPoints == 1)
            {
                sweepRange_kHz = new Range((range_kHz.Start + range_kHz.End) / 2, (range_kHz.Start + range_kHz.End) / 2);
            }
            else
            {
                sweepRange_kHz = new Range(range_kHz.Start, range_kHz.End, range_kHz.Span / (numPoints - 1));
            }

            m_continuous = continuous;
            m_rxIVAs = new List<AbstractIVA>(rxIVAs);
            m_sweepSpeed_ms = sweepSpeed_ms;
            SweepRange_kHz = sweepRange_kHz;
        }
        #endregion


        #region Sweep logs
        /// <summary>
        /// Starts the log of one transmitter-receiver pair under IVAResources.LOG_PATH; does nothing
        /// when no log path is set. Failures are only logged and the sweep runs without a file.
        /// </summary>
        protected void OpenSweepLog(string sweepID)
        {
            if (String.IsNullOrWhiteSpace(IVAResources.LOG_PATH))
            {
                return;
            }

            try
            {
                CloseSweepLog(sweepID);

                string fileName = Path.Combine(IVAResources.LOG_PATH, "Transometer-" + sweepID + ".log");
                Directory.CreateDirectory(Path.GetDirectoryName(fileName));

                Logger logger = new Logger(new StreamWriter(fileName), true);
                logger.Log("Transometer Sweep Log");
                logger.Log("Date: " + DateTime.Now.ToString());
                logger.Log(string.Join("\t", "Freq (kHz)", "Raw", "Power (dBm)", "FwdPwr_dBm"));
                m_loggers[sweepID] = logger;
            }
            catch (Exception ex)
            {
                Log("OpenSweepLog: " + ex.ToString());
            }
        }


        protected void LogMeasurement(string sweepID, double freq_kHz, double rawADCValue, double power_dBm, double? fwdPower_dBm)
        {
            Logger logger;
            if (!m_loggers.TryGetValue(sweepID, out logger))
            {
                return;
            }

            try
            {
                logger.Log(string.Join("\t", new double[] { freq_kHz, rawADCValue, power_dBm, fwdPower_dBm.HasValue ? fwdPower_dBm.Value : double.NaN }));
            }
            catch (Exception ex)
            {
                Log("LogMeasurement: " + ex.ToString());
            }
        }


        protected void CloseSweepLog(string sweepID)
        {
            Logger logger;
            if (!m_loggers.TryGetValue(sweepID, out logger))
            {
                return;
            }

            m_loggers.Remove(sweepID);
            try
            {
                logger.Stream.Close();
            }
            catch (Exception ex)
            {
                Log("CloseSweepLog: " + ex.ToString());
            }
        }


        protected void Log(string message)
        {
            Console.WriteLine("[{0}] {1}", GetType().Name, message);
        }
        #endregion


        #region Clock sync
        /// <summary>
        /// Raised when Synced goes from true to false, so that running transmission measurements
        /// can sync again.
        /// </summary>
        public static event EventHandler SyncExpired;

        /// <summary>
        /// Whether the connected units' clocks are in step. SyncAsync sets it.
        /// </summary>
        public static bool Synced
        {
            get
            {
                lock (s_lock)
                {
                    return s_synced;
                }
            }
            set
            {
                bool expired;
                lock (s_lock)
                {
                    expired = s_synced && !value;
                    s_synced = value;
                }

                if (expired)
                {
                    SyncExpired?.Invoke(null, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Sets the units' clocks together: units on USB to the PC's clock, units on Bluetooth to
        /// the piconet clock. A failed try is repeated, up to attempts tries in all, and the last
        /// failure is thrown. Synced is set once every unit is synced.
        /// </summary>
        public static async Task SyncAsync(List<AbstractIVA> ivas, CancellationToken cancellationToken, int attempts)
        {
            List<AbstractIVA> usbIVAs = ivas.Where(iva => iva.ConnType == ConnectionType.USB).ToList();
            List<AbstractIVA> bluetoothIVAs = ivas.Where(iva => iva.ConnType == ConnectionType.Bluetooth).ToList();

            for (int attempt = 1; ; attempt++)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    throw new TaskCanceledException();
                }

                try
                {
                    if (usbIVAs.Count > 0)
                    {
                        await Transometer.USBSyncAsync(usbIVAs);
                    }
                    await Task.WhenAll(bluetoothIVAs.Select(iva => Task.Run(() => iva.BluetoothSync())));
                    break;
                }
                catch (Exception ex) when (attempt < attempts)
                {
                    Console.WriteLine("[AbstractTransometer] Sync attempt {0} failed: {1}", attempt, ex.Message);
                }
            }

            Synced = true;
        }

        /// <summary>
        /// Measures how far the first unit's clock is ahead of the second's, in ms. Each unit's
        /// timer is read numPoints times against one PC stopwatch, each reading taken to fall half
        /// way through its call, and the two offsets from the PC are averaged.
        /// </summary>
        public static Task<double> VerifySyncAsync(List<AbstractIVA> ivas, int numPoints)
        {
            return Task.Run(() =>
            {
                Stopwatch pcTimer = Stopwatch.StartNew();
                double[] offsets_ms = new double[2];

                for (int i = 0; i < numPoints; i++)
                {
                    for (int n = 0; n < offsets_ms.Length; n++)
                    {
                        double before_ms = pcTimer.Elapsed.TotalMilliseconds;
                        double unit_ms = ivas[n].GetTimerCount() / TICKS_PER_MS;
                        double after_ms = pcTimer.Elapsed.TotalMilliseconds;

                        offsets_ms[n] += unit_ms - (before_ms + after_ms) / 2;
                    }
                }

                return (offsets_ms[0] - offsets_ms[1]) / numPoints;
            });
        }
        #endregion


        #region Drift compensation
        public static bool DriftCompensating
        {
            get
            {
                lock (s_lock)
                {
                    return s_driftTask != null;
                }
            }
        }

        /// <summary>
        /// Stops any running drift compensation and, when enable is set and two or more units are
        /// given, starts it for those units. The first unit is the reference: every other unit's
        /// timer is moved on by the drift stored in its transometer calibration for the reference
        /// unit, in ms per minute since compensation started. With restart false the start time
        /// and the corrections made so far are kept, so the time it was off is caught up.
        /// </summary>
        public static async Task SetDriftCompensation(bool enable, List<AbstractIVA> ivas = null, bool restart = true)
        {
            CancellationTokenSource cancellation;
            Task task;
            lock (s_lock)
            {
                cancellation = s_driftCancellation;
                task = s_driftTask;
                s_driftCancellation = null;
                s_driftTask = null;
            }

            if (cancellation != null)
            {
                cancellation.Cancel();
                await task;
            }

            if (!enable || ivas == null || ivas.Count < 2)
            {
                return;
            }

            lock (s_lock)
            {
                if (restart || s_driftApplied_ms == null)
                {
                    s_driftStart = DateTime.UtcNow;
                    s_driftApplied_ms = new Dictionary<string, double>();
                }

                s_driftCancellation = new CancellationTokenSource();
                s_driftTask = CompensateDriftAsync(new List<AbstractIVA>(ivas), s_driftCancellation.Token);
            }
        }

        private static async Task CompensateDriftAsync(List<AbstractIVA> ivas, CancellationToken cancellationToken)
        {
            AbstractIVA reference = ivas[0];

            while (!cancellationToken.IsCancellationRequested)
            {
                double minutes = (DateTime.UtcNow - s_driftStart).TotalMinutes;

                foreach (AbstractIVA iva in ivas.Skip(1))
                {
                    TransometerData calibration = iva.Calibration.Transometer;
                    if (!iva.IsConnected || !calibration.ReceiverList.Contains(reference.Identifier))
                    {
                        continue;
                    }

                    double applied_ms;
                    s_driftApplied_ms.TryGetValue(iva.Identifier, out applied_ms);
                    double due_ms = calibration.GetOrAddReceiver(reference.Identifier).Drift_ms_min * minutes;
                    int ticks = (int)Math.Round((due_ms - applied_ms) * TICKS_PER_MS);
                    if (ticks == 0)
                    {
                        continue;
                    }

                    try
                    {
                        iva.SyncAdjustTimer(ticks);
                        s_driftApplied_ms[iva.Identifier] = applied_ms + ticks / TICKS_PER_MS;
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("[AbstractTransometer] Drift compensation of {0} failed: {1}", iva.Identifier, ex.Message);
                    }
                }

                try
                {
                    await Task.Delay(DRIFT_INTERVAL_ms, cancellationToken);
                }
                catch (TaskCanceledException)
                {
                }
            }
        }
        #endregion


        #region TransometerResult Subclass
        /// <summary>
        /// One block of a receiving unit's sweep. Keys are frequencies in kHz.
        /// </summary>
        public class TransometerResult
        {
            internal TransometerResult(string identifier,
                                       double time_s,
                                       uint sweepIteration,
                                       Range sweepRange_kHz,
                                       bool complete,
                                       SortedList<double, double> results,
                                       SortedList<double, double> calibratedResults)
            {
                Identifier = identifier;
                Time_s = time_s;
                SweepIteration = sweepIteration;
                // Copies the range, so a later setup does not alter this result.
                SweepRange_kHz = new Range(sweepRange_kHz);
                Complete = complete;
                Results = results;
                CalibratedResults = calibratedResults;
            }

            /// <summary>
            /// The receiving unit.
            /// </summary>
            public string Identifier { get; private set; }

            public double Time_s { get; private set; }

            public uint SweepIteration { get; private set; }

            public Range SweepRange_kHz { get; private set; }

            public bool Complete { get; private set; }

            /// <summary>
            /// Raw ADC readings.
            /// </summary>
            public SortedList<double, double> Results { get; private set; }

            /// <summary>
            /// Path loss in dB: received power less forward power, less the pair's normalisation
            /// where it is calibrated.
            /// </summary>
            public SortedList<double, double> CalibratedResults { get; private set; }
        }
        #endregion
    }
}
