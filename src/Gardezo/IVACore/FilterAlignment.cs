/*
 * Measures the receiver's IF filter offset by sweeping 60 kHz around a 1.5e6 kHz stimulation ten
 * times, then writes the last sweep's rounded offset back. Start sets up either one instrument,
 * which sweeps its own receiver with the offset zeroed, or two, where m_iva transmits and m_rxIVA
 * sweeps. It then swaps in the given ADC parameters and returns the sweep stream mapped through
 * Process, restoring the old parameters at the end. Process keeps running minimum and maximum
 * offsets in instance fields, which are reset whenever a sweep with iteration 0 arrives.
 */
using System;
using System.Reactive.Linq;
using System.Threading;
using Gardezo.IVACommon;
using Mirotix.Platform;
using Range = Mirotix.Platform.Range;
using System.Collections.Generic;
using System.Reactive.Concurrency;

namespace Gardezo.IVACore
{
	public class FilterAlignment
	{
		public const double StimulationFrequency_kHz = 1.5e6;
		private const int NumberOfSweeps = 10;
		private const double SpanFrequency_kHz = 60;
		private double m_currentOffset;
		private double m_minOffset;
		private double m_maxOffset;
		private ILogger m_logger;
		private AbstractIVA m_iva;
		private AbstractIVA m_rxIVA;

		public FilterAlignment(AbstractIVA iva, AbstractIVA rxIVA=null)
		{
			m_iva = iva;
			m_rxIVA = rxIVA;
		}

		public IObservable<FilterAlignmentProgressEventArgs> Start(ADCParams adcParams, ILogger logger, CancellationToken cancellationToken)
		{

			m_logger = logger;
			bool multistatic = false;

			AbstractIVA sweepingIVA = null;
			Dictionary<SynthType, SynthOperation> synthOps = null;


			if (m_rxIVA != null) {
				m_iva.StopPolling ();


				// m_iva becomes the transmitter at the stimulation frequency; the frequency is set
				// twice, with 100 ms pauses after the state change and between the two writes.
				m_iva.InstrumentState = InstrumentState.Transmit;
				Thread.Sleep (100);
				m_iva.Transmitter.Frequency_kHz = StimulationFrequency_kHz;
				Thread.Sleep (100);
				m_iva.Transmitter.Frequency_kHz = StimulationFrequency_kHz;


				sweepingIVA = m_rxIVA;

				synthOps = new Dictionary<SynthType, SynthOperation>
				{
					{SynthType.Receiver, SynthOperation.Step},
					{SynthType.Mixer, SynthOperation.Frequency}
				};
					
				multistatic = true;
			} else {
				sweepingIVA = m_iva;

				sweepingIVA.Receiver.IFFilterOffset_kHz = 0; //No offset for filter alignment
				synthOps = new Dictionary<SynthType, SynthOperation>
				{
					{SynthType.Receiver, SynthOperation.Toggle},
					{SynthType.Mixer, SynthOperation.Frequency}
				};
			}



			sweepingIVA.StopPolling ();

			// This value is read here and put back when the sweep ends.
			ADCParams oldADCParams = sweepingIVA.ADCParams;


			sweepingIVA.ADCParams = adcParams;

			const double rx_LO_frequency = StimulationFrequency_kHz;

			// The span is centred on the stimulation frequency: 1,500,000 − 30 = 1,499,970 kHz up
			// to 1,500,030 kHz in 1 kHz steps, and the point count comes from the range itself.
			const double startFrequency_kHz = rx_LO_frequency - SpanFrequency_kHz / 2;
			const double stopFrequency_kHz = rx_LO_frequency + SpanFrequency_kHz / 2;

			var range = new Range() { Start = startFrequency_kHz, End = stopFrequency_kHz, Step = 1 };
			int sweepPointsCount = range.GetValues().Count;

			// Two-instrument sweeps use MultistaticReceive and pass 0 as the last argument; a
			// single instrument passes the stimulation frequency there.
			sweepingIVA.Sweeper.SetupSweep(
				multistatic? InstrumentState.MultistaticReceive: InstrumentState.Receive, 
				synthOps, 
				new List<Range>{ range }, 
				(uint)sweepPointsCount, 
				NumberOfSweeps,
				Gardezo.IVACommon.LOInjectionSide.Low,
				multistatic? 0: StimulationFrequency_kHz);
			


			return sweepingIVA.Sweeper.Sweep(cancellationToken, MeasurementMode.FrequencySweep)
				.ObserveOn(Scheduler.Default)
				.Do(data =>
				{
					
				}, () =>
				{
					// Only completion is handled here; errors thrown from the offset calculation
					// set Idle inside Process.
					if (m_rxIVA != null) {
						m_iva.InstrumentState = InstrumentState.Idle;
					}
				})
				.Select(data => Process(data))
				// Put back before the end or error is passed on, so the caller's next step finds
				// the old settings.
				.Do(_ => { }, _ => sweepingIVA.ADCParams = oldADCParams, () => sweepingIVA.ADCParams = oldADCParams);

		}

