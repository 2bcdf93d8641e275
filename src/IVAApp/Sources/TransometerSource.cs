/*
 * Runs a transmission measurement in which one IVA port transmits and one or more receive ports
 * collect results, with each receive port feeding its own buffer of trace data. Traces with
 * matching sweep settings share one source through TryAttach. StartAsync configures and runs the
 * sweep, Process merges each partial result into the matching port's buffer and reports progress,
 * and Finalize marks every buffer as ended and signals the stop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Gardezo.IVACommon;
using Gardezo.IVACore;
using Mirotix.Platform;
using Range = Mirotix.Platform.Range;
using Mirotix.Platform.Plots;
using Mirotix.Platform.Units;

namespace IVAApp.Sources
{
	public class TransometerSource : Source
	{
		public TransometerSource(TraceModel trace) : base(trace, trace.Port1)
		{
			AddRxPort(trace.Port2, new RxPort(trace.Cal));
		}

		public override bool TryAttach(TraceModel trace)
		{
			// A single-point trace is compared as a zero-width range at its start, for example
			// start 100 kHz gives 100 to 100.
			var range_kHz = trace.NumPoints == 1 ? new Range(trace.Range_kHz.Start, trace.Range_kHz.Start) : trace.Range_kHz;
			// Sharing requires a transmission trace across two different ports with the same
			// transmit port, range, point count and group.
			if (trace.Type == MeasurementType.Transmission && trace.Port1 != trace.Port2 &&
				TxPort == trace.Port1 && Range_kHz.Equals(range_kHz) && NumPoints == trace.NumPoints && Group == trace.Group)
			{
				RxPort port;
				// A receive port is created only if Port2 is not yet a receiver; traces on the
				// same port share its buffer.
				if (!RxPorts.TryGetValue(trace.Port2, out port))
				{
					port = new RxPort(trace.Cal);
					AddRxPort(trace.Port2, port);
				}
				trace.Attach(this, port.Buffer);
				return port.Attached = true;
			}

			return false;
		}

		public override bool CanStart
		{
			get
			{
				// Needs a connected transmit device and at least one connected, calibrated receive
				// port.
				return TxPort.Device != null &&
					   RxPorts.Any(p => p.Key.Device != null && p.Value.Cal.Status == CalStatus.Calibrated);
			}
		}

		public override async Task StartAsync(bool continuous, CancellationToken cancellationToken)
		{
			var iva = TxPort.IVA;
			// Only calibrated receive ports that have an IVA take part in the sweep.
			var rxIVAs = RxPorts.Select(p => new {p, iva = p.Key.IVA})
				.Where(a => a.iva != null && a.p.Value.Cal.Status == CalStatus.Calibrated).Select(a => a.iva).ToList();
			if (iva != null && rxIVAs.Count > 0)
			{
				// Averages fall as the point count rises but stay at least 10: 5 points gives
				// 100/5 = 20, and 20 points gives 5, raised to 10.
				var averages = (byte) Math.Max(100/NumPoints, 10);
				iva.Transometer.SetupMeasurementSweep(continuous, Range_kHz, rxIVAs, averages, NumPoints);
				// DefaultIfEmpty lets the await finish when the sweep emits nothing, since
				// awaiting an empty observable throws. Finalize runs before the task ends, so the
				// mode disposes the source only once Finalize is done with it.
				try
				{
					await iva.Transometer.Sweep(cancellationToken).Do((result) =>
					{
						Process(continuous, result, false);
					}).DefaultIfEmpty();
				}
				finally
				{
					Finalize();
				}
			}
		}

		private void Process(bool continuous, AbstractTransometer.TransometerResult result, bool endOfSweep)
		{
			double? frequency = null;
			// Continuous sweeps use the instrument's time; single sweeps use system ticks
			// converted to seconds.
			var time = continuous ? result.Time_s : Environment.TickCount/1000.0;
			// Results whose identifier matches no receive port are dropped.
			var port = RxPorts.Where(p => p.Key.Identifier == result.Identifier).Select(p => p.Value).FirstOrDefault();
			if (port == null)
				return;

			// Updates the buffer's current trace in place, or starts a new empty dB-versus-kHz
			// trace.
			var trace = port.Buffer.Value ??
						new TraceData(0, MeasurementType.Transmission, Unit.kHz, Unit.dB, new SortedList<double, ComplexNumber>());
			
			foreach (var point in result.CalibratedResults)
			{
				frequency = point.Key;
				trace.Points[point.Key] = new ComplexNumber(point.Value, 0);
			}
			
			trace.EndOfSweep = result.Complete;
			// True at the end of any pass and throughout every pass after the first.
			trace.CompleteSweep = result.Complete || result.SweepIteration != 0;
			trace.Time_s = time;

			// Progress reports the last frequency in this batch within the sweep range.
			if (frequency != null)
				FireProgress(new ProgressEventArgs(frequency.Value, result.SweepRange_kHz.Start, result.SweepRange_kHz.End));

			port.Buffer.OnNext(trace);
		}

		private void Finalize()
		{
			foreach (var port in RxPorts.Values)
			{
				// Buffers that received no data still get an empty trace, so listeners see the end
				// of the sweep.
				var trace = port.Buffer.Value ??
							new TraceData(0, MeasurementType.Transmission, Unit.kHz, Unit.dB, new SortedList<double, ComplexNumber>());
				trace.EndOfSweep = true;
				port.Buffer.OnNext(trace);
			}
			// A null exception signals a normal stop.
			FireStopped(new ExceptionEventArgs(null));
		}
	}
}
