/*
 * Keeps one shared calibration object for each port and for each sorted pair of ports, and hands
 * it out with reference counting. Callers get a Cal from GetCal for a trace or from GetOSLCal for
 * a port, and each call adds one to its ReferenceCount. Every get must be matched by a ReleaseCal;
 * at zero the Cal is removed from Cals and disposed, except the shared NoCal. OSLCal and
 * TransometerCal follow the port DeviceChanged events and move their subscriptions to the current
 * IVA calibration data. They raise a Status property change whenever the underlying status may
 * have moved.
 */
using IVAApp.Notifications;
using Gardezo.IVACommon;
using Gardezo.IVACore;
using Receiver = Gardezo.IVACore.TransometerData.Receiver;
using System;
using System.Collections.Generic;
using System.Linq;
using GalaSoft.MvvmLight;

namespace IVAApp
{
    public class CalibrationModel : ObservableObject
    {
        /// <summary>
        /// A single instance is returned for traces that need no calibration. ReleaseCal never
        /// removes or disposes it, so its ReferenceCount only tracks how many users are
        /// outstanding.
        /// </summary>
        readonly NoCal m_noCal = new NoCal();

        public CalibrationModel()
        {
            Cals = new SortedObservableCollection<Cal>();
        }

        public System.Collections.ObjectModel.ObservableCollection<Cal> Cals { get; private set; }

        /// <summary>
        /// Finds or creates the Cal that the trace's measurement type needs and adds one reference
        /// to it. The caller must pass the result to ReleaseCal when done. An unknown type throws
        /// before any count changes.
        /// </summary>
        public Cal GetCal(TraceModel trace)
        {
            Cal cal = null;
            switch (trace.Type)
            {
                case Mirotix.Platform.MeasurementType.DTF:
                case Mirotix.Platform.MeasurementType.ReturnLoss:
                case Mirotix.Platform.MeasurementType.CableLoss:
                    // Reflection-type measurements share one OSLCal per Port1. DTF, return loss
                    // and cable loss traces on the same port, and the device attached to that
                    // port, all use this same object.
                    cal = Cals.FirstOrDefault(c => c is OSLCal && (c as OSLCal).Port == trace.Port1);
                    if (cal == null)
                    {
                        cal = new OSLCal(trace.Port1);
                        Cals.Add(cal);
                    }
                    break;
                case Mirotix.Platform.MeasurementType.Transmission:
                    // A transmission trace from a port to itself has no pair to calibrate, so it
                    // gets the shared NoCal.
                    if (trace.Port1 == trace.Port2)
                        cal = m_noCal;
                    else
                    {
                        var ports = new List<PortModel>() { trace.Port1, trace.Port2 };
                        // Sorting by Name makes the lookup independent of order. A trace from B to
                        // A and a trace from A to B both produce [A, B], so SequenceEqual matches
                        // the same TransometerCal for both.
                        ports.Sort((p1, p2) => p1.Name.CompareTo(p2.Name));
                        cal = Cals.FirstOrDefault(c => c is TransometerCal && (c as TransometerCal).Ports.SequenceEqual(ports));
                        if (cal == null)
                        {
                            cal = new TransometerCal(ports);
                            Cals.Add(cal);
                        }
                    }
                    break;
                case Mirotix.Platform.MeasurementType.Spectrum:
                    cal = m_noCal;
                    break;
                default:
                    throw new Exception(string.Format("Unsupported measurement type: {0}", trace.Type));
            }

            // The count is taken in every branch, NoCal included, so every GetCal result must
            // later be released.
            ++cal.ReferenceCount;

            return cal;
        }

        /// <summary>
        /// Does the same find-or-create as the reflection branch of GetCal, but keyed directly by
        /// port. PortModel.Device calls it so that an attached device holds its own reference.
        /// </summary>
        public OSLCal GetOSLCal(PortModel port)
        {
            var cal = (OSLCal) Cals.FirstOrDefault(c => c is OSLCal && (c as OSLCal).Port == port);
            if (cal == null)
            {
                cal = new OSLCal(port);
                Cals.Add(cal);
            }

            ++cal.ReferenceCount;

            return cal;
        }

        /// <summary>
        /// Throws when the count is already below one, which stops a surplus release from driving
        /// it negative. For example, two traces and the device on port A give a count of 3, and the
        /// Cal is removed and disposed only after the third release.
        /// </summary>
        public void ReleaseCal(Cal cal)
        {
            if (cal.ReferenceCount < 1)
                throw new InvalidOperationException(string.Format("Cal has an invalid reference count ({0}).", cal.ReferenceCount));

            --cal.ReferenceCount;

            // NoCal is never in Cals and is reused for every uncalibrated trace, so it is excluded
            // from removal and disposal.
            if (cal.ReferenceCount == 0 && cal != m_noCal)
            {
                Cals.Remove(cal);
                cal.Dispose();
            }
        }

