using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using SpectralAnalysis.Processing;
using Mirotix.Platform;
using Range = Mirotix.Platform.Range;
using Mirotix.Platform.Plots;

namespace IVAApp.Sources
{
    /// <summary>
    /// One sweep of an instrument that feeds the traces attached to it: the sweep range, point
    /// count and group are taken from the trace it was made for, and each receive port has a buffer
    /// that its traces read.
    /// </summary>
    public abstract class Source : IDisposable
    {
        /// <summary>
        /// A receive port of the source: the calibration its data are measured with and the buffer
        /// its traces are attached to.
        /// </summary>
        public class RxPort
        {
            public RxPort(CalibrationModel.Cal cal)
            {
                Cal = cal;
                Buffer = new Buffer<TraceData>();
            }

            public CalibrationModel.Cal Cal { get; private set; }

            public Buffer<TraceData> Buffer { get; private set; }

            /// <summary>
            /// Whether a trace attached to this port since the last BeginUpdate.
            /// </summary>
            public bool Attached { get; set; }
        }

        private readonly Dictionary<PortModel, RxPort> m_rxPorts = new Dictionary<PortModel, RxPort>();

        protected Source(TraceModel trace)
            : this(trace, null)
        {
        }

        protected Source(TraceModel trace, PortModel txPort)
        {
            // A single-point trace sweeps a zero-width range at its start, the same key TryAttach
            // matches traces with.
            Range_kHz = (1 == trace.NumPoints) ? new Range(trace.Range_kHz.Start, trace.Range_kHz.Start) : new Range(trace.Range_kHz);
            NumPoints = trace.NumPoints;
            Group = trace.Group;
            TxPort = txPort;
            if (TxPort != null)
            {
                TxPort.DeviceChanged += OnPortDeviceChanged;
            }
        }

        public event EventHandler CanStartChanged;
        public event EventHandler<ProgressEventArgs> Progress;
        public event EventHandler<ExceptionEventArgs> Stopped;

        public Range Range_kHz { get; private set; }

        public int NumPoints { get; private set; }

        public int Group { get; private set; }

        /// <summary>
        /// The transmitting port; null for sources that transmit and receive on one port.
        /// </summary>
        public PortModel TxPort { get; private set; }

        public IDictionary<PortModel, RxPort> RxPorts
        {
            get { return m_rxPorts; }
        }

        /// <summary>
        /// Every port the sweep uses, the transmitting port first.
        /// </summary>
        public IEnumerable<PortModel> Ports
        {
            get
            {
                var ports = new List<PortModel>();
                if (TxPort != null)
                {
                    ports.Add(TxPort);
                }
                ports.AddRange(m_rxPorts.Keys.Where(p => !ports.Contains(p)));
                return ports;
            }
        }

        public abstract bool CanStart { get; }

        /// <summary>
        /// Attaches the trace to this source when the source measures what the trace shows.
        /// </summary>
        public abstract bool TryAttach(TraceModel trace);

        public abstract Task StartAsync(bool continuous, CancellationToken cancellationToken);

        protected void AddRxPort(PortModel port, RxPort rxPort)
        {
            m_rxPorts.Add(port, rxPort);
            if (port != TxPort)
            {
                port.DeviceChanged += OnPortDeviceChanged;
            }
            if (rxPort.Cal != null)
            {
                rxPort.Cal.PropertyChanged += OnCalPropertyChanged;
            }
        }

        private void RemoveRxPort(PortModel port)
        {
            var rxPort = m_rxPorts[port];
            m_rxPorts.Remove(port);
            if (port != TxPort)
            {
                port.DeviceChanged -= OnPortDeviceChanged;
            }
            if (rxPort.Cal != null)
            {
                rxPort.Cal.PropertyChanged -= OnCalPropertyChanged;
            }
        }

        /// <summary>
        /// Starts the next sweep from empty buffers, so no point of an earlier sweep is shown.
        /// </summary>
        public void Clear()
        {
            foreach (var rxPort in m_rxPorts.Values)
            {
                rxPort.Buffer.OnNext(null);
            }
        }

        /// <summary>
        /// Marks every receive port as unattached; traces attaching before EndUpdate mark theirs again.
        /// </summary>
        public void BeginUpdate()
        {
            foreach (var rxPort in m_rxPorts.Values)
            {
                rxPort.Attached = false;
            }
        }

        /// <summary>
        /// Drops the receive ports no trace attached to since BeginUpdate.
        /// </summary>
        public void EndUpdate()
        {
            var unattached = m_rxPorts.Where(p => !p.Value.Attached).Select(p => p.Key).ToList();
            foreach (var port in unattached)
            {
                RemoveRxPort(port);
            }
            if (unattached.Count > 0)
            {
                FireCanStartChanged();
            }
        }

        public void Dispose()
        {
            foreach (var port in m_rxPorts.Keys.ToList())
            {
                RemoveRxPort(port);
            }
            if (TxPort != null)
            {
                TxPort.DeviceChanged -= OnPortDeviceChanged;
            }
        }

        protected void FireProgress(ProgressEventArgs e)
        {
            var progress = Progress;
            if (progress != null)
            {
                progress(this, e);
            }
        }

        protected void FireStopped(ExceptionEventArgs e)
        {
            var stopped = Stopped;
            if (stopped != null)
            {
                stopped(this, e);
            }
        }

        private void FireCanStartChanged()
        {
            var canStartChanged = CanStartChanged;
            if (canStartChanged != null)
            {
                canStartChanged(this, EventArgs.Empty);
            }
        }

        private void OnPortDeviceChanged(object sender, ChangeEventArgs<DeviceModel> e)
        {
            FireCanStartChanged();
        }

        private void OnCalPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == CalibrationModel.Cal.StatusPropertyName)
            {
                FireCanStartChanged();
            }
        }
    }
}
