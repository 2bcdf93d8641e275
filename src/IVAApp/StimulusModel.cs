/*
 * Holds a list of frequency and time points for one port and, when started, steps that port's
 * instrument transmitter through them in a loop until stopped. Start switches the instrument to
 * Transmit, visits the points in order with wrap-around, waits each point's time in four quarter
 * steps while publishing its progress, and sets the instrument back to Idle in a finally block.
 * Stop cancels the current token, which ends the pending wait and the loop; any device change on
 * the port calls Stop. Adding or removing points, and any edit to a point, raise Points
 * notifications, and adding or removing also re-raises CanStart.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading;
using System.ComponentModel;
using Mirotix.Platform;
using GalaSoft.MvvmLight;

namespace IVAApp
{
    [Mirotix.Platform.Preserve(AllMembers = true)]
    public class StimulusModel : ObservableObject
    {
        #region Fields

        /// <summary>
        /// Created fresh by each Start; Stop cancels whichever source is current.
        /// </summary>
        CancellationTokenSource m_cancellationTokenSource;
        /// <summary>
        /// Exposed only through the read-only Points view; AddPoint and RemovePoint keep the change
        /// handlers and events paired with it.
        /// </summary>
        readonly List<Point> m_points = new List<Point>();

        #endregion

        #region Constructors

        public StimulusModel(UserStateModel userState)
            : this(ConfigurationManager.NewId(), userState)
        {
        }

        public StimulusModel(string id, UserStateModel userState)
        {
            Id = id;
            UserState = userState;
            // Goes through the Port setter, which hooks device changes and runs OnDeviceChanged
            // once; Stop does nothing before a first Start.
            Port = userState.GetPortByName("Port 1", true);
            Points = new ReadOnlyCollection<Point>(m_points);
        }
        #endregion

        #region Events

        public event EventHandler<EventArgs<Point>> PointAdded;
        public event EventHandler<EventArgs<Point>> PointRemoved;

        #endregion

        #region Properties

        public string Id { get; private set; }

        public UserStateModel UserState { get; private set; }

        #endregion

        #region Model Properties

        public const string PortPropertyName = "Port";

        PortModel m_port;
        public PortModel Port
        {
            get { return m_port; }
            set
            {
                // The old port is released from the user state and unhooked before the new one is
                // stored.
                if (m_port != null)
                {
                    UserState.ReleasePort(m_port);
                    m_port.DeviceChanged -= OnDeviceChanged;
                }

                Set(PortPropertyName, ref m_port, value);

                // Hooked and then called at once, so switching ports stops a running stimulus and
                // re-evaluates CanStart.
                m_port.DeviceChanged += OnDeviceChanged;
                OnDeviceChanged(null, null);
            }
        }

        /// <summary>
        /// Any device change on the port ends transmission.
        /// </summary>
        void OnDeviceChanged(object sender, EventArgs e)
        {
            Stop();
            RaisePropertyChanged(CanStartPropertyName);
        }

        public const string PointsPropertyName = "Points";

        public ReadOnlyCollection<Point> Points { get; private set; }

        public void AddPoint(Point point)
        {
            m_points.Add(point);
            point.PropertyChanged += OnPointPropertyChanged;
            if (PointAdded != null)
                PointAdded(this, new EventArgs<Point>(point));
            RaisePropertyChanged(PointsPropertyName);
            RaisePropertyChanged(CanStartPropertyName);
        }

        /// <summary>
        /// A point edit re-raises Points so bindings refresh; CanStart is unaffected because the
        /// count stays the same.
        /// </summary>
        void OnPointPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            RaisePropertyChanged(PointsPropertyName);
        }

        public bool RemovePoint(Point point)
        {
            // A point not in the list returns false with no events and no handler change.
            if (m_points.Remove(point))
            {
                point.PropertyChanged -= OnPointPropertyChanged;
                if (PointRemoved != null)
                    PointRemoved(this, new EventArgs<Point>(point));
                RaisePropertyChanged(PointsPropertyName);
                RaisePropertyChanged(CanStartPropertyName);
                return true;
            }

            return false;
        }
        #endregion

        public async Task Start()
        {
            // Declared outside the try so the finally block can reset it; when IVA is null, the
            // early return still runs finally, where the failed state change is swallowed by the
            // empty catch.
            Gardezo.IVACore.AbstractIVA iva = null;
            try
            {
                iva = m_port.IVA;
                if (iva == null)
                    return;

                iva.InstrumentState = Gardezo.IVACommon.InstrumentState.Transmit;
                m_cancellationTokenSource = new CancellationTokenSource();

                // With no points, the first index access throws and is reported through the outer
                // catch.
                var index = 0;
                IsRunning = true;
                while (!m_cancellationTokenSource.IsCancellationRequested)
                {
                    var point = m_points[index];
                    iva.Transmitter.Frequency_kHz = point.Frequency_kHz;
                    try
                    {
                        // Time_s 8 gives four 2-second waits with Progress 0, 25, 50 and 75; the
                        // point returns to null after its last wait or after cancellation.
                        var delay = point.Time_s / 4;
                        for (var i = 0; i < 4; i++)
                        {
                            point.Progress = 25 * i;
                            // Cancelling the token ends this wait early with
                            // TaskCanceledException, caught below, after which the loop condition
                            // exits.
                            await Task.Delay(TimeSpan.FromSeconds(delay), m_cancellationTokenSource.Token);
                        }
                    }
                    catch (TaskCanceledException)
                    {

                    }
                    point.Progress = null;
                    // Wraps around; with three points the order is 0, 1, 2, 0, and so on.
                    index = (index + 1) % m_points.Count;
                }
            }
            catch (Exception e)
            {
                // Errors become system notifications instead of propagating to the caller of
                // Start.
                AppResources.NotificationManager.AddSystemExceptonNotification(e);
            }
            finally
            {
                try
                {
                    // Sets the instrument back to Idle after a stop or an error.
                    iva.InstrumentState = Gardezo.IVACommon.InstrumentState.Idle;
                }
                catch
                {

                }
                IsRunning = false;
            }
        }

        /// <summary>
        /// Only requests cancellation; IsRunning turns false later, when Start's finally block
        /// runs.
        /// </summary>
        public void Stop()
        {
            if (m_cancellationTokenSource != null)
                m_cancellationTokenSource.Cancel();
        }

        #region Model Properties

        public const string IsRunningPropertyName = "IsRunning";

        bool m_isRunning;
        public bool IsRunning
        {
            get { return m_isRunning; }
            set
            {
                Set(IsRunningPropertyName, ref m_isRunning, value);
            }
        }

        public const string CanStartPropertyName = "CanStart";

        public bool CanStart
        {
            // Needs a device on the port and at least one point; Start itself does not check this.
            get { return Port.Device != null && m_points.Count > 0; }
        }
        #endregion

        #region Classes

        [Mirotix.Platform.Preserve(AllMembers = true)]
        public class Point : ObservableObject
        {
            public Point(double frequency_kHz, double time_s)
            {
                Frequency_kHz = frequency_kHz;
                Time_s = time_s;
            }

            public const string FrequencyPropertyName = "Frequency_kHz";

            double m_frequency_kHz;
            public double Frequency_kHz
            {
                get { return m_frequency_kHz; }
                set
                {
                    Set(FrequencyPropertyName, ref m_frequency_kHz, value);
                }
            }

            public const string TimePropertyName = "Time_s";

            double m_time_s;
            public double Time_s
            {
                get { return m_time_s; }
                set
                {
                    Set(TimePropertyName, ref m_time_s, value);
                }
            }

            public const string ProgressPropertyName = "Progress";

            /// <summary>
            /// Null while the point is not being played; 0 to 75 in steps of 25 during its wait.
            /// </summary>
            double? m_progress;
            public double? Progress
            {
                get { return m_progress; }
                set
                {
                    Set(ProgressPropertyName, ref m_progress, value);
                }
            }
        }
        #endregion
    }
}