        /// <summary>
        /// The common base carries a reference count that only CalibrationModel should change.
        /// StatusPropertyName is the name raised whenever Status may differ.
        /// </summary>
        public abstract class Cal : ObservableObject, IDisposable, IComparable
        {
            public const string StatusPropertyName = "Status";

            public abstract void Dispose();

            public abstract string Label { get; }

            public abstract CalStatus? Status { get; }

            public abstract DateTime? Date { get; }

            public abstract void Identify(ushort timeout_ms);

            public int ReferenceCount { get; set; }

            /// <summary>
            /// Orders by Label; the cast throws if obj is not a Cal.
            /// </summary>
            public int CompareTo(object obj)
            {
                return Label.CompareTo(((Cal) obj).Label);
            }

            public override string ToString()
            {
                return string.Format("[{0} Label:{1} Status:{2} ReferenceCount:{3}]", GetType().Name, Label, Status, ReferenceCount);
            }

            protected Cal()
            {}
        }

        public class OSLCal : Cal
        {
            /// <summary>
            /// Holds the IVA of the port's current device, or null while no device is attached. It
            /// is kept so the status handler can be detached from the previous IVA.
            /// </summary>
            private AbstractIVA m_iva;

            private readonly Notification m_oslExpiredNotification = new Notification(NotificationType.Message, Strings.T("OSLCalibration"), Strings.T("OSLCalibration_Expired"), null);
            private readonly Notification m_oslInvalidTimeNotification = new Notification(NotificationType.Message, Strings.T("OSLCalibration"), Strings.T("OSLCalibration_InvalidTime"), null);
            private readonly Notification m_oslInvalidTempNotification = new Notification(NotificationType.Message, Strings.T("OSLCalibration"), Strings.T("OSLCalibration_InvalidTemp"), null);

            public OSLCal(PortModel port)
            {
                Port = port;
                Port.DeviceChanged += OnDeviceChanged;
                // Calling the handler right away picks up a device that is already attached to the
                // port.
                OnDeviceChanged(Port, EventArgs.Empty);
            }

            /// <summary>
            /// Detaches from the port and from the current IVA so that a released calibration stops
            /// raising changes.
            /// </summary>
            public override void Dispose()
            {
                Port.DeviceChanged -= OnDeviceChanged;
                if (m_iva != null)
                    m_iva.Calibration.ReferencePlaneStatusChanged -= OnStatusChanged;
            }

            public PortModel Port { get; private set; }

            public override string Label
            {
                get
                {
                    return Port.Name;
                }
            }

            public override CalStatus? Status
            {
                get
                {
                    return m_iva != null ? (CalStatus?) m_iva.Calibration.ReferencePlane.Status : null;
                }
            }

            public override DateTime? Date
            {
                get
                {
                    return m_iva != null ? m_iva.Calibration.ReferencePlane.CalDate : null;
                }
            }

            public override void Identify(ushort timeout_ms)
            {
                if (m_iva != null) m_iva.Identify(timeout_ms);
            }

            /// <summary>
            /// Moves the status subscription from the old IVA to Port.IVA. Status is raised every
            /// time, because here it can switch between null and a real value.
            /// </summary>
            private void OnDeviceChanged(object sender, EventArgs e)
            {
                if (m_iva != null)
                    m_iva.Calibration.ReferencePlaneStatusChanged -= OnStatusChanged;
                m_iva = Port.IVA;
                if (m_iva != null)
                    m_iva.Calibration.ReferencePlaneStatusChanged += OnStatusChanged;
                RaisePropertyChanged(StatusPropertyName);
            }

            private void OnStatusChanged(object sender, Mirotix.Platform.ChangeEventArgs<CalStatus> e)
            {
                RaisePropertyChanged(StatusPropertyName);

                // Each bad state posts its notification. Only the move from TempInvalid back to
                // Calibrated withdraws one; Expired and TimeInvalid notifications are not removed
                // here.
                switch (e.To)
                {
                    case CalStatus.Expired:
                        AppResources.NotificationManager.AddNotification(m_oslExpiredNotification);
                        break;
                    case CalStatus.TimeInvalid:
                        AppResources.NotificationManager.AddNotification(m_oslInvalidTimeNotification);
                        break;
                    case CalStatus.TempInvalid:
                        AppResources.NotificationManager.AddNotification(m_oslInvalidTempNotification);
                        break;
                    case CalStatus.Calibrated:
                        if (e.From == CalStatus.TempInvalid)
                            AppResources.NotificationManager.RemoveNotification(m_oslInvalidTempNotification);
                        break;
                }
            }
        }

