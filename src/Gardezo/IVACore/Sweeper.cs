/*
 * Drives a hardware sweep through the instrument client. ConfigureSweep turns the kHz ranges and
 * synthesizer operations into protocol values, derives receiver switching thresholds from the
 * factory receive calibration when switching is on, and sends SetupSweep followed by
 * SetupRxSwitching. Sweep then stops polling, starts the measurement and repeatedly waits for
 * DataReady, reads a packet, decodes and calibrates it as SweepData and passes it to the observer,
 * until the device goes Idle, an alarm stops it or the token is cancelled. The pause between
 * status queries is learned from the section durations of earlier iterations.
 */
namespace Gardezo.IVACore
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Gardezo.IVACommon;
    using Mirotix.Platform;

    public class Sweeper : AbstractSweeper
    {
        #region Private Fields

        private InstrumentState m_instrumentState;

        #endregion Private Fields

        #region Public Constructors

        public Sweeper(AbstractIVA iva)
            : base(iva)
        {
        }

        #endregion Public Constructors

        #region Protected Methods

        /// <summary>
        /// Ranges go to the device in Hz and the casts truncate, so 1000.0004 kHz becomes 1000000
        /// Hz.
        /// </summary>
        protected override void ConfigureSweep(InstrumentState state, LOInjectionSide injectionSide, double fixed_kHz = 0)
        {
            this.m_instrumentState = state;

            Gardezo.IVACore.ProtoMan.Range[] ranges = new Gardezo.IVACore.ProtoMan.Range[this.SweepRanges_kHz.Count];

            for (int index = 0; index < this.SweepRanges_kHz.Count; index++)
            {
                ranges[index] = new Gardezo.IVACore.ProtoMan.Range
                {
                    Start = (ulong)(this.SweepRanges_kHz[index].Start * 1e3),
                    Stop = (ulong)(this.SweepRanges_kHz[index].End * 1e3),
                    Step = (uint)(this.SweepRanges_kHz[index].Step * 1e3),
                };
            }

            // Two slots indexed by each operation's key, so keys must be 0 or 1; a slot without an
            // operation keeps its default value.
            Gardezo.IVACore.ProtoMan.SynthOperation[] ops = new Gardezo.IVACore.ProtoMan.SynthOperation[2];
            foreach (var op in this.SynthOperations)
            {
                ops[(int)op.Key] = (Gardezo.IVACore.ProtoMan.SynthOperation)op.Value;
            }

            // Starts at the first range, or null when there are none.
            this.CurrentRange_kHz = this.SweepRanges_kHz.Count > 0 ? this.SweepRanges_kHz[0] :  null;

            // These values and the zero rates are what SetupRxSwitching receives when switching is
            // off.
            var transitionHighStartFrequency = 550e3;
            var transitionHighEndFrequency = 2810e3;
            var transitionLowStartFrequency = 550e3;
            var transitionLowEndFrequency = 2810e3;
            var transitionHighStartPower = 10e3;
            var transitionHighEndPower = 10e3;
            var transitionLowStartPower = 62e3;
            var transitionLowEndPower = 62e3;
            double highPowerRate = 0;
            double lowPowerRate = 0;
            // Needs ReceiveHigh and ReceiveLow entries in the factory calibration. The first and
            // last LowData keys bound each transition, and the threshold at each end goes through
            // BaseCalibration.GetValueFromData, with 0 used when it yields null.
            if (this.RxSwitchingEnabled)
            {
                transitionHighStartFrequency = this.m_iva.Calibration.Factory.RxData[InstrumentState.ReceiveHigh].LowData.Keys.First();
                transitionHighEndFrequency   = this.m_iva.Calibration.Factory.RxData[InstrumentState.ReceiveHigh].LowData.Keys.Last();
                transitionLowStartFrequency  = this.m_iva.Calibration.Factory.RxData[InstrumentState.ReceiveLow].LowData.Keys.First();
                transitionLowEndFrequency    = this.m_iva.Calibration.Factory.RxData[InstrumentState.ReceiveLow].LowData.Keys.Last();

                transitionHighStartPower = BaseCalibration.GetValueFromData(CalPoint.Property.Raw, CalPoint.Property.Power_dBm, this.RxHighThreshold_dBm, transitionHighStartFrequency, this.m_iva.Calibration.Factory.RxData[InstrumentState.ReceiveHigh].LowData ) ?? 0;
                transitionHighEndPower   = BaseCalibration.GetValueFromData(CalPoint.Property.Raw, CalPoint.Property.Power_dBm, this.RxHighThreshold_dBm, transitionHighEndFrequency  , this.m_iva.Calibration.Factory.RxData[InstrumentState.ReceiveHigh].LowData ) ?? 0;
                transitionLowStartPower  = BaseCalibration.GetValueFromData(CalPoint.Property.Raw, CalPoint.Property.Power_dBm, this.RxLowThreshold_dBm,  transitionLowStartFrequency , this.m_iva.Calibration.Factory.RxData[InstrumentState.ReceiveLow ].LowData ) ?? 0;
                transitionLowEndPower    = BaseCalibration.GetValueFromData(CalPoint.Property.Raw, CalPoint.Property.Power_dBm, this.RxLowThreshold_dBm,  transitionLowEndFrequency   , this.m_iva.Calibration.Factory.RxData[InstrumentState.ReceiveLow ].LowData ) ?? 0;

                // Change per 1000 frequency units: ends at 600000 and 2600000 with values 100 and
                // 300 give 200 / 2000 = 0.1.
                highPowerRate = (transitionHighEndPower - transitionHighStartPower) / ((transitionHighEndFrequency - transitionHighStartFrequency) / 1000);
                lowPowerRate = (transitionLowEndPower - transitionLowStartPower) / ((transitionLowEndFrequency - transitionLowStartFrequency) / 1000);

                Console.WriteLine("{0} Rx High {1}:{2}\t{3}:{4} - {5}, {6}", this.m_iva.Identifier, transitionHighStartFrequency, transitionHighEndFrequency, this.RxHighThreshold_dBm, transitionHighStartPower, transitionHighEndPower, highPowerRate);
                Console.WriteLine("{0} Rx Low {1}:{2}\t{3}:{4} - {5}, {6}", this.m_iva.Identifier, transitionLowStartFrequency, transitionLowEndFrequency, this.RxLowThreshold_dBm, transitionLowStartPower, transitionLowEndPower, lowPowerRate);
            }

            // State and injection side cross as their byte values and the fixed frequency in Hz;
            // switching frequencies are divided by 1e3 and, like the powers, truncated to ushort.
            this.m_iva.Client.SetupSweep((Gardezo.IVACore.ProtoMan.InstrumentState)(byte)state, ops, ranges, this.NumberSweeps, (Gardezo.IVACore.ProtoMan.LOInjectionSide)(byte)injectionSide, (ulong)(fixed_kHz * 1e3));
            this.m_iva.Client.SetupRxSwitching(this.RxSwitchingEnabled, (ushort)(transitionHighStartFrequency/1e3), (ushort)transitionHighStartPower, (float)highPowerRate, (ushort)(transitionLowStartFrequency/1e3), (ushort)transitionLowStartPower, (float)lowPowerRate);
        }

        public override uint SetupTransometerTx(ushort startOffset_ms, byte pointDelay_ms)
        {
            return this.m_iva.Client.SetupTransometerTx(startOffset_ms, pointDelay_ms);
        }

        public override void SetupTransometerRx(uint start_ticks, ushort startOffset_ms, byte pointDelay_ms, float ifFilterOffset_kHz)
        {
            this.m_iva.Client.SetupTransometerRx(start_ticks, startOffset_ms, pointDelay_ms, ifFilterOffset_kHz);
        }

        /// <summary>
        /// Polling is stopped before the measurement starts, and the finally block stops the
        /// measurement and restarts polling however the loop ends.
        /// </summary>
        protected override async Task Sweep(IObserver<SweepData> obs, CancellationToken cancellationToken, MeasurementMode mode)
        {
            bool sweeping = true;

            try
            {
                this.m_iva.StopPolling();

                this.m_iva.Client.StartMeasurement((Gardezo.IVACore.ProtoMan.MeasurementMode)(byte)mode);

                double? rxTemp = null;
                int sweepSectionIndex = 0;
                List<int> sweepDelayList_ms = new List<int>();
                // Pause before each status query, starting at 120 ms and later derived from
                // recorded section durations.
                int sweepDelay_ms = 120;
                int lastQueueLength = 0;
                while (sweeping && !cancellationToken.IsCancellationRequested)
                {
                    // Each wait for DataReady gets 50 seconds of Environment.TickCount before it
                    // fails.
                    var waitTimeout = Environment.TickCount + 50 * 1000;
                    int now;
                    do
                    {
                        // Sleeps only when at most one packet was queued at the last DataReady, so
                        // a backlog is drained without pauses; a pause of zero or less also skips
                        // the sleep. Cancelling during Task.Delay throws instead of ending through
                        // the while test.
                        if (lastQueueLength <= 1 && sweepDelay_ms > 0)
                        {
                            await Task.Delay(sweepDelay_ms, cancellationToken);
                        }

                        now = Environment.TickCount;
                        var status = this.m_iva.Client.GetSweepStatus();

                        if (status.State == Gardezo.IVACore.ProtoMan.SweepState.Error && status.Error == Gardezo.IVACore.ProtoMan.SweepError.TransometerQueueFull)
                        {
                            throw new IVAException("IVA Sweeper Failed: Sweep Data Queue full in transmission mode");
                        }
                        else if (status.State == Gardezo.IVACore.ProtoMan.SweepState.Idle)
                        {
                            sweeping = false;
                        }

                        // The queue length seen here drives the next sleep decision.
                        if (status.State == Gardezo.IVACore.ProtoMan.SweepState.DataReady || !sweeping || cancellationToken.IsCancellationRequested)
                        {
                            lastQueueLength = status.QueueLength;
                            break;
                        }

                        if (Environment.TickCount > waitTimeout)
                        {
                            throw new IVAException("IVA Sweeper Failed: DataReady timeout");
                        }
                    }
                    while (true);

                    // Idle or cancellation ends the run before another packet is read.
                    if (!sweeping || cancellationToken.IsCancellationRequested)
                    {
                        break;
                    }

                    var portSweepData = this.m_iva.Client.GetSweepData();
                    // Decoding throws if the packet's value count doesn't match its range.
                    var sweepData = new SweepData(this.m_iva.Identifier, portSweepData);
                    sweepData.SweepRange_kHz = new Mirotix.Platform.Range(this.FindCurrentRange(sweepData));

                    // Either alarm ends the run after this packet, which is still calibrated and
                    // delivered.
                    if (IVAInfo.GetAlarms(portSweepData.Alarms).Contains(AlarmFlags.Attenuator))
                    {
                        sweeping = false;
                    }

                    if (IVAInfo.GetAlarms(portSweepData.Alarms).Contains(AlarmFlags.OverTemperature))
                    {
                        sweeping = false;
                        Console.WriteLine("AlarmFlags.OverTemperature");
                    }

                    // Temperature is polled on the first packet and whenever the device flags
                    // updated poll data; otherwise the last reading is reused.
                    if (sweepData.PollDataUpdated || !rxTemp.HasValue)
                    {
                        var info = this.m_iva.Poll();
                        rxTemp = (double)info.ReceiverTemp_C.Value;
                    }

                    // Calibrate only logs when calibration is missing or invalid, so the observer
                    // can then receive uncalibrated data.
                    sweepData.Calibrate(this.m_iva, rxTemp);
                    obs.OnNext(sweepData);

                    // Holds, per section index within an iteration, the duration last reported for
                    // that section.
                    if (sweepSectionIndex >= sweepDelayList_ms.Count)
                    {
                        sweepDelayList_ms.Add((int)sweepData.SweepDataDuration_ms);

                    }
                    else
                    {
                        sweepDelayList_ms[sweepSectionIndex] = (int)sweepData.SweepDataDuration_ms;
                    }
                    sweepSectionIndex++;

                    // On the last section the list is trimmed to the sections seen, dropping stale
                    // entries if iterations shrink, and counting restarts.
                    if (sweepData.Complete)
                    {
                        sweepDelayList_ms = sweepDelayList_ms.GetRange(0, sweepSectionIndex);
                        sweepSectionIndex = 0;
                    }

                    // The next pause is the upcoming section's recorded duration minus the time
                    // since the last status query: sections of 300 and 200 ms with 30 ms spent
                    // after section 0 give 170 ms. In iteration 0, or for an unseen section, the
                    // previous pause stays.
                    if (sweepData.SweepIteration != 0 && sweepSectionIndex < sweepDelayList_ms.Count) {
                        var ticksElapsed = Environment.TickCount - now;
                        sweepDelay_ms = sweepDelayList_ms[sweepSectionIndex] - ticksElapsed;
                    }
                }
            }
            finally
            {
                try
                {
                    this.m_iva.Client.StopMeasurement();
                    this.m_iva.StartPolling();
                }
                catch
                {
                    // Best effort
                }
            }
        }

        #endregion Protected Methods
    }
}
