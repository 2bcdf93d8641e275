/*
 * Runs reflectometer sweeps for return loss, cable return loss, cable loss and DTF traces, and
 * shares one sweep among every compatible trace. Traces join through TryAttach, which binds them
 * to the single receive port's buffer. StartAsync configures the device, then feeds each sweep
 * result through Process, which merges points into the buffered trace and republishes it. When the
 * sweep ends, fails or is cancelled, Finalize marks the trace as ended and raises the stop event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Disposables;
using System.Threading;
using System.Threading.Tasks;

using Gardezo.IVACore;

using OxyPlot;
using Mirotix.Platform;
using Range = Mirotix.Platform.Range;
using Mirotix.Platform.Plots;
using Mirotix.Platform.Units;
using Unit = Mirotix.Platform.Units.Unit;

namespace IVAApp.Sources
{
    public class ReflectometerSource : Source
    {

        public ReflectometerSource(TraceModel trace) : base(trace)
        {
            AddRxPort(trace.Port1, new RxPort(trace.Cal));
        }

        public override bool TryAttach(TraceModel trace)
        {
            // A one-point trace is compared as a zero-width range at its start, so a trace over
            // 100..500 kHz with NumPoints 1 matches a source whose range is 100..100.
            Range range_kHz = (1 == trace.NumPoints) ? new Range(trace.Range_kHz.Start, trace.Range_kHz.Start) : trace.Range_kHz;
            // Return loss, cable return loss, cable loss and DTF all come from the same
            // reflectometer sweep, so any of them may reuse this source.
            if ((MeasurementType.CableReturnLoss == trace.Type) || (MeasurementType.ReturnLoss == trace.Type) || (MeasurementType.CableLoss == trace.Type) || (MeasurementType.DTF == trace.Type))
            {
                // Sharing needs the same port, range, point count and group; any difference needs
                // its own sweep.
                if ((RxPorts.First().Key == trace.Port1) &&
                    (Range_kHz.Equals(range_kHz)) && (NumPoints == trace.NumPoints) && (Group == trace.Group))
                {
                    var rxPort = RxPorts.First().Value;
                    trace.Attach(this, rxPort.Buffer);
                    // The assignment yields true, so the port is marked attached and success is
                    // returned together.
                    return (rxPort.Attached = true);
                }
            }
            return false;
        }

        public override bool CanStart
        {
            get
            {
                // Starting needs at least one port bound to a device.
                return RxPorts.Any(p => p.Key.Device != null);
            }
        }

        public override async Task StartAsync(bool continuous, CancellationToken cancellationToken)
        {
            var rxPort = RxPorts.First();
            var iva = rxPort.Key.IVA;
            // With no IVA nothing runs and Finalize is skipped, so no stop event is raised.
            if (iva != null)
            {
                iva.Reflectometer.SetupMeasurementSweep(continuous, Range_kHz, NumPoints);
                // DefaultIfEmpty lets the await finish when the sweep yields no result; Finalize
                // runs on completion, error or cancellation, before the task ends, so the mode
                // disposes the source only once Finalize is done with it.
                try
                {
                    await iva.Reflectometer.Sweep(cancellationToken)
                        .Do(result => Process(continuous, result))
                        .DefaultIfEmpty();
                }
                finally
                {
                    Finalize();
                }
            }
        }

        private void Process(bool continuous, Gardezo.IVACore.AbstractReflectometer.ReflectometerResult result)
        {
            // Calibrated points are used whenever any exist; otherwise the raw results are used.
            var results = (result.CalibratedResults.Count > 0) ? result.CalibratedResults : result.Results;

            FireProgress(new ProgressEventArgs(results.Keys.Last(), result.SweepRange_kHz.Start, result.SweepRange_kHz.End, String.Empty));
            TraceData trace = RxPorts.First().Value.Buffer.Value;

            bool endOfSweep = result.Complete;
            // Consumers are told to refresh on the last result or on any iteration after the
            // first; during iteration 0 the sweep is still filling.
            bool update = endOfSweep || (0 != result.SweepIteration);

            if (trace == null)
            {
                // The first result starts the trace from the results collection itself.
                trace = new TraceData(0.0, MeasurementType.ReturnLoss, Unit.kHz, null, results, endOfSweep, update);
            }
            else
            {
                foreach (var point in results)
                {
                    // Points at an existing frequency key are overwritten, so repeated sweeps
                    // replace older values.
                    trace.Points[point.Key] = point.Value;
                }

                trace.EndOfSweep = endOfSweep;
                trace.CompleteSweep = update;
            }

            // Continuous sweeps carry the device time; single sweeps are stamped with the system
            // tick count in seconds.
            trace.Time_s = continuous ? result.Time_s : Environment.TickCount / 1000.0;
            RxPorts.First().Value.Buffer.OnNext(trace);
        }

        private void Finalize()
        {
            TraceData trace = RxPorts.First().Value.Buffer.Value;
            if (trace == null)
            {
                // If no result ever arrived, an empty trace is published, marked as ended but not
                // complete.
                trace = new TraceData(0.0, MeasurementType.ReturnLoss, Unit.kHz, null, new SortedList<double, ComplexNumber>(), true, false);
            }
            else
            {
                trace.EndOfSweep = true;
            }
            RxPorts.First().Value.Buffer.OnNext(trace);

            // A null exception means the sweep stopped without an error.
            FireStopped(new ExceptionEventArgs(null));
        }
    }
}
