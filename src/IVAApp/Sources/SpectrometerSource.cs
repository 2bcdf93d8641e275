/*
 * Runs spectrum-analyser sweeps and shares one sweep among spectrum traces that use the same port,
 * range, point count, group and power mode. TryAttach binds matching traces to the single receive
 * port's buffer. StartAsync configures the spectrometer, and each result goes through Process,
 * which writes power levels into the buffered trace and republishes it. Finalize then marks the
 * trace as ended and raises the stop event.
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
    public class SpectrometerSource : Source
    {

        public SpectrometerSource(TraceModel trace) : base(trace)
        {
            AddRxPort(trace.Port1, new RxPort(trace.Cal));
            // The preamp is on exactly when the trace is not in high-power mode.
            PreampMode = !trace.HighPowerMode;
        }

        public bool PreampMode { get; private set; }

        public override bool TryAttach(TraceModel trace)
        {
            Range range_kHz = (1 == trace.NumPoints) ? new Range(trace.Range_kHz.Start, trace.Range_kHz.Start) : trace.Range_kHz;
            if (MeasurementType.Spectrum == trace.Type)
            {
                if ((RxPorts.First().Key == trace.Port1) &&
                    (Range_kHz.Equals(range_kHz)) && (NumPoints == trace.NumPoints) && (Group == trace.Group) && (PreampMode != trace.HighPowerMode))
                {
                    var rxPort = RxPorts.First().Value;
                    trace.Attach(this, rxPort.Buffer);
                    return (rxPort.Attached = true);
                }
            }
            return false;
        }

        public override bool CanStart
        {
            get
            {
                return RxPorts.Any(p => p.Key.Device != null);
            }
        }

        public override async Task StartAsync(bool continuous, CancellationToken cancellationToken)
        {
            var rxPort = RxPorts.First();
            var iva = rxPort.Key.IVA;
            // With no IVA the method returns without Finalize, so no stop event is raised.
            if (iva != null)
            {
                iva.Spectrometer.SetupMeasurementSweep(continuous, Range_kHz, NumPoints, PreampMode, null);
                // DefaultIfEmpty lets the await finish on an empty sweep; Finalize always
                // publishes a last trace and raises the stop event, before the task ends, so the
                // mode disposes the source only once Finalize is done with it.
                try
                {
                    await iva.Spectrometer.Sweep(cancellationToken)
                        .Do(result => Process(continuous, result))
                        .DefaultIfEmpty();
                }
                finally
                {
                    Finalize();
                }
            }
        }

        private void Process(bool continuous, Gardezo.IVACore.Spectrometer.SpectrometerResult result)
        {
            FireProgress(new ProgressEventArgs(result.Results.Keys.Last(), result.SweepRange_kHz.Start, result.SweepRange_kHz.End, String.Empty));
            TraceData trace = RxPorts.First().Value.Buffer.Value;

            if (trace == null)
            {
                // A new trace starts empty in dBm, and the loop below fills it even on the first
                // result.
                trace = new TraceData(0.0, MeasurementType.Spectrum, Unit.kHz, Unit.dBm, new SortedList<double, ComplexNumber>(), false, false);
            }

            foreach (var point in result.Results)
            {
                // Each power level is stored as a complex number with a zero imaginary part to fit
                // the shared point type.
                trace.Points[point.Key] = new ComplexNumber(point.Value, 0.0);
            }

            trace.EndOfSweep = result.Complete;
            // Refresh is requested on the final result or on any iteration after the first.
            trace.CompleteSweep = result.Complete || (0 != result.SweepIteration);

            // Continuous sweeps use the device time; single sweeps use the system tick count in
            // seconds.
            trace.Time_s = continuous ? result.Time_s : Environment.TickCount / 1000.0;
            RxPorts.First().Value.Buffer.OnNext(trace);
        }

        private void Finalize()
        {
            TraceData trace = RxPorts.First().Value.Buffer.Value;
            if (trace == null)
            {
                // If no result ever arrived, an empty spectrum trace is published, flagged as
                // ended but not complete.
                trace = new TraceData(0.0, MeasurementType.Spectrum, Unit.kHz, Unit.dBm, new SortedList<double, ComplexNumber>(), true, false);
            }
            else
            {
                trace.EndOfSweep = true;
            }
            RxPorts.First().Value.Buffer.OnNext(trace);

            FireStopped(new ExceptionEventArgs(null));
        }
    }
}
