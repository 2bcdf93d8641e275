/*
 * Coordinates a transmit/receive measurement between one transmitting instrument and several
 * receiving instruments. Sweep resets the per-sweep fields, configures every unit and merges their
 * streams of SweepData chunks. Each chunk then goes through Process, which queues transmitter and
 * receiver chunks apart and takes forward power from the transmitter chunks. Once the transmitter
 * has covered a receiver chunk's frequencies in the same sweep iteration, Process subtracts that
 * forward power from the chunk and hands it to FireResult for receiver calibration and emission.
 * RFSyncVerify/RFSync align instruments through an RF handshake, and USBSyncAsync steers each
 * device timer toward a shared PC stopwatch.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Mirotix.Platform;
using Range = Mirotix.Platform.Range;

using Gardezo.FTDISharp;
using Gardezo.IVACommon;
using System.Threading.Tasks;
using System.Reactive.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Subjects;
using System.Reactive;

namespace Gardezo.IVACore
{
    /// <summary>
    /// Transometer
    /// </summary>
    public class Transometer : AbstractTransometer
    {
        /// <summary>
        /// Iteration whose data is being processed; it starts at 0 and moves on only when every
        /// receiver queue's head belongs to the next iteration.
        /// </summary>
        private uint m_sweepIteration;
        /// <summary>
        /// Transmitter frequencies handled in the current iteration; a receiver chunk waits until
        /// all of its frequencies are in this list.
        /// </summary>
        private List<double> m_txFrequenciesProcessed;
        /// <summary>
        /// Out-of-sync flag of the transmitter chunk that covered each frequency; it is OR'd into
        /// receiver chunks at the same frequency.
        /// </summary>
        private Dictionary<double, bool> m_txDataOutOfSync;
        /// <summary>
        /// Forward power in dBm per transmitter frequency; it gets no entries when the factory data
        /// has no forward-power calibration.
        /// </summary>
        private Dictionary<double, double?> m_forwardPower;
        /// <summary>
        /// Pending receiver chunks keyed by receiver identifier; a queue is created when that
        /// receiver's first chunk arrives.
        /// </summary>
        private Dictionary<string, Queue<SweepData>> m_rxDataQueue;
        /// <summary>
        /// Pending transmitter chunks in arrival order.
        /// </summary>
        private Queue<SweepData> m_txDataQueue;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="iva"></param>
        public Transometer(AbstractIVA iva)
            : base(iva)
        {
        }

        /// <summary>
        /// Perform a sweep.
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public override IObservable<AbstractTransometer.TransometerResult> Sweep(CancellationToken cancellationToken)
        {
            // Every per-sweep field is replaced here, so each sweep starts at iteration 0 with
            // empty queues; Process needs these fields to be non-null.
            m_sweepIteration = 0;
            m_forwardPower = new Dictionary<double, double?>();
            m_txFrequenciesProcessed = new List<double>();
            m_txDataOutOfSync = new Dictionary<double, bool>();
            m_rxDataQueue = new Dictionary<string, Queue<SweepData>>();
            m_txDataQueue = new Queue<SweepData>();

            // Setup the Transmitter unit
            m_iva.Sweeper.SetupSweep(
                InstrumentState.Transmit,
                new Dictionary<SynthType, SynthOperation> { { SynthType.TX, SynthOperation.SetupAndTrigger }, { SynthType.RX, SynthOperation.SetupAndTrigger } },
                new List<Range>() { SweepRange_kHz },
                (uint)(m_continuous ? 0 : 1),
                LOInjectionSide.Low,
                0);

            // Setup receivers
            foreach (AbstractIVA slave in m_rxIVAs)
            {
                // Receivers set up only their RX synth and leave the TX synth alone, and they get
                // the same count argument as the transmitter (0 when continuous, otherwise 1).
                slave.Sweeper.SetupSweep(
                InstrumentState.ReceiveHigh,
                new Dictionary<SynthType, SynthOperation> { { SynthType.TX, SynthOperation.DoNothing }, { SynthType.RX, SynthOperation.SetupAndTrigger } },
                new List<Range>() { SweepRange_kHz },
                (uint)(m_continuous ? 0 : 1),
                LOInjectionSide.Low,
                true,
                RxHighThreshold_dBm,
                RxLowThreshold_dBm,
                0);
            }

            // Setup the sweeps
            // Add 600 us per units connected to tx. This accounts for spec flow.
            List<IObservable<SweepData>> sweeps = new List<IObservable<SweepData>>();
            // Dwell grows with the receiver count; for example, 3 receivers give 1700 + 3 * 600 =
            // 3500 us.
            var dwell_us = (ushort)(1700 + m_rxIVAs.Count * 600);
            // The total time returned for the transmitter is passed to each receiver so that they
            // cover the same window.
            var totalTime_ms = m_iva.Sweeper.SetupTransometerTx(dwell_us, m_sweepSpeed_ms);
            sweeps.Add(m_iva.Sweeper.Sweep(cancellationToken, MeasurementMode.Transometer));
            foreach (AbstractIVA receiver in m_rxIVAs)
            {
                // The IF filter offset comes from the transmitter's transometer calibration. An
                // unknown receiver gets a new empty entry with offset 0, which raises
                // ReceiversChanged.
                receiver.Sweeper.SetupTransometerRx(totalTime_ms, dwell_us, m_sweepSpeed_ms, m_iva.Calibration.Transometer.GetOrAddReceiver(receiver.Identifier).IFFilterOffset_kHz);
                
                sweeps.Add(receiver.Sweeper.Sweep(cancellationToken, MeasurementMode.Transometer));
            }

            // Merge interleaves chunks from all units, and ObserveOn moves their handling onto the
            // default scheduler. SelectMany subscribes to Process once per chunk and flattens
            // whatever results it emits.
            return Observable.Merge(sweeps).ObserveOn(Scheduler.Default)
                    .SelectMany(data => Process(data));
        }

        /// <summary>
        /// Transform raw data and process it into results.
        /// </summary>
        /// <param name="data"></param>
        private IObservable<AbstractTransometer.TransometerResult> Process(SweepData data)
        {
            // The body runs at subscription and changes the shared per-sweep fields, so results
            // depend on chunks being handled one at a time.
            return Observable.Create<AbstractTransometer.TransometerResult>(obs =>
            {
                // Sort the incoming data
                if (m_rxIVAs.Any(iva => iva.Identifier == data.Identifier))
                {
                    if (!m_rxDataQueue.ContainsKey(data.Identifier))
                    {
                        m_rxDataQueue[data.Identifier] = new Queue<SweepData>();
                    }

                    m_rxDataQueue[data.Identifier].Enqueue(data);
                }
                else
                {
                    // Any chunk whose identifier is not a receiver's is treated as transmitter
                    // data.
                    m_txDataQueue.Enqueue(data);
                }

                // If all of the receiver data queues have data for the next sweep iteration,
                // move on to that iteration.
                if (m_rxDataQueue.Count > 0 && m_rxDataQueue.Values.All(q => q.Count > 0 && q.Peek().SweepIteration == m_sweepIteration + 1))
                {
                    // The iteration advances only when every receiver that has sent data has a
                    // head chunk from the next iteration. For example, at iteration 2, heads of 3
                    // and 3 move it to 3, while heads of 3 and 2 do not. The reset drops the
                    // previous iteration's forward powers and flags.
                    m_forwardPower = new Dictionary<double, double?>();
                    // All heads equal m_sweepIteration + 1 here, so the first queue gives the new
                    // value.
                    m_sweepIteration = m_rxDataQueue.First().Value.Peek().SweepIteration;
                    m_txFrequenciesProcessed = new List<double>();
                    m_txDataOutOfSync = new Dictionary<double, bool>();
                }

                // Transmitter chunks are drained only while they belong to the current iteration;
                // a chunk from a later iteration stays queued.
                while (m_txDataQueue.Count > 0)
                {
                    // Some receivers are lagging this iteration, so we just want
                    // to stop processing here and resume once those receivers have caught up.
                    if (m_txDataQueue.Peek().SweepIteration != m_sweepIteration)
                    {
                        break;
                    }

                    SweepData txData = m_txDataQueue.Dequeue();

                    // Calibrate with the transmitter's factory calibration to get forward power
                    List<double[]> temps = null;
                    // Temperatures are computed only when forward power is available, and temps[i]
                    // is read below under the same condition, one per frequency index.
                    if (m_iva.Calibration.Factory.ReflectometerData.ForwardPowerAvailable)
                    {
                        temps = txData.CalibrateWithTable(m_iva, m_iva.Calibration.Factory.ReflectometerData.LowTemp, m_iva.Calibration.Factory.ReflectometerData.HighTemp);
                    }

                    for (int i = 0; i < txData.Count; i++)
                    {
                        double txFreq_kHz = txData.Frequencies_kHz[i];
                        LOInjectionSide los = txData.LOInjectionSide[i][(byte)SynthType.TX];

                        // Calibrate forward power to store for calibrating results later
                        if (m_iva.Calibration.Factory.ReflectometerData.ForwardPowerAvailable)
                        {
                            m_forwardPower[txFreq_kHz] = m_iva.Calibration.Factory.ReflectometerData.GetForwardPower_dBm(txFreq_kHz, los, temps[i]);
                        }

                        // Frequencies are recorded even without forward-power data, so receiver
                        // chunks can still get through the gate below.
                        m_txFrequenciesProcessed.Add(txFreq_kHz);
                        // A later chunk with the same frequency in the same iteration overwrites
                        // the flag.
                        m_txDataOutOfSync[txFreq_kHz] = txData.OutOfSync;
                    }
                }

                // Now that all the required forward powers have been calibrated, calibrate the receivers
                // (receivers with multiple filters could have more than one result for each tx frequency)
                foreach (KeyValuePair<string, Queue<SweepData>> p in m_rxDataQueue)
                {
                    // Each receiver queue is drained on its own. Its head stays queued if it is
                    // from another iteration or if the transmitter has not yet processed any of
                    // its frequencies.
                    while (p.Value.Count > 0)
                    {
                        // Some transmitters are lagging this iteration, so we just want
                        // to stop processing here and resume once those transmitters have caught up.
                        if (p.Value.Peek().SweepIteration != m_sweepIteration || !p.Value.Peek().Frequencies_kHz.All(f => m_txFrequenciesProcessed.Contains(f)))
                        {
                            break;
                        }

                        SweepData rxData = p.Value.Dequeue();
                        // Queue keys come only from identifiers matched against m_rxIVAs, so a
                        // receiver is found.
                        AbstractIVA rxIVA = m_rxIVAs.First(iva => iva.Identifier == rxData.Identifier);
                        string sweepID = m_iva.Identifier + "-" + rxIVA.Identifier;
                        // Receiver-side calibration uses the temperature reported in the chunk
                        // itself.
                        rxData.Calibrate(rxIVA, rxData.RxTemperature);

                        if (rxData.Powers_dBm.Count > 0)
                        {
                            // Start a new log file if needed
                            if (rxData.Frequencies_kHz[0] == SweepRange_kHz.Start)
                            {
                                // A chunk that begins at the sweep range start opens a new log for
                                // this transmitter-receiver pair.
                                OpenSweepLog(sweepID);
                            }

                            // i indexes RawADCValues and Powers_dBm in step with Frequencies_kHz;
                            // only column 0 of each row is used.
                            int i = 0;
                            foreach (double rxFreq_kHz in rxData.Frequencies_kHz)
                            {
                                if (m_forwardPower.ContainsKey(rxFreq_kHz) && m_forwardPower[rxFreq_kHz].HasValue)
                                {
                                    LogMeasurement(sweepID, rxFreq_kHz, rxData.RawADCValues[i][0], rxData.Powers_dBm[i][0], m_forwardPower[rxFreq_kHz].Value);
                                    // Powers become relative to forward power; for example, -30
                                    // dBm received with 10 dBm forward gives -40 dB. The log gets
                                    // the value before subtraction.
                                    rxData.Powers_dBm[i][0] = rxData.Powers_dBm[i][0] - m_forwardPower[rxFreq_kHz].Value;
                                }
                                else
                                {
                                    LogMeasurement(sweepID, rxFreq_kHz, rxData.RawADCValues[i][0], rxData.Powers_dBm[i][0], null);
                                }
                                // The key exists because the gate above required every frequency
                                // of this chunk to be in m_txFrequenciesProcessed, which is filled
                                // together with this dictionary.
                                rxData.OutOfSync |= m_txDataOutOfSync[rxFreq_kHz];
                                i++;
                            }
                        }

                        // Finish processing
                        if (rxData.Complete)
                        {
                            // A complete chunk closes the log opened at the range start.
                            CloseSweepLog(sweepID);
                        }

                        // Out-of-sync chunks are still logged but produce no result.
                        if (rxData.OutOfSync == false)
                        {
                            FireResult(rxData, obs);
                        }
                    }
                }

                // Completes after handling whatever can be processed now, so a single chunk may
                // yield zero or several results.
                obs.OnCompleted();
                return System.Reactive.Disposables.Disposable.Empty;
            });
        }

        /// <summary>
        /// Builds two frequency-keyed lists for one receiver chunk. Raw ADC values are kept for
        /// every frequency, and dB values only where a power row exists, minus the receiver's
        /// interpolated calibration point when it is calibrated. SortedList.Add throws if a
        /// frequency repeats within the chunk.
        /// </summary>
        private void FireResult(SweepData data, IObserver<AbstractTransometer.TransometerResult> obs)
        {
            SortedList<double, double> linearPowers = new SortedList<double, double>();
            SortedList<double, double> logPowers_dBm = new SortedList<double, double>();

            for (int i = 0; i < data.Frequencies_kHz.Count; i++)
            {
                double freq_kHz = data.Frequencies_kHz[i];
                linearPowers.Add(freq_kHz, data.RawADCValues[i][0]);
                if (data.Powers_dBm.Count > i && data.Powers_dBm[i] != null)
                {
                    double rxPower_dBm = data.Powers_dBm[i][0];

                    // Looked up per frequency; on first use an empty, uncalibrated entry is added.
                    TransometerData.Receiver cal = m_iva.Calibration.Transometer.GetOrAddReceiver(data.Identifier);
                    if (cal.IsValid && cal.Status == CalStatus.Calibrated)
                    {
                        // For example, -40 dB measured and an interpolated point of 2 dB at this
                        // frequency give -42 dB.
                        rxPower_dBm -= cal.GetPoint(freq_kHz);
                    }
                    logPowers_dBm.Add(freq_kHz, rxPower_dBm);
                }
            }

            // The chunk start time is converted from milliseconds to seconds.
            obs.OnNext(new AbstractTransometer.TransometerResult(
                data.Identifier,
                data.SweepDataStart_ms / 1000.0,
                data.SweepIteration,
                SweepRange_kHz,
                data.Complete,
                linearPowers,
                logPowers_dBm));
        }

        public override Guid SyncGUID
        {
            // The GUID round-trips through the device client as a 16-byte array.
            get { return new Guid(m_iva.Client.GetSyncGUID()); }
            set { m_iva.Client.SetSyncGUID(value.ToByteArray()); }
        }

        /// <summary>
        /// Perform RF sync and verification
        /// </summary>
        /// <param name="slave"></param>
        /// <param name="freq_kHz"></param>
        /// <param name="iterations"></param>
        /// <param name="delay_ms"></param>
        /// <param name="sendTicks"></param>
        /// <param name="receiveTicks"></param>
        /// <param name="threshold"></param>
        public override void RFSyncVerify(AbstractIVA slave, double freq_kHz, byte iterations, int delay_ms, out uint sendTicks, out uint receiveTicks, ushort threshold)
        {
            sendTicks = 0;
            receiveTicks = 0;
            // Each round runs a full verified RF sync and adds the receiver's verify count.
            for (int i = 0; i < iterations; i++)
            {
                sendTicks += RFSync(slave, freq_kHz, true, threshold);
                receiveTicks += slave.SyncGetRxVerifyCount();

                Thread.Sleep(delay_ms);
            }

            // Averages use integer division; for example, send ticks of 10, 11 and 11 sum to 32,
            // and 32 / 3 gives 10.
            sendTicks /= iterations;
            receiveTicks /= iterations;
        }

        private uint RFSync(AbstractIVA slave, double freq_kHz, bool verify, ushort threshold)
        {
            // The transmitter starts first. Its send delay is passed to the receiver only when not
            // verifying; in verify mode the receiver gets 0.
            uint sendDelayTicks = m_iva.StartRFSync(SyncRole.Transmitter, freq_kHz, verify, threshold);
            slave.StartRFSync(SyncRole.Receiver, freq_kHz, verify, threshold, verify ? 0 : sendDelayTicks);

            DateTime start = DateTime.Now;
            // Polls every 100 ms for roughly 10 s; any state other than Synced afterwards,
            // including timeout, throws.
            while (slave.TransometerSyncState == TransometerSyncState.Syncing)
            {
                Thread.Sleep(100);
                if (new TimeSpan(DateTime.Now.Ticks - start.Ticks).TotalSeconds > 10)
                {
                    break;
                }
            }

            if (slave.TransometerSyncState != TransometerSyncState.Synced)
            {
                throw new Exception("Sync timeout");
            }

            return sendDelayTicks;
        }

        /// <summary>
        /// Runs one task per device against a single shared reference stopwatch. Each task sets the
        /// device timer, then repeatedly reads and corrects it until three consecutive reads agree
        /// within 0.5 ms or 200 attempts pass. WhenAll surfaces the IVAException of any device that
        /// fails.
        /// </summary>
        internal static async Task USBSyncAsync(List<AbstractIVA> ivas)
        {
            Stopwatch refTimer = Stopwatch.StartNew();
            await Task.WhenAll(ivas.Select(iva =>
                Task.Run(() =>
                {
                    Stopwatch swPC = new Stopwatch();     // Elapsed program time
                    // logFreqInkHz ends up as milliseconds per device tick; for example, if 1000
                    // ticks convert to 500 ms, each tick is 0.5 ms.
                    double logFreqInkHz = iva.Client.TicksToMilliseconds(1000) / 1000.0d;
                    FTUSB usb = FTUSB.CreateBySerialNumber(iva.Identifier);
                    // A minimal USB latency keeps read round-trips short during the loop; 16 is
                    // restored after the loop.
                    usb.SetLatencyTimer(1);

                    int equal = 0;

                    // The initial value is reference milliseconds divided by milliseconds per
                    // tick, which gives device ticks.
                    iva.Client.SyncSetTimer((uint)(1000.0d * refTimer.ElapsedTicks / Stopwatch.Frequency / logFreqInkHz));

                    for (int i = 0; i < 200 && equal < 3; i++)
                    {
                        swPC.Restart();
                        double syncTime_ms = iva.Client.SyncGetTimer() * logFreqInkHz;
                        double refTime_ms = 1000.0d * refTimer.ElapsedTicks / Stopwatch.Frequency;

                        double pcCallTime_ms = 1000.0d * swPC.ElapsedTicks / Stopwatch.Frequency;
                        // The device is assumed to have read its timer halfway through the call; a
                        // 4 ms call adds 2 ms.
                        syncTime_ms += pcCallTime_ms * 0.5;     // Half way through the call.

                        double pcDiff_ms = refTime_ms - syncTime_ms;
                        double pcDiffAbs_ms = Math.Abs(pcDiff_ms);

                        // Readings whose call took 10 ms or more neither correct the timer nor
                        // change the agreement count.
                        if (pcCallTime_ms < 10)                 // Skip if reference call took too long.
                        {
                            if (pcDiffAbs_ms > 0.5)             // OK to go close to the 500us granularity
                            {
                                equal = 0;
                                // Large gaps reset the timer absolutely; smaller ones adjust by
                                // the difference in ticks, so 2 ms at 0.5 ms per tick adjusts by
                                // 4.
                                if (pcDiffAbs_ms > 100)          // Lost a lot of time. Probably woken up
                                {
                                    iva.Client.SyncSetTimer((uint)(refTime_ms / logFreqInkHz));  // Use the PC time
                                }
                                else
                                {
                                    // Fine tune the time.
                                    iva.Client.SyncAdjustTimer((int)(pcDiff_ms / logFreqInkHz));
                                }
                            }
                            else
                            {
                                // Counts consecutive readings within tolerance; any reading beyond
                                // 0.5 ms resets the count.
                                equal++;
                            }
                        }
                        Console.WriteLine("{4}\t{0:0.000}ms\t{1:0.000}ms\t{2:0.000}\t{3:0.000}", refTime_ms, syncTime_ms, pcDiff_ms, pcCallTime_ms, iva.SerialNumber);
                        System.Threading.Thread.Sleep(10);
                    }
                    usb.SetLatencyTimer(16);

                    // Fewer than three means the loop stopped at the 200-attempt limit.
                    if (equal < 3)
                    {
                        throw new IVAException(iva.SerialNumber + " failed USB sync: Maximum attempts exceeded");
                    }
                })));
        }
    }
}