		private FilterAlignmentProgressEventArgs Process(SweepData data)
		{
			try{
			m_currentOffset = Gardezo.IVACore.Receiver.CalculateIFFilterOffset(data, StimulationFrequency_kHz);
			} catch(Exception e)
			{
				// In the two-instrument case the transmitter is returned to Idle before the
				// error is passed on.
				if (m_rxIVA != null) {
					m_iva.InstrumentState = InstrumentState.Idle;
				}
				throw e;
				
			}

			// Iteration 0 resets the running range so values from an earlier run do not carry
			// over.
			if (data.SweepIteration == 0)
			{
				m_minOffset = m_currentOffset;
				m_maxOffset = m_currentOffset;
			}
			else
			{
				m_minOffset = m_currentOffset < m_minOffset ? m_currentOffset : m_minOffset;
				m_maxOffset = m_currentOffset > m_maxOffset ? m_currentOffset : m_maxOffset;
			}

			if (m_logger != null)
			{
				m_logger.Log("Sweep {0} of {1}", data.SweepIteration + 1, NumberOfSweeps);
				m_logger.Log(string.Join("\t", "Frequency (kHz)", "Offset (kHz)", "ADC"));
				for (int i = 0; i < data.Frequencies_kHz.Count; i++)
				{
					m_logger.Log("{0}\t{1}\t{2}", data.Frequencies_kHz[i], data.Frequencies_kHz[i] - StimulationFrequency_kHz, data.RawADCValues[i][0]);
				}
			}

			// The offset is written only after the tenth sweep (iteration 9); earlier sweeps just
			// report progress, and the last sweep's value is used, not the min or max.
			if (data.SweepIteration + 1 >= NumberOfSweeps)
			{


				float newOffset = (float)Math.Round(m_currentOffset, 2);
				if (m_rxIVA != null) {
					
					// The rx receiver's offset was not zeroed before sweeping, so the measurement
					// is added to it: 1.23456 rounds to 1.23, plus 0.50 gives 1.73, stored in the
					// transometer calibration under the rx identifier.
					newOffset = newOffset + m_rxIVA.Receiver.IFFilterOffset_kHz;
					Console.WriteLine ("IF Offset: " + newOffset);
					m_iva.Calibration.Transometer.GetOrAddReceiver (m_rxIVA.Identifier).IFFilterOffset_kHz=
						newOffset;
					m_iva.InstrumentState = IVACommon.InstrumentState.Idle;
					

				} else {
					// Here the offset was zeroed in Start, so the rounded measurement becomes the
					// new offset directly.
					m_iva.Receiver.IFFilterOffset_kHz = newOffset;
					
				}

			}

			// Progress counts from 1, so the final event reports 10 of 10.
			return new FilterAlignmentProgressEventArgs((int)data.SweepIteration + 1, NumberOfSweeps, data, m_currentOffset, m_minOffset, m_maxOffset);

		}
	}

	public class FilterAlignmentProgressEventArgs : ProgressEventArgs
	{
		public FilterAlignmentProgressEventArgs(int current, int target, SweepData data, double offset, double minOffset, double maxOffset)
			: base(current, target, "")
		{
			Data = data;
			Offset = offset;
			MinOffset = minOffset;
			MaxOffset = maxOffset;
		}

		public double Offset { get; private set; }
		public double MinOffset { get; private set; }
		public double MaxOffset { get; private set; }
		public SweepData Data { get; private set; }
	}
}
