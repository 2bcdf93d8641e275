/*
 * Adapts one DeviceModel for the device list. It turns the model's property changes into change
 * notifications for the display properties computed from it. It offers commands to identify the
 * device, connect or disconnect it, and open its OSL calibration. It keeps the device's port in
 * step with the port assignment held by AppResources.ConfigurationManager in both directions. It
 * also follows the configuration manager's current user state, so that the bound port list
 * refreshes when ports are added or removed.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Gardezo.IVACommon;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Mirotix.Platform;
using Mirotix.Platform.ProtoMan;

namespace IVAApp
{
    [Preserve(AllMembers = true)]
    public class DeviceViewModel : ViewModelBase
    {
        DevicesViewModel m_parent;
        DeviceModel m_device;
        DeviceManager m_deviceManager;

        /// <summary>
        /// The parent is stored but never read in this class; the device's own events drive every
        /// other refresh.
        /// </summary>
        public DeviceViewModel(DevicesViewModel parent, DeviceModel device, DeviceManager deviceManager)
        {
            m_parent = parent;
            m_device = device;
            m_deviceManager = deviceManager;

            m_device.PropertyChanged += OnPropertyChanged;
            // The handler is called once right after subscribing, so Port starts from the current
            // assignment rather than staying null until the first change event.
            AppResources.ConfigurationManager.PortAssignmentChanged += OnPortAssignmentChanged;
            OnPortAssignmentChanged(null, EventArgs.Empty);
            // Assigning State here attaches the PortAdded and PortRemoved handlers to the current
            // user state. Later replacements of the user state arrive through UserStateChanged.
            State = AppResources.ConfigurationManager.UserState;
            AppResources.ConfigurationManager.UserStateChanged += OnStateChanged;
        }

        UserStateModel m_state;
        /// <summary>
        /// The setter detaches the port handlers from the old state before attaching them to the
        /// new one, so a replaced state cannot keep raising Ports on this instance. Assigning the
        /// same instance again, or null twice, does nothing.
        /// </summary>
        UserStateModel State
        {
            get
            {
                return m_state;
            }
            set
            {
                if (m_state != value)
                {
                    if (m_state != null)
                    {
                        m_state.PortAdded -= OnPortsChanged;
                        m_state.PortRemoved -= OnPortsChanged;
                    }

                    m_state = value;

                    if (m_state != null)
                    {
                        m_state.PortAdded += OnPortsChanged;
                        m_state.PortRemoved += OnPortsChanged;
                    }

                    RaisePropertyChanged(() => Ports);
                }
            }
        }

        private void OnStateChanged(object sender, EventArgs e)
        {
            State = AppResources.ConfigurationManager.UserState;
        }

        private void OnPortsChanged(object sender, EventArgs e)
        {
            RaisePropertyChanged(() => Ports);
        }

        /// <summary>
        /// Maps each DeviceModel property name to the view-model properties derived from it; for
        /// example, a Model change refreshes both Model and ModelBuild. Names not listed are
        /// ignored.
        /// </summary>
        private void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(DeviceModel.Identifier):
                    RaisePropertyChanged(() => SerialNumber);
                    break;
                case nameof(DeviceModel.ConnectionType):
                    RaisePropertyChanged(() => ConnectionTypeResourceId);
                    break;
                case nameof(DeviceModel.State):
                    // A State change affects many derived properties and the toggle command's
                    // enabled check, so all of them are raised together through
                    // MainThreadDispatcher.
                    AppResources.MainThreadDispatcher.Invoke(() =>
                    {
                        RaisePropertyChanged(() => IsConnecting);
                        RaisePropertyChanged(() => IsLoadingCalibration);
                        RaisePropertyChanged(() => IsConnected);
                        RaisePropertyChanged(() => ConnectionTypeResourceId);
                        RaisePropertyChanged(() => BatteryIconResourceId);
                        RaisePropertyChanged(() => BatteryDetails);
                        ToggleConnectionCommand.RaiseCanExecuteChanged();
                    });
                    break;
                case nameof(DeviceModel.Model):
                    RaisePropertyChanged(() => Model);
                    RaisePropertyChanged(() => ModelBuild);
                    break;
                case nameof(DeviceModel.Build):
                    RaisePropertyChanged(() => ModelBuild);
                    break;
                case nameof(DeviceModel.FirmwareVersion):
                    RaisePropertyChanged(() => FirmwareVersion);
                    break;
                case nameof(DeviceModel.CalibrationDate):
                    RaisePropertyChanged(() => CalibrationDate);
                    break;
                case nameof(DeviceModel.Charging):
                    RaisePropertyChanged(() => BatteryIconResourceId);
                    RaisePropertyChanged(() => BatteryDetails);
                    break;
                case nameof(DeviceModel.BatteryPercentage):
                    RaisePropertyChanged(() => BatteryIconResourceId);
                    RaisePropertyChanged(() => BatteryDetails);
                    break;
                case nameof(DeviceModel.RSSI):
                    RaisePropertyChanged(() => ConnectionTypeResourceId);
                    break;
                case nameof(DeviceModel.LoadingProgress):
                    RaisePropertyChanged(() => IsLoadingCalibration);
                    RaisePropertyChanged(() => LoadingProgress);
                    break;
                case nameof(DeviceModel.IVAState):
                    RaisePropertyChanged(() => LoadingProgressDescription);
                    break;
                case nameof(DeviceModel.IsIdentifying):
                    RaisePropertyChanged(() => IsIdentifying);
                    break;
                case nameof(DeviceModel.OSLCalStatus):
                    RaisePropertyChanged(() => OSLCalStatus);
                    // OSLCalStatus is raised directly, but the command refresh goes through the
                    // dispatcher.
                    AppResources.MainThreadDispatcher.Invoke(() => OSLCalibrateCommand.RaiseCanExecuteChanged());
                    break;
            }
        }

        /// <summary>
        /// Writes the field through Set instead of the Port setter, so a change coming from the
        /// configuration manager is not sent back through AssignPort. If the identifier has no
        /// assignment, TryGetValue leaves port null and the displayed port is cleared.
        /// </summary>
        private void OnPortAssignmentChanged(object sender, EventArgs e)
        {
            string port;
            AppResources.ConfigurationManager.PortAssignment.TryGetValue(m_device.Identifier, out port);
            Set(() => Port, ref m_port, port);
        }

        /// <summary>
        /// Reads PortNames from the configuration manager's current UserState at each get, so
        /// raising Ports is enough to refresh the list.
        /// </summary>
        public List<String> Ports
        {
            get
            {
                return AppResources.ConfigurationManager.UserState.PortNames;
            }
        }

        String m_port;
        public String Port
        {
            get
            {
                return m_port;
            }
            set
            {
                // Set returns true only when the value actually changes, so choosing the
                // already-assigned port does not call AssignPort again.
                if (Set(() => Port, ref m_port, value))
                    AppResources.ConfigurationManager.AssignPort(m_device, value);
            }
        }

        public CalStatus? OSLCalStatus
        {
            get
            {
                return m_device.OSLCalStatus;
            }
        }

        public bool IsIdentifying
        {
            get
            {
                return m_device.IsIdentifying;
            }
        }

        RelayCommand m_identifyCommand;
        public RelayCommand IdentifyCommand
        {
            get
            {
                return m_identifyCommand ?? (m_identifyCommand = new RelayCommand(
                    () => { m_device.Identify(); })
                    );
            }
        }


        public String Model
        {
            get
            {
                return m_device.Model;
            }
        }

        public String ModelBuild
        {
            get
            {
                // Gives "" when Model is null or empty; otherwise Model "X" with Build 3 gives
                // "X-3".
                return String.IsNullOrEmpty(m_device.Model) ? "" : string.Format("{0}-{1}", m_device.Model, m_device.Build);
            }
        }

        public String SerialNumber
        {
            get
            {
                return m_device.Identifier;
            }
        }

        public String FirmwareVersion
        {
            get
            {
                return m_device.FirmwareVersion;
            }
        }

        public String CalibrationDate
        {
            get
            {
                // Uses a custom pattern: the day without a leading zero, the abbreviated month
                // name and a four-digit year.
                return String.Format("{0:d MMM yyyy}", m_device.CalibrationDate);
            }
        }

        public double LoadingProgress
        {
            get
            {
                return m_device.LoadingProgress;
            }
        }

        public String LoadingProgressDescription
        {
            get
            {
                switch (m_device.IVAState)
                {
                    case IVAState.DownloadingCalibration:
                        return Strings.T("Devices_LoadingFactoryCalibration");
                    case IVAState.UploadingFirmware:
                        var firmware = AppResources.DeviceManager.GetFirmwareVersion(m_device.IVA);
                        // A device firmware version below the manager's FirmwareVersion shows the
                        // upgrade text. An equal or higher version shows the downgrade text.
                        return firmware < AppResources.DeviceManager.FirmwareVersion ? 
                            Strings.T("Devices_FirmwareUpgrade", AppResources.DeviceManager.FirmwareVersion) : 
                            Strings.T("Devices_FirmwareDowngrade", AppResources.DeviceManager.FirmwareVersion);
                    case IVAState.Rediscovering:
                        return Strings.T("Devices_Restarting");
                    default:
                        return string.Empty;
                }
            }
        }

        public bool IsConnecting
        {
            get
            {
                return m_device.State == DeviceState.Connecting;
            }
        }

        public bool IsLoadingCalibration
        {
            get
            {
                // Reports true only while connecting and after some progress has been reported; a
                // progress of 0 counts as plain connecting.
                return m_device.State == DeviceState.Connecting && m_device.LoadingProgress > 0;
            }
        }

        public bool IsConnected
        {
            get
            {
                return m_device.State == DeviceState.Connected;
            }
        }

        RelayCommand m_toggleConnectionCommand;
        public RelayCommand ToggleConnectionCommand
        {
            get
            {
                // The command is disabled in the Extant and Connecting states. When enabled, it
                // disconnects a connected device and otherwise connects it, in both cases by the
                // device identifier.
                return m_toggleConnectionCommand ?? (m_toggleConnectionCommand = new RelayCommand(
                    () => { if (IsConnected) m_deviceManager.Disconnect(SerialNumber, false); else m_deviceManager.Connect(SerialNumber); },
                    () => m_device.State != DeviceState.Extant && m_device.State != DeviceState.Connecting
                    ));
            }

        }

        /// <summary>
        /// The RSSI range, in the model's units, that is mapped onto the Bluetooth signal icons.
        /// </summary>
        const int RSSI_MIN = -90;
        const int RSSI_MAX = -50;
        
        bool m_detailsVisible;
        public bool DetailsVisible
        {
            get
            {
                return m_detailsVisible;
            }
            // Raises the change on every assignment, even if the value is unchanged;
            // DevicesViewModel only assigns after its own value has changed.
            set
            {
                m_detailsVisible = value;
                RaisePropertyChanged(() => DetailsVisible);
            }
        }

        public String ConnectionTypeResourceId
        {
            get
            {
                ConnectionType state = m_device.ConnectionType;

                switch (state)
                {
                    case ConnectionType.Simulation:
                        return "iconSmiley";
                    case ConnectionType.USB:
                        return "iconUSB";
                    case ConnectionType.Bluetooth:
                        // The RSSI is scaled to a percentage of the range and divided into steps
                        // of 17. For -70: (-70 - -90) * 100 / 40 = 50, and 50 / 17 = 2, giving
                        // "blueSignal2". With no RSSI reading, the plain Bluetooth icon is used.
                        int? strength = m_device.RSSI;
                        if (strength != null)
                        {
                            // (RSSI - min) * 100 / (max - min) / step
                            int signal = ((int)strength - RSSI_MIN) * 100 / (RSSI_MAX - RSSI_MIN) / 17;
                            // Clamps values outside the range. -40 gives 125 / 17 = 7, which
                            // becomes 5. -95 gives -500 / 40 = -12, then -12 / 17 = 0, because
                            // integer division truncates toward zero.
                            signal = Math.Max(0, Math.Min(5, signal));
                            return "blueSignal" + signal;
                        }
                        return "iconBluetooth";
                    default:
                        return "iconBlank";
                }
            }
        }

        public String BatteryIconResourceId
        {
            get
            {
                if (!IsConnected)
                    return "iconBattery";
                // Picks a level from the percentage in steps of 17. 100% gives Floor(5.88) = 5, so
                // a charging device shows "iconBatteryCharging5"; 50% gives 2. A disconnected
                // device gets the base name with no level.
                return "iconBattery" + (m_device.Charging ? "Charging" : "") + Math.Floor(m_device.BatteryPercentage / 17.0);
            }
        }

        public String BatteryDetails
        {
            get
            {
                if (!IsConnected)
                    return Strings.T("Unknown");
                // When not charging, the second placeholder is empty, so the text keeps a trailing
                // space, for example "80% ".
                return String.Format("{0}% {1}", m_device.BatteryPercentage, m_device.Charging ? Strings.T("BatteryCharging") : "");
            }
        }

        RelayCommand m_oslCalibrateCommand;
        public RelayCommand OSLCalibrateCommand
        {
            get
            {
                // Enabled only while the device has an OSLCal. Running it passes that calibration
                // to the calibration view model's IdentifyCommand, selects it there, and then
                // switches navigation to the Calibration page shortcut.
                return m_oslCalibrateCommand ?? (m_oslCalibrateCommand = new RelayCommand(
                    () =>
                    {
                        AppResources.CalibrationViewModel.IdentifyCommand.Execute(m_device.OSLCal);
                        AppResources.CalibrationViewModel.SelectedCal = m_device.OSLCal;
                        // First expects a Calibration shortcut to exist in PageShortcuts; with
                        // none, it throws InvalidOperationException.
                        AppResources.NavigationViewModel.SelectedPage = AppResources.NavigationViewModel.PageShortcuts.First(item => item.PageType == NavigationViewModel.PageType.Calibration);
                    },
                    () => m_device.OSLCal != null
                    ));
            }
        }
    }
}