        public class TransometerCal : Cal
        {
            /// <summary>
            /// m_rx0 is the receiver entry that Ports[0]'s IVA keeps for the device on Ports[1],
            /// and m_rx1 is the reverse. Both are null unless both ports have an IVA.
            /// </summary>
            private Receiver m_rx0, m_rx1;
            public TransometerCal(List<PortModel> ports)
            {
                Ports = ports;
                foreach (var port in Ports)
                {
                    port.DeviceChanged += OnDeviceChanged;
                    // Passes a change from no device to the current one, so an already attached
                    // device gets subscribed and the receivers get built.
                    OnDeviceChanged(port, new Mirotix.Platform.ChangeEventArgs<DeviceModel>(null, port.Device));
                }
            }

            public override void Dispose()
            {
                foreach (var port in Ports)
                {
                    port.DeviceChanged -= OnDeviceChanged;
                    if (port.Device != null)
                        port.Device.IVA.Calibration.Transometer.ReceiversChanged -= OnReceiversChanged;
                }
                if (m_rx0 != null) m_rx0.StatusChanged -= OnStatusChanged;
                if (m_rx1 != null) m_rx1.StatusChanged -= OnStatusChanged;
            }

            public List<PortModel> Ports { get; private set; }

            public override string Label
            {
                get
                {
                    return Ports[0].Name + " / " + Ports[1].Name;
                }
            }

            public override CalStatus? Status
            {
                get 
                {
                    // Local copies read the fields once, so both checks use the same pair even if
                    // a handler replaces them meanwhile.
                    var rx0 = m_rx0;
                    var rx1 = m_rx1;
                    // The result is null while either receiver is missing. Otherwise it is
                    // Calibrated only when both directions are calibrated, so Calibrated plus
                    // Expired reports NotCalibrated.
                    return (rx0 != null && rx1 != null) ? 
                        (rx0.Status == CalStatus.Calibrated && rx1.Status == CalStatus.Calibrated ? CalStatus.Calibrated : CalStatus.NotCalibrated) : 
                        (CalStatus?) null;
                }
            }

            public override DateTime? Date
            {
                get
                {
                    var rx0 = m_rx0;
                    var rx1 = m_rx1;
                    // A date is returned only when both receivers are calibrated, and it is the
                    // later of their two calibration dates.
                    return (rx0 != null && rx1 != null && rx0.Status == CalStatus.Calibrated && rx1.Status == CalStatus.Calibrated) ?
                        (DateTime?) (rx0.CalDate > rx1.CalDate ? rx0.CalDate : rx1.CalDate) : 
                        null;
                }
            }

            public override void Identify(ushort timeout_ms)
            {
                var iva0 = Ports[0].IVA;
                var iva1 = Ports[1].IVA;
                // Both ends are identified together or not at all.
                if (iva0 != null && iva1 != null)
                {
                    iva0.Identify(timeout_ms);
                    iva1.Identify(timeout_ms);
                }
            }

            private void OnDeviceChanged(object sender, Mirotix.Platform.ChangeEventArgs<DeviceModel> e)
            {
                if (e.From != null)
                    e.From.IVA.Calibration.Transometer.ReceiversChanged -= OnReceiversChanged;
                if (e.To != null)
                    e.To.IVA.Calibration.Transometer.ReceiversChanged += OnReceiversChanged;
                // Null sender and args are passed because OnReceiversChanged uses neither.
                OnReceiversChanged(null, null);
            }

            /// <summary>
            /// Rebuilds the receiver pair from scratch. The old handlers come off first so that a
            /// receiver never holds two subscriptions.
            /// </summary>
            private void OnReceiversChanged(object sender, EventArgs e)
            {
                if (m_rx0 != null) m_rx0.StatusChanged -= OnStatusChanged;
                if (m_rx1 != null) m_rx1.StatusChanged -= OnStatusChanged;

                var rx0 = Ports[0].IVA;
                var rx1 = Ports[1].IVA;
                if (rx0 != null && rx1 != null)
                {
                    // Each IVA is asked for its receiver entry keyed by the other device's
                    // Identifier, so the pair covers both directions of the link.
                    m_rx0 = rx0.Calibration.Transometer.GetOrAddReceiver(rx1.Identifier);
                    m_rx1 = rx1.Calibration.Transometer.GetOrAddReceiver(rx0.Identifier);
                    m_rx0.StatusChanged += OnStatusChanged;
                    m_rx1.StatusChanged += OnStatusChanged;
                }
                else m_rx0 = m_rx1 = null;

                RaisePropertyChanged(StatusPropertyName);
            }

            private void OnStatusChanged(object sender, Mirotix.Platform.ChangeEventArgs<CalStatus> e)
            {
                RaisePropertyChanged(StatusPropertyName);
            }
        }

        /// <summary>
        /// Stands in for traces without calibration. It always reports NotCalibrated with no date,
        /// and its Dispose and Identify do nothing.
        /// </summary>
        private class NoCal : Cal
        {
            public override void Dispose() { }
            public override string Label { get { return ""; } }
            public override CalStatus? Status { get { return CalStatus.NotCalibrated; } }
            public override DateTime? Date { get { return null; } }
            public override void Identify(ushort timeout_ms) {}
        }
    }
}
