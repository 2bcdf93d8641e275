/*
 * Keeps an observable list of DeviceViewModel items that mirrors the devices known to a
 * DeviceManager. Manager add and remove events are applied on the main thread, and existing
 * devices are loaded at construction. It also exposes a scan toggle that starts or stops
 * discovery, and a details toggle that pushes one visibility flag to every item in the list.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Mirotix.Platform;

namespace IVAApp
{
    [Preserve(AllMembers = true)]
    public class DevicesViewModel : ViewModelBase
    {
        RelayCommand m_detailsCommand;
        public RelayCommand DetailsCommand
        {
            get
            {
                // Both toggle commands are enabled only when the navigation pane is pinned or
                // hidden.
                return m_detailsCommand ?? (m_detailsCommand = new RelayCommand(
                    () => { DetailsVisible = !DetailsVisible; },
                    () => AppResources.NavigationViewModel.NavPinned || !AppResources.NavigationViewModel.NavVisible)
                    );
            }
        }

        RelayCommand m_scanCommand;
        public RelayCommand ScanCommand
        {
            get
            {
                return m_scanCommand ?? (m_scanCommand = new RelayCommand(
                    () => { IsScanning = !IsScanning; },
                    () => AppResources.NavigationViewModel.NavPinned || !AppResources.NavigationViewModel.NavVisible)
                    );
            }
        }

        DeviceManager m_deviceManager;

        public DevicesViewModel(DeviceManager deviceManager)
        {
            m_deviceManager = deviceManager;

            Devices = new ObservableCollection<DeviceViewModel>();
            // Only the manager's "IsScanning" change is forwarded; it refreshes both the flag and
            // the scan button text.
            m_deviceManager.PropertyChanged += (s, e) =>
            {
                switch (e.PropertyName)
                {
                    case "IsScanning":
                        RaisePropertyChanged(() => IsScanning);
                        RaisePropertyChanged(() => ScanButtonText);
                        break;
                }
            };
            // The handlers are attached before existing devices are replayed. A device reported
            // both ways is added once, because OnDeviceAdded checks for duplicates.
            m_deviceManager.DeviceAdded += OnDeviceAdded;
            m_deviceManager.DeviceRemoved += OnDeviceRemoved;
            foreach (var device in m_deviceManager.Devices.Values)
                OnDeviceAdded(this, new EventArgs<DeviceModel>(device));
        }

        public ObservableCollection<DeviceViewModel> Devices { get; private set; }

        bool m_detailsVisible;
        public bool DetailsVisible
        {
            get
            {
                return m_detailsVisible;
            }
            private set
            {
                // Set returns true only on an actual change; only then is the button text raised
                // and the value copied to each current item.
                if (Set(ref m_detailsVisible, value))
                {
                    RaisePropertyChanged(() => DetailsButtonText);
                    foreach (var item in Devices)
                        item.DetailsVisible = m_detailsVisible;
                }
            }
        }

        public String DetailsButtonText
        {
            get
            {
                return DetailsVisible ? "HideDetails" : "ShowDetails";
            }
        }

        public String IVANotListedNote
        {
            get
            {
                return "Devices_IVANotListedNote";
            }
        }

        public bool IsScanning
        {
            get
            {
                return m_deviceManager.IsScanning;
            }
            // The setter does not store anything; it asks the manager to start or stop discovery.
            // The getter changes when the manager raises IsScanning.
            private set
            {
                if (value)
                    m_deviceManager.StartDiscovery();
                else
                    m_deviceManager.StopDiscovery();
            }
        }

        public String ScanButtonText
        {
            get
            {
                return IsScanning ? "Devices_StopScanning" : "Devices_Scan";
            }
        }

        private void OnDeviceAdded(object sender, EventArgs<DeviceModel> e)
        {
            AppResources.MainThreadDispatcher.Invoke(() =>
            {
                // Skips a device whose identifier already matches an item's SerialNumber, so
                // repeated add events do not create duplicates.
                if (Devices.FirstOrDefault(item => item.SerialNumber == e.Value.Identifier) == null)
                    Devices.Add(new DeviceViewModel(this, e.Value, m_deviceManager));
            });
        }

        private void OnDeviceRemoved(object sender, EventArgs<DeviceModel> e)
        {
            AppResources.MainThreadDispatcher.Invoke(() =>
            {
                // First requires a matching item; a removal for an identifier that is not in the
                // list throws InvalidOperationException.
                Devices.Remove(Devices.First(item => item.SerialNumber == e.Value.Identifier));
            });
        }
    }
}
