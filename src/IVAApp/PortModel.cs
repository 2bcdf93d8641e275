/*
 * Represents a named, tagged port and manages the device attached to it. Setting Device swaps the
 * per-device wiring in a fixed order. The old device returns its OSLCal reference and drops its
 * battery alarm handlers, then the new device takes a reference from the user state's
 * CalibrationModel and gets its handlers. DeviceChanged is raised only after that, so listeners
 * such as the calibration classes already see the new Device. Battery alarm changes drive one
 * background notification per port and may also pop up an alert.
 */
using IVAApp.Notifications;
using Gardezo.IVACommon;
using Gardezo.IVACore;
using Mirotix.Platform;
using System;
using System.Collections.ObjectModel;
using GalaSoft.MvvmLight;

namespace IVAApp
{
    public class PortModel : ObservableObject
    {
        readonly UserStateModel m_userState;

        /// <summary>
        /// Generates a fresh Id through ConfigurationManager; the other constructor takes an
        /// existing Id.
        /// </summary>
        public PortModel(string name, UserStateModel userState)
            : this(ConfigurationManager.NewId(), name, userState)
        {}

        public PortModel(string id, string name, UserStateModel userState)
        {
            Id = id;
            Name = name;
            m_userState = userState;
            Tags = new ObservableCollection<string>();
            // Any edit to Tags is reported as a Tags property change.
            Tags.CollectionChanged += OnTagsChanged;
        }

        public event EventHandler<ChangeEventArgs<DeviceModel>> DeviceChanged;

        private DeviceModel m_device;

        public string Id { get; private set; }

        public string Name { get; private set; }

        public ObservableCollection<string> Tags { get; private set; }
            public const string TagsPropertyName = "Tags";

        public DeviceModel Device
        {
            get { return m_device; }
            set
            {
                if (m_device != value)
                {
                    if (m_device != null)
                    {
                        // Releasing here balances the GetOSLCal reference taken when this device
                        // was set, so CalibrationModel can dispose the calibration once nothing
                        // else uses it.
                        m_userState.Calibration.ReleaseCal(m_device.OSLCal);
                        m_device.OSLCal = null;
                        m_device.IVA.BatteryWarningAlarm.IsAlarmingChanged -= OnBatteryWarningAlarmChanged;
                        m_device.IVA.BatteryShutdownAlarm.IsAlarmingChanged -= OnBatteryShutdownAlarmChanged;
                        if (m_batteryAlarmNotification != null)
                        {
                            // The battery notification of the departing device is not removed but
                            // is made clearable.
                            m_batteryAlarmNotification.IsClearable = true;
                        }
                    }

                    // The old value is kept for the From argument of DeviceChanged.
                    var device = m_device;
                    m_device = value;

                    if (m_device != null)
                    {
                        m_device.OSLCal = m_userState.Calibration.GetOSLCal(this);
                        m_device.IVA.BatteryWarningAlarm.IsAlarmingChanged += OnBatteryWarningAlarmChanged;
                        m_device.IVA.BatteryShutdownAlarm.IsAlarmingChanged += OnBatteryShutdownAlarmChanged;
                    }

                    // Copying the delegate keeps a handler that is removed between the null check
                    // and the call from leaving it null.
                    var f = DeviceChanged;
                    if (f != null)
                        f(this, new ChangeEventArgs<DeviceModel>(device, value));
                }
            }
        }

        public string Identifier
        {
            get { return Device != null ? Device.Identifier : null; }
        }

        public AbstractIVA IVA
        {
            get { return Device != null ? Device.IVA : null; }
        }

        public int ReferenceCount { get; set; }

        Notification m_batteryAlarmNotification;

        /// <summary>
        /// Replaces this port's battery notification with one that matches the current alarm state.
        /// A shutdown alarm outranks a warning and also disconnects the device. An alert pops up
        /// when there was no earlier notification, when the earlier one was clearable, or when the
        /// state escalated from warning to critical. A repeat of the same non-clearable state only
        /// refreshes the background notification.
        /// </summary>
        private void CheckBatteryAlarm()
        {
            var oldBatteryAlarmNotification = m_batteryAlarmNotification;
            if (oldBatteryAlarmNotification != null)
                AppResources.NotificationManager.RemoveNotification(oldBatteryAlarmNotification);

            if (m_device.IVA.BatteryShutdownAlarm.IsAlarming)
            {
                AppResources.DeviceManager.Disconnect(m_device.Identifier, true);
                m_batteryAlarmNotification = new Notification(NotificationType.BatteryCritical, Strings.T("BatteryCritical"),
                    Strings.T("BatteryCriticalMessage", Name), null) { IsClearable = false };
            }
            else if (m_device.IVA.BatteryWarningAlarm.IsAlarming)
            {
                // The message includes the current battery percentage and the start of the
                // shutdown alarm range.
                m_batteryAlarmNotification = new Notification(NotificationType.BatteryWarning, Strings.T("BatteryLow"),
                    Strings.T("BatteryLowMessage", Name, m_device.IVA.Info.BatteryPercentage, m_device.IVA.BatteryShutdownAlarm.Range.Start), null) { IsClearable = false };
            }
            else m_batteryAlarmNotification = null;

            if (m_batteryAlarmNotification != null)
            {
                AppResources.NotificationManager.AddBackgroundNotification(m_batteryAlarmNotification);
                if (oldBatteryAlarmNotification == null || oldBatteryAlarmNotification.IsClearable ||
                    (oldBatteryAlarmNotification.Type == NotificationType.BatteryWarning && m_batteryAlarmNotification.Type == NotificationType.BatteryCritical))
                {
                    AppResources.Popupper.Alert(m_batteryAlarmNotification.Title, m_batteryAlarmNotification.Summary, "Ok");
                }
            }
        }

        private void OnTagsChanged(object sender, EventArgs e)
        {
            RaisePropertyChanged(TagsPropertyName);
        }

        private void OnBatteryShutdownAlarmChanged(object sender, EventArgs e)
        {
            CheckBatteryAlarm();
        }

        private void OnBatteryWarningAlarmChanged(object sender, EventArgs e)
        {
            CheckBatteryAlarm();
        }
    }
}
