/*
 * Holds the sweep settings shared by concrete sweepers and exposes a running sweep as an
 * observable of SweepData chunks. The SetupSweep overloads funnel into one method. It rounds each
 * range step up to the IVA's minimum step, clamps the receive-switching thresholds and then calls
 * the subclass's ConfigureSweep. Sweep wraps the subclass's task-based sweep in an observable that
 * runs on the thread pool. FindCurrentRange lets subclasses map incoming data back to one of the
 * configured ranges.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Threading;

using Mirotix.Platform;
using Range = Mirotix.Platform.Range;
using Gardezo.IVACommon;

namespace Gardezo.IVACore
{
    #region AbstractSweeper
    public abstract class AbstractSweeper
    {
        #region Constructor
        public AbstractSweeper(AbstractIVA iva)
        {
            m_iva = iva;
        }
        #endregion


        protected AbstractIVA m_iva;


        #region Properties


        public Dictionary<SynthType, SynthOperation> SynthOperations
        {
            get; private set;
        }
        

        public List<Range> SweepRanges_kHz
        {
            get; private set;
        }


        public uint NumberSweeps
        {
            get; private set;
        }


        public Range CurrentRange_kHz
        {
            get;
            protected set;
        }


        public bool RxSwitchingEnabled
        {
            get; private set;
        }


        public double RxHighThreshold_dBm
        {
            get; private set;
        }


        public double RxLowThreshold_dBm
        {
            get; private set;
        }


        /// <summary>
        /// Minimum gap in dB the low threshold is forced to keep above the high threshold.
        /// </summary>
        public static readonly int RX_THRESHOLD_MAX_HYSTERESIS = 3;

        public static readonly int RX_LOW_THRESHOLD_MIN = -45;
        public static readonly int RX_LOW_THRESHOLD_MAX = -35;

        public static readonly int RX_HIGH_THRESHOLD_MIN = -50;
        public static readonly int RX_HIGH_THRESHOLD_MAX = -40;
        #endregion

        
        #region Public Methods
        public void SetupSweep(InstrumentState state, 
                               Dictionary<SynthType, SynthOperation> synthOperations, 
                               List<Range> sweepRanges_kHz, 
                               uint numPoints,
                               uint numberSweeps,
                               LOInjectionSide injectionSide,
                               double fixed_kHz = 0)
        {
            SetupSweep(state, synthOperations, sweepRanges_kHz, numPoints, numberSweeps, injectionSide, false, 0, 0, fixed_kHz);
        }


        /// <summary>
        /// Turns a point count into a step per range. Fewer than 1 point counts as 1, which
        /// collapses the range to its midpoint with step 0. For example, 1000 to 2000 kHz with 1
        /// point becomes 1500 to 1500. Otherwise the step is the span over numPoints minus 1, so a
        /// 1000 kHz span with 11 points gives 100 kHz before the rounding done by the next
        /// overload.
        /// </summary>
        public void SetupSweep(InstrumentState state, 
                               Dictionary<SynthType, SynthOperation> synthOperations, 
                               List<Range> sweepRanges_kHz, 
                               uint numPoints,
                               uint numberSweeps,
                               LOInjectionSide injectionSide,
                               bool rxSwithcingEnabled, 
                               double rxHighThreshold_dBm,
                               double rxLowThreshold_dBm,
                               double fixed_kHz = 0)
        {
            List<Range> ranges = new List<Range>();
            foreach (Range range in sweepRanges_kHz)
            {
                if (numPoints < 1)
                {
                    numPoints = 1;
                }

                Range lrange = 1 == numPoints ? new Range((range.Start + range.End) / 2, (range.Start + range.End) / 2) : new Range(range);

                lrange.Step = 1 == numPoints ? 0 : lrange.Span / (numPoints - 1);

                ranges.Add(lrange);
            }

            SetupSweep(state, synthOperations, ranges, numberSweeps, injectionSide, rxSwithcingEnabled, rxHighThreshold_dBm, rxLowThreshold_dBm, fixed_kHz);
        }


        public void SetupSweep(InstrumentState state,
                               Dictionary<SynthType, SynthOperation> synthOperations,
                               List<Range> sweepRanges_kHz,
                               uint numberSweeps,
                               LOInjectionSide injectionSide,
                               double fixed_kHz = 0)
        {
            SetupSweep(state, synthOperations, sweepRanges_kHz, numberSweeps, injectionSide, false, 0, 0, fixed_kHz);
        }


        /// <summary>
        /// Rounds each step up to a whole multiple of the minimum step size. For example, a 150 kHz
        /// step with a 100 kHz minimum gives ceil(1.5) × 100 = 200 kHz. Receive switching is kept
        /// only in the two receive states. The high threshold is clamped to −50…−40 dBm and the low
        /// to −45…−35 dBm. If low minus high is under 3, low becomes high + 3. For example, high
        /// −40 and low −45 yields low −37, which never leaves the low range. ConfigureSweep runs
        /// last, so the subclass sees the final values.
        /// </summary>
        public void SetupSweep(InstrumentState state,
                               Dictionary<SynthType, SynthOperation> synthOperations,
                               List<Range> sweepRanges_kHz,
                               uint numberSweeps,
                               LOInjectionSide injectionSide,
                               bool rxSwithcingEnabled,
                               double rxHighThreshold_dBm,
                               double rxLowThreshold_dBm,
                               double fixed_kHz = 0)
        {
            this.SynthOperations = synthOperations;

            // Scale measurement ranges to multiple of minimum step size.
            List<Range> ranges = new List<Range>();
            foreach (Range range in sweepRanges_kHz)
            {
                Range lrange = new Range(range);
                lrange.Step = Math.Ceiling(range.Step / this.m_iva.MinimumStepSize_kHz) * this.m_iva.MinimumStepSize_kHz;

                ranges.Add(lrange);
            }
            this.SweepRanges_kHz = ranges;

            this.NumberSweeps = numberSweeps;

            this.RxSwitchingEnabled = (state == InstrumentState.ReceiveLow || state == InstrumentState.ReceiveHigh) ? rxSwithcingEnabled : false;
            this.RxHighThreshold_dBm = (rxHighThreshold_dBm < RX_HIGH_THRESHOLD_MIN) ? RX_HIGH_THRESHOLD_MIN : (rxHighThreshold_dBm > RX_HIGH_THRESHOLD_MAX) ? RX_HIGH_THRESHOLD_MAX : rxHighThreshold_dBm;
            this.RxLowThreshold_dBm = (rxLowThreshold_dBm < RX_LOW_THRESHOLD_MIN) ? RX_LOW_THRESHOLD_MIN : (rxLowThreshold_dBm > RX_LOW_THRESHOLD_MAX) ? RX_LOW_THRESHOLD_MAX : rxLowThreshold_dBm;
            if (this.RxLowThreshold_dBm - this.RxHighThreshold_dBm < RX_THRESHOLD_MAX_HYSTERESIS)
            {
                this.RxLowThreshold_dBm = this.RxHighThreshold_dBm + RX_THRESHOLD_MAX_HYSTERESIS;
            }

            ConfigureSweep(state, injectionSide, fixed_kHz);
        }
        #endregion


        protected abstract void ConfigureSweep(InstrumentState state,
                                               LOInjectionSide injectionSide,
                                               double fixed_kHz);


        #region Observer Sweep Methods
        /// <summary>
        /// The sweep starts on the thread pool when an observer subscribes, and the subscription
        /// returns at once. Cancellation that surfaces as TaskCanceledException ends the stream
        /// with OnCompleted. Any other exception is sent as OnError, and the early return keeps
        /// OnCompleted from following it.
        /// </summary>
        public IObservable<SweepData> Sweep(CancellationToken cancellationToken, MeasurementMode mode)
        {
            return Observable.Create<SweepData>
                (
                (obs) =>
                {
                    Task.Run(
                        async () =>
                        {
                            try
                            {
                                await Sweep(obs, cancellationToken, mode);
                            }
                            catch (TaskCanceledException)
                            {
                            }
                            catch (Exception ex)
                            {
                                obs.OnError(ex);
                                return;
                            }

                            obs.OnCompleted();
                        }
                        );
                    
                    return Disposable.Empty;
                }
                );
        }


        protected abstract Task Sweep(IObserver<SweepData> obs, CancellationToken cancellationToken, MeasurementMode mode);
        #endregion


        public abstract uint SetupTransometerTx(ushort startOffset_ms, byte pointDelay_ms);


        public abstract void SetupTransometerRx(uint start_ticks, ushort startOffset_ms, byte pointDelay_ms, float ifFilterOffset_kHz);


        #region Protected methods
        /// <summary>
        /// Uses the last frequency of the chunk. The cached range is kept while it still contains
        /// that frequency. Otherwise the configured ranges are scanned in order and the first one
        /// containing it wins. If none matches, the previous value, possibly null, is returned
        /// unchanged. An empty frequency list makes Last throw.
        /// </summary>
        protected Range FindCurrentRange(SweepData data)
        {
            double currentFreq_kHz = data.Frequencies_kHz.Last();
            if (this.CurrentRange_kHz == null || !this.CurrentRange_kHz.Contains(currentFreq_kHz))
            {
                foreach (Range range in this.SweepRanges_kHz)
                {
                    if (range.Contains(currentFreq_kHz))
                    {
                        this.CurrentRange_kHz = range;
                        break;
                    }
                }
            }

            return this.CurrentRange_kHz;
        }


        protected void Log(string message, params object[] args)
        {
            Console.WriteLine(string.Format("[{0}] {1}", GetType().Name, message), args);
        }
        #endregion
    }
    #endregion
}
