/*
 * Runs a two-device transometer calibration and reports it through events. CalibrateAsync drives
 * the sequence: it syncs the device clocks until a verified clock error is within bounds, runs
 * filter alignment, then does two normalisation sweeps (IVA0 to IVA1, then back). It then measures
 * clock drift over the run, stores opposite-signed drift values in each device's receiver record,
 * and writes both calibration files. NormalisationSweepAsync fills one receiver record with swept
 * points and restores the previous points if anything fails. FireProgress maps each stage's
 * fraction into the band between m_totalProgress_pc and m_nextProgress_pc, so both fields are set
 * before each stage reports.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Reactive.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Subjects;
using System.Threading;
using Mirotix.Platform;
using Mirotix.Platform.ProtoMan;

namespace Gardezo.IVACore
{
    /// <summary>
    /// Wraps the full normalisation sequence, running the necessary number of
    /// transometer devices in order to calibrate the device pairs.
    /// Raises events used to report progress.
    /// </summary>
    public class TransometerCalibrator
    {
        private const byte SweepSpeed_ms = 15;
        private TransometerCalState m_state;
        /// <summary>
        /// Start of the overall percentage band for the current stage; FireProgress adds the
        /// stage's own progress on top of it.
        /// </summary>
        private int m_totalProgress_pc;
        /// <summary>
        /// End of the current stage's band; together with m_totalProgress_pc it sets how much of
        /// 0–100 one stage covers.
        /// </summary>
        private int m_nextProgress_pc;

        public event EventHandler<EventArgs<TransometerCalState>> StateChanged;
        public event EventHandler<ProgressEventArgs> Progress;
        public event EventHandler<ExceptionEventArgs> Error;


        public AbstractIVA IVA0 { get; set; }
        public AbstractIVA IVA1 { get; set; }


        /// <summary>
        /// Indicates whether calibration can be performed.
        /// </summary>
        /// <returns>
        /// Returns true if both devices are assigned.
        /// Otherwise returns false.
        /// </returns>
        public bool CanCalibrate
        {
            get { return (IVA0 != null) && (IVA1 != null); }
        }


        public static string GetFileName(AbstractIVA iva)
        {
            // Builds a per-device path in the calibration folder from the device identifier, so
            // each device of the pair writes its own file.
            return System.IO.Path.Combine(IVAResources.CALIBRATION_PATH, iva.Identifier + ".ktc");
        }


        /// <summary>
        /// tx runs the sweep with rx as its only receiver, and the results go into tx's receiver
        /// record keyed by rx's identifier. Running it twice with the roles swapped fills both
        /// directions of the pair.
        /// </summary>
        public async Task NormalisationSweepAsync(AbstractIVA tx, AbstractIVA rx, CancellationToken cancellationToken)
        {
            var txrec = tx.Calibration.Transometer.GetOrAddReceiver(rx.Identifier);
            var oldPoints = txrec.Points;
            try
            {
                // Any existing points are cleared and the record revalidated before sweeping; the
                // saved list is put back in the catch block if the sweep fails.
                if (oldPoints.Count > 0)
                {
                    txrec.Points = new SortedList<double, double>();
                    txrec.Validate();
                }

                var range = tx.Configuration.Transometer.CalRange_kHz;
                tx.Transometer.SetupMeasurementSweep(false, range, new List<AbstractIVA>() { rx }, SweepSpeed_ms);

                // Points are keyed by sweep position; if a key repeats across batches, the later
                // value overwrites the earlier one.
                var points = new SortedList<double, double>();
                // DefaultIfEmpty keeps the await from throwing when the sweep observable completes
                // without producing any element.
                await tx.Transometer.Sweep(cancellationToken).Do(e =>
                {
                    if (e.CalibratedResults.Count > 0)
                    {
                        foreach (var p in e.CalibratedResults)
                        {
                            points[p.Key] = p.Value;
                        }
                        // Progress for this batch comes from its last key, placed within the sweep
                        // range's start and end.
                        FireProgress(
                                new ProgressEventArgs(
                                    e.CalibratedResults.Keys.Last(),
                                    e.SweepRange_kHz.Start,
                                    e.SweepRange_kHz.End, ""));
                    }
                }).DefaultIfEmpty();

                // Date and temperatures are stored only after a complete sweep. A temperature with
                // no value makes .Value throw, which lands in the catch and restores the old
                // points.
                txrec.CalDate = DateTime.UtcNow;   // Record as UTC
                txrec.TxCalTemperature = tx.Info.ReceiverTemp_C.Value;
                txrec.RxCalTemperature = rx.Info.ReceiverTemp_C.Value;
                txrec.Points = points;
                txrec.Validate();
            }
            catch (Exception x)
            {
                txrec.Points = oldPoints;
                txrec.Validate();
                throw x;
            }
        }


        /// <summary>
        /// Run the normalisation sweep sequence
        /// </summary>
        public async Task CalibrateAsync(CancellationToken cancellationToken)
        {
            try
            {
                // Marks the start of the drift interval and moves forward to each successful
                // verify, so the final drift rate is measured from the last good sync check.
                DateTime verifyEnd = DateTime.Now;

                //
                // zero drift bias to start NB if this is done after sync the next sync test will fail
                // because the system will straightn out the clock not including the drift
                //
                await AbstractTransometer.SetDriftCompensation(false);

                // Initial clock-sync error when Cal sequence begins
                double clockErrorStart = -1;
                // Keeps the latest verify failure so it can be rethrown if all three attempts
                // fail.
                Exception syncException = null;
                var ivas = new List<AbstractIVA>();
                ivas.Add(IVA0);
                ivas.Add(IVA1);
                // Repeat this block up to 3 times, until the devices are syncronised
                for (int i = 0; i < 3; i++)
                {
                    // Sync is skipped when already synced. Otherwise devices are grouped by
                    // connection type, and each group is synced only if it has at least two
                    // connected devices.
                    if (!AbstractTransometer.Synced)
                    {
                        State = TransometerCalState.Syncing;
                        m_totalProgress_pc = 0;
                        m_nextProgress_pc = 5;
                        FireProgress(new ProgressEventArgs(0, 1, ""));

                        var devices = IVAManager.Devices.Where((iva) => { return iva.IsConnected && (iva.ConnType == ConnectionType.Bluetooth); }).ToList();
                        if (devices.Count > 1)
                            await AbstractTransometer.SyncAsync(devices, cancellationToken, 10);
                        devices = IVAManager.Devices.Where((iva) => { return iva.IsConnected && (iva.ConnType == ConnectionType.USB); }).ToList();
                        if (devices.Count > 1)
                            await AbstractTransometer.SyncAsync(devices, cancellationToken, 10);
                        devices = IVAManager.Devices.Where((iva) => { return iva.IsConnected && (iva.ConnType == ConnectionType.Simulation); }).ToList();
                        if (devices.Count > 1)
                            await AbstractTransometer.SyncAsync(devices, cancellationToken, 10);
                    }

                    // Verification is the 5–10% band and runs on every attempt, even when no sync
                    // was done.
                    State = TransometerCalState.VerifyingSync;
                    m_totalProgress_pc = 5;
                    m_nextProgress_pc = 10;
                    FireProgress(new ProgressEventArgs(0, 1, ""));
                    try
                    {
                        // clockError is the timeClockError variable in Ctr and Rcv FW
                        var clockError = await AbstractTransometer.VerifySyncAsync(ivas, 1600);
                        verifyEnd = DateTime.Now;
                        clockErrorStart = clockError;
                        // An error above 2 in magnitude counts as unsynced, for example 2.5 or -3,
                        // and forces another attempt; 1.9 passes and ends the loop.
                        if (Math.Abs(clockErrorStart) > 2)
                        {
                            AbstractTransometer.Synced = false;
                        }
                    }
                    catch (Exception x)
                    {
                        syncException = x;
                        AbstractTransometer.Synced = false;
                    }
                    // Cancellation is checked once per attempt, after the verify step.
                    if (cancellationToken.IsCancellationRequested)
                        throw new TaskCanceledException();
                    if (AbstractTransometer.Synced)
                        break;
                }
                // After three failed attempts, the last verify exception is preferred over the
                // generic clock-error message.
                if (AbstractTransometer.Synced == false)
                {
                    if (syncException != null)
                        throw syncException;
                    else
                        throw new IVAException(String.Format("Clock sync failed. Clock error is {0} ms.", clockErrorStart));
                }
                //
                // The IVA0 transometer is common to both sweeps. As such, the drift calibration between
                // drifts is more accurate, since it covers the entire process.
                //
                State = TransometerCalState.Calibrating;
                // Filter alignment takes the 10–20% band; no progress is fired until it completes.
                m_totalProgress_pc = 10;
                m_nextProgress_pc = 20;

                //
                // Run filter optimisation routine
                //
                await new FilterAlignment(IVA0, IVA1).Start(IVA0.Configuration.Reflectometer.ADC, null, cancellationToken).DefaultIfEmpty();
                if (cancellationToken.IsCancellationRequested)
                {
                    throw new TaskCanceledException();
                }
                // Each sweep takes its own band: the first is 20–55%, the second 55–90%, and the
                // final sync check and drift step 90–99%.
                m_totalProgress_pc = m_nextProgress_pc;
                m_nextProgress_pc = 55;
                FireProgress(new ProgressEventArgs(0, 1, ""));
                //
                // Run normalisation sweeps
                //
                await NormalisationSweepAsync(IVA0, IVA1, cancellationToken);

                if (cancellationToken.IsCancellationRequested)
                    throw new TaskCanceledException();
                m_totalProgress_pc = m_nextProgress_pc;
                m_nextProgress_pc = 90;
                FireProgress(new ProgressEventArgs(0, 1, ""));
                await NormalisationSweepAsync(IVA1, IVA0, cancellationToken);

                if (cancellationToken.IsCancellationRequested)
                    throw new TaskCanceledException();
                m_totalProgress_pc = m_nextProgress_pc;
                m_nextProgress_pc = 99;
                FireProgress(new ProgressEventArgs(0, 1, ""));
                //
                // Verify sync before applying drift correction. The number of points used for the
                // measurement should match the number of points used for the pre-calibration
                // measurement, to ensure that the frequency drift correction doesn't result in
                // clock drift.
                //
                var timeClockError = await AbstractTransometer.VerifySyncAsync(ivas, 1600);
                //
                // Check drift correction
                //
                var timeClockErrorDiff = timeClockError - clockErrorStart;
                // Elapsed minutes since the last successful verify. For example, an error going
                // from 0.5 to 1.7 over 12 minutes gives a diff of 1.2 and a driftDiff of 0.1 per
                // minute.
                var dtm = (new TimeSpan(DateTime.Now.Ticks - verifyEnd.Ticks).TotalMinutes);
                var driftDiff = (float)(timeClockErrorDiff / dtm);
                Console.WriteLine("{0}, {1}, {2}ms/min", timeClockErrorDiff, dtm, driftDiff);
                //
                // Update the drift compenstation calibration and apply
                //
                IVA0.Calibration.Transometer.GetOrAddReceiver(IVA1.Identifier).Drift_ms_min = -driftDiff;
                IVA1.Calibration.Transometer.GetOrAddReceiver(IVA0.Identifier).Drift_ms_min = driftDiff;
                //
                // Synchronise again to account for (and produce visual warning of) errors introduced by drift correction
                //
                IVA0.SyncAdjustTimer((int)Math.Round(-timeClockError * 10));
                // Compensation is switched back on for every connected device, not only this pair.
                await AbstractTransometer.SetDriftCompensation(true, IVAManager.Devices.Where((iva) => { return iva.IsConnected; }).ToList());
                //
                // Finish up
                //
                m_totalProgress_pc = m_nextProgress_pc;
                m_nextProgress_pc = 100;
                FireProgress(new ProgressEventArgs(0, 1, ""));
                //
                // Write calibration data
                //
                IVA0.Calibration.Transometer.Write(GetFileName(IVA0));
                IVA1.Calibration.Transometer.Write(GetFileName(IVA1));
                m_totalProgress_pc = 100;
                FireProgress(new ProgressEventArgs(0, 1, ""));
            }
            catch (TaskCanceledException)
            {
                m_totalProgress_pc = 0;
            }
            catch (Exception ex)
            {
                // Failures are not rethrown, so callers learn of them only through the Error
                // event; the returned task still completes normally.
                FireError(new ExceptionEventArgs(ex));
            }
            finally
            {
                // Runs on success, cancellation and error alike, so listeners always see Stopped
                // and a final progress report.
                State = TransometerCalState.Stopped;
                FireProgress(new ProgressEventArgs(0, 1, ""));
            }
        }


        public TransometerCalState State
        {
            get { return m_state; }
            private set
            {
                // StateChanged fires only on an actual change, so setting the same state twice
                // raises one event.
                if (value != m_state)
                {
                    m_state = value;
                    StateChanged?.Invoke(this, new EventArgs<TransometerCalState>(m_state));
                }
            }
        }


        private void FireProgress(ProgressEventArgs e)
        {
            // The stage band is scaled by the incoming percentage. With total 20 and next 55, dpc
            // is 0.35, and a Percentage of 50 reports 20 + 17.5 = 37.5.
            double dpc = m_nextProgress_pc - m_totalProgress_pc;
            dpc /= 100;
            double pc = m_totalProgress_pc + e.Percentage * dpc;
            // The current state name is sent as the progress text on a fixed 0–100 scale.
            Progress?.Invoke(this, new ProgressEventArgs(pc, 100, State.ToString()));
        }


        private void FireError(ExceptionEventArgs e)
        {
            Error?.Invoke(this, e);
        }
    }
}
