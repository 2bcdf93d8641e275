using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Gardezo.IVACore;
using IVAApp.Data;
using IVAApp.Notifications;
using System.Collections.Generic;
using Mirotix.Platform;
using Range = Mirotix.Platform.Range;
using Mirotix.Platform.Plots;
using Mirotix.Platform.Units;

namespace IVAApp
{
	/// <summary>
	/// App ConfigurationManager.
	/// 
	/// Apply device settings - or not, when no device - depending on
	/// user state.
	/// 
	/// But storage of user state is independent of devices.
	/// </summary>
	public class ConfigurationManager
	{
		private enum Operation { Load, Store, Export };
		
		private UserStateModel m_userState = null;
		private Repository m_repository = null;
		private NotificationManager m_notificationManager = null;
		private DeviceManager m_deviceManager = null;
		private FeatureManager m_featureManager = null;
		private readonly string PORT_ASSIGNMENT_FILE = Path.Combine(IVAResources.DATA_PATH, "PortAssignment.xml");
		private Dictionary<string, string> m_portAssignment = new Dictionary<string, string>();
		
		/// <summary>
		/// Construct a new instance.
		/// </summary>
		public ConfigurationManager(NotificationManager notificationManager, DeviceManager deviceManager, FeatureManager featureManager)
		{
			m_notificationManager = notificationManager;
			m_deviceManager = deviceManager;
			m_featureManager = featureManager;

			// read in port assignment file
			ReadPortAssignment();

			// Open the store
			m_repository = new Repository(Path.Combine(IVAResources.DATA_PATH, "Store.db"), false);

			// Restoring the stored notifications (InsertNotification) raises none of these.
			m_notificationManager.NotificationAdded += OnNotificationAdded;
			m_notificationManager.NotificationRemoved += OnNotificationRemoved;
			m_notificationManager.NotificationsCleared += OnNotificationsCleared;

			if (!m_repository.UpgradeResult.Success)
			{
				m_repository.Clear();

				// Apply factory settings
				CreateAppState();
				ResetUserState();
			}
			else
			{
				// Get all notifications
				foreach (var id in m_repository.Notifications)
				{
					Notification notification = m_repository.GetNotification(id);
					
					// Throw away all the notifications which are not _living in notification center_ any more. That is, non clearable, alarms or battery warnings.
					if (!notification.IsClearable || notification.Type == NotificationType.Alarm || notification.Type == NotificationType.BatteryWarning || notification.Type == NotificationType.Unspecified)
						m_repository.RemoveNotification(notification);
					else
						m_notificationManager.InsertNotification(notification);
				}

				// Read persistent state 
				if (m_repository.AppState == null)
				{
					CreateAppState();
				}
				else
				{
					// The store holds only ids; the app state must be materialised before the user
					// state, because GetUserState takes it as a parent reference.
					AppState = m_repository.GetAppState( m_repository.AppState );
				}

				// (UserState has a reference to AppState, so we load AppState first)
				UserState = m_repository.GetUserState( AppState, m_repository.UserState );
				
				//ensure valid state
				m_featureManager.CoerceUserState(UserState, null);

				// Load mode attaches change handlers to every port, mode, limit and the stimulus
				// without writing anything back, since the rows already exist in the store.
				AddUserState( UserState, Operation.Load, null );
			}

			// Monitor state change
			AppState.PropertyChanged += OnAppStatePropertyChanged;

			// Handlers are attached before replaying the existing devices, so a device that
			// arrives during the loop is not missed; already known devices are fed through
			// OnDeviceAdded by hand.
			m_deviceManager.DeviceAdded += OnDeviceAdded;
			m_deviceManager.DeviceRemoved += OnDeviceRemoved;
			foreach (KeyValuePair<string, DeviceModel> pair in m_deviceManager.Devices)
				OnDeviceAdded(this, new EventArgs<DeviceModel>(pair.Value));
			
			// Check version and clear notifications if different
			string lastVersion = AppState.LastRunVersion;
			// The previous version is captured before CheckAndUpdateVersion overwrites it, so
			// FireSoftwareUpgraded is told which version the app is coming from.
			AppStateModel.VersionChange change = AppState.CheckAndUpdateVersion();
			// Only a relaunch of the same version keeps the restored notifications; a new install,
			// upgrade or any other change clears them all.
			if (change != AppStateModel.VersionChange.Unchanged)
				m_notificationManager.ClearNotifications();
			
			if (change == AppStateModel.VersionChange.New || change == AppStateModel.VersionChange.Upgrade)
				m_featureManager.FireSoftwareUpgraded(lastVersion);
		}

		/// <summary>
		/// Returns the app state
		/// </summary>
		public AppStateModel AppState { get; private set; }

		/// <summary>
		/// Occurs when the user state is replaced.
		/// </summary>
		public event EventHandler UserStateChanged;

		/// <summary>
		/// Returns the user state
		/// </summary>
		public UserStateModel UserState
		{
			get
			{
				return m_userState;
			}
			private set
			{
				// Replacing the state moves every device: devices (a port keeps a disconnected one
				// too) are released from the old state's ports first, then the connected ones are
				// reassigned on the new state, so no port keeps pointing at a device from a disposed state.
				if (m_userState != value)
				{
					// If there is a connected device...
					if (m_userState != null)
					{
						// ... then tear down objects connected to the device.
						foreach (KeyValuePair<string, DeviceModel> pair in m_deviceManager.Devices)
						{
							DeviceModel device = pair.Value;
							RemoveDevice(device);
						}
						
						// Dispose old object.
						m_userState.Dispose();
					}

					// Set field.
					m_userState = value;
					
					// If there is a connected device...
					foreach (KeyValuePair<string, DeviceModel> pair in m_deviceManager.Devices)
					{
						DeviceModel device = pair.Value;
						if (device.State == DeviceState.Connected)
							AddDevice(device);
					}
					
					// Let UI objects know the state has been replaced.
					EventHandler handler = UserStateChanged;
					if (handler != null)
						handler(this, EventArgs.Empty);
				}
			}
		}
		
		#region Public methods
		/// <summary>
		/// Returns a new identifier.
		/// </summary>
		public static string NewId()
		{
			return Guid.NewGuid().ToString();
		}

		/// <summary>
		/// Creates the app state.
		/// </summary>
		private void CreateAppState()
		{
			AppState = new AppStateModel();
			m_repository.PutAppState(AppState);
			m_repository.AppState = AppState.Id;
		}

		/// <summary>
		/// Resets the user configuration to factory defaults.
		/// </summary>
		public void ResetUserState()
		{
			UserStateModel state = new UserStateModel();
			state.Stimulus = new StimulusModel(state);
			CreateReturnLossTrace(CreateChannel(CreateMode(AppState, state, Strings.T("ReturnLossMode_Title"))));
			CreateCableLossTrace(CreateChannel(CreateMode(AppState, state, Strings.T("CableLossMode_Title"))));
			CreateDTFTrace(CreateChannel(CreateMode(AppState, state, Strings.T("DTFMode_Title"))));
			CreateSpectrumTrace(CreateChannel(CreateMode(AppState, state, Strings.T("SpectrumMode_Title"))));
			
			// From this point on, the new state will be saved to the store, so remove the old state.
			if (UserState != null)
			{
				// The store's user state pointer is cleared before the old rows are removed, so an
				// interruption never leaves the pointer naming deleted rows.
				m_repository.UserState = null;
				RemoveUserState(UserState);
				// Clearing SelectedMode happens after RemoveUserState has unhooked the handlers,
				// so this change is not written to the store.
				UserState.SelectedMode = null;
			}
			
			// From now on, the new state will be saved to the store.
			AddUserState(state, Operation.Store, m_repository);
			m_repository.UserState = state.Id;
			// Assigning the property last moves connected devices onto the new state and raises
			// UserStateChanged.
			UserState = state;
		}
		
		/// <summary>
		/// This method is called when application state is to be rolled back to its last persistent form.
		/// </summary>
		public void ReloadUserState()
		{
			UserStateModel state;
			// Rolling back works by exporting the live objects to a throwaway in-memory database
			// and reading them back, which yields a fresh object graph with new instances but the
			// same ids.
			using (Repository memory = new Repository(":memory:", false))
			{
				// Export writes without hooking handlers, so the in-memory copy adds no
				// subscriptions to the live state.
				AddUserState(UserState, Operation.Export, memory);
				state = memory.GetUserState(AppState, UserState.Id);
			}
			
			// From this point on, the new state will be saved to the store, so remove the old state.
			m_repository.UserState = null;
			RemoveUserState(UserState);
			UserState.SelectedMode = null;
			
			// From now on, the new state will be saved to the store.
			AddUserState(state, Operation.Store, m_repository);
			m_repository.UserState = state.Id;
			UserState = state;
		}
		
		/// <summary>
		/// Imports a state file.
		/// </summary>
		public UpgradeResult ImportUserState(string fileName)
		{
			if (!File.Exists(fileName))
				throw new FileNotFoundException("State file does not exist.", fileName);
				
			UpgradeResult result;
			UserStateModel state;
			// The file is opened for import with the second argument true, unlike the main store;
			// an unsuccessful upgrade returns its result with the current state untouched.
			using (Repository file = new Repository(fileName, true))
			{
				result = file.UpgradeResult;
				
				if (!result.Success)
				{
					// Returning here leaves UserState and the store exactly as they were.
					return result;
				}
				
				state = file.GetUserState(AppState, file.UserState);
			}
			
			//ensure valid state
			m_featureManager.CoerceUserState(state, result);

			// From this point on, the new state will be saved to the store, so remove the old state.
			m_repository.UserState = null;
			RemoveUserState(UserState);
			UserState.SelectedMode = null;
			
			// From now on, the new state will be saved to the store.
			AddUserState(state, Operation.Store, m_repository);
			m_repository.UserState = state.Id;
			UserState = state;
			
			return result;
		}
		
		/// <summary>
		/// Exports a state file.
		/// </summary>
		public void ExportUserState(string fileName)
		{
			// An existing file is deleted first so the export starts from an empty database rather
			// than merging with old rows.
			if (File.Exists(fileName))
				File.Delete(fileName);
			using (Repository file = new Repository(fileName, false))
			{
				AddUserState(UserState, Operation.Export, file);
				// The exported file records which user state it holds, which ImportUserState reads
				// back through file.UserState.
				file.UserState = UserState.Id; 
			}
		}
		
		/// <summary>
		/// Creates a new mode and adds it to the state.
		/// </summary>
		public static ModeModel CreateMode(AppStateModel appState, UserStateModel userState, string name)
		{
			ModeModel mode = new ModeModel(appState, userState, name);
			userState.AddMode(mode);
			return mode;
		}

		/// <summary>
		/// Creates a new channel and adds it to the mode.
		/// </summary>
		public static ChannelModel CreateChannel(ModeModel mode)
		{
			// Default sweep range 560000 to 2750000 with 201 points; the units of the range come
			// from Range and ChannelModel.
			ChannelModel channel = new ChannelModel(mode, new Range(ChannelRange.MIN_FREQ_kHz, ChannelRange.MAX_FREQ_kHz), 201, 1);
			mode.AddChannel(channel);
			return channel;
		}
		
		/// <summary>
		/// Create a new trace and add it to the channel.
		/// </summary>
		public static TraceModel CreateReturnLossTrace(ChannelModel channel)
		{
			// GetPortByName with true is used to obtain "Port 1" and "Port 2" for every default
			// trace.
			TraceModel trace = new TraceModel(channel, MeasurementType.ReturnLoss, Unit.dB, channel.Mode.UserState.GetPortByName("Port 1", true), channel.Mode.UserState.GetPortByName("Port 2", true));
			channel.AddTrace(trace);
			return trace;
		}
		public static TraceModel CreateCableLossTrace(ChannelModel channel)
		{
			TraceModel trace = new TraceModel(channel, MeasurementType.CableLoss, Unit.dB, channel.Mode.UserState.GetPortByName("Port 1", true), channel.Mode.UserState.GetPortByName("Port 2", true));
			channel.AddTrace(trace);
			return trace;
		}
		public static TraceModel CreateDTFTrace(ChannelModel channel)
		{
			TraceModel trace = new TraceModel(channel, MeasurementType.DTF, Unit.dB, channel.Mode.UserState.GetPortByName("Port 1", true), channel.Mode.UserState.GetPortByName("Port 2", true));
			channel.AddTrace(trace);
			return trace;
		}
		public static TraceModel CreateSpectrumTrace(ChannelModel channel)
		{
			TraceModel trace = new TraceModel(channel, MeasurementType.Spectrum, Unit.dBm, channel.Mode.UserState.GetPortByName("Port 1", true), channel.Mode.UserState.GetPortByName("Port 2", true));
			channel.AddTrace(trace);
			return trace;
		}
		public static TraceModel CreateTransmissionTrace(ChannelModel channel)
		{
			TraceModel trace = new TraceModel(channel, MeasurementType.Transmission, Unit.dB, channel.Mode.UserState.GetPortByName("Port 1", true), channel.Mode.UserState.GetPortByName("Port 2", true));
			channel.AddTrace(trace);
			return trace;
		}
		#endregion
		
		#region Persistence
		
		void OnAppStatePropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			m_repository.PutAppState((AppStateModel) sender);
		}
		
		/// <summary>
		/// Operation decides two things: Load skips writing (rows exist), Export skips subscribing
		/// (target is a copy). Store does both.
		/// </summary>
		private void AddUserState(UserStateModel state, Operation operation, Repository repository)
		{
			// Add existing objects.
			foreach (PortModel port in state.Ports)
				AddPort(port, operation, repository);
			foreach (ModeModel mode in state.Modes)
				AddMode(mode, operation, repository);
			// Every child is stored before PutUserState writes the state row that refers to them.
			foreach (Mirotix.Platform.Plots.Limit limit in state.Limits)
				AddLimit(limit, operation, repository);
			AddStimulus(state.Stimulus, operation, repository);

			// Store the new state if requested.
			if (operation != Operation.Load)
				repository.PutUserState(state);
			
			// Monitor future changes if requested.
			if (operation != Operation.Export)
			{
				// Monitor state change.
				state.PropertyChanged += OnUserStatePropertyChanged;

				// Monitor collection changes.
				state.PortAdded += OnPortAdded;
				state.PortRemoved += OnPortRemoved;
				state.ModeAdded += OnModeAdded;
				state.ModeRemoved += OnModeRemoved;
				state.LimitAdded += OnLimitAdded;
				state.LimitRemoved += OnLimitRemoved;
				state.TagsetTagAdded += OnTagsetTagAdded;
				state.TagsetTagRemoved += OnTagsetTagRemoved;
				state.TagsetCleared += OnTagsetCleared;
			}
		}
		
		/// <summary>
		/// Handlers are removed before rows are deleted, so the deletions cannot trigger new writes
		/// for this state.
		/// </summary>
		private void RemoveUserState(UserStateModel state)
		{
			// Ignore future changes - either from state or collections.
			state.PropertyChanged -= OnUserStatePropertyChanged;
			state.PortAdded -= OnPortAdded;
			state.PortRemoved -= OnPortRemoved;
			state.ModeAdded -= OnModeAdded;
			state.ModeRemoved -= OnModeRemoved;
			state.LimitAdded -= OnLimitAdded;
			state.LimitRemoved -= OnLimitRemoved;
			state.TagsetTagAdded -= OnTagsetTagAdded;
			state.TagsetTagRemoved -= OnTagsetTagRemoved;
			state.TagsetCleared -= OnTagsetCleared;
			
			// Clear out all state.
			m_repository.RemoveUserState(state);
			foreach (PortModel port in state.Ports)
				RemovePort(port);
			foreach (ModeModel mode in state.Modes)
				RemoveMode(mode);
			foreach (Mirotix.Platform.Plots.Limit limit in state.Limits)
				RemoveLimit(limit);
			RemoveStimulus(state.Stimulus);
		}
		
		void OnUserStatePropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			m_repository.PutUserState((UserStateModel) sender);
		}
		
		void OnPortAdded(object sender, EventArgs<PortModel> e)
		{
			AddPort(e.Value, Operation.Store, m_repository);
			
			// Updating the user state will persist the addition.
			m_repository.PutUserState((UserStateModel) sender);
		}
		
		private void AddPort(PortModel port, Operation operation, Repository repository)
		{
			// Store the new port if requested.
			if (operation != Operation.Load)
				repository.PutPort(port);
			
			// Monitor future changes if requested.
			if (operation != Operation.Export)
				port.PropertyChanged += OnPortPropertyChanged;
		}
		
		void OnPortRemoved(object sender, EventArgs<PortModel> e)
		{
			// Updating the user state will persist the onRemoval.
			m_repository.PutUserState((UserStateModel) sender);
			RemovePort(e.Value);
		}
		
		private void RemovePort(PortModel port)
		{
			port.PropertyChanged -= OnPortPropertyChanged;
			m_repository.RemovePort(port);
		}

		void OnPortPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			m_repository.PutPort((PortModel) sender, e.PropertyName);
		}
		
		void OnModeAdded(object sender, EventArgs<ModeModel> e)
		{
			AddMode(e.Value, Operation.Store, m_repository);
			
			// Updating the user state will persist the addition.
			m_repository.PutUserState((UserStateModel) sender);
		}
		
		private void AddMode(ModeModel mode, Operation operation, Repository repository)
		{
			// Add existing objects.
			foreach (ChannelModel channel in mode.Channels)
				AddChannel(channel, operation, repository);

			// Store the new mode if requested.
			if (operation != Operation.Load)
				repository.PutMode(mode);

			// Monitor future changes if requested.
			if (operation != Operation.Export)
			{
				// Monitor state change.
				mode.PropertyChanged += OnModePropertyChanged;

				// Monitor collection changes.
				mode.ChannelAdded += OnChannelAdded;
				mode.ChannelRemoved += OnChannelRemoved;
			}
		}
		
		void OnModeRemoved(object sender, EventArgs<ModeModel> e)
		{
			// Updating the user state will persist the onRemoval.
			m_repository.PutUserState((UserStateModel) sender);
			RemoveMode(e.Value);
		}
		
		private void RemoveMode(ModeModel mode)
		{
			// Ignore future changes - either from state or collections.
			mode.PropertyChanged -= OnModePropertyChanged;
			mode.ChannelAdded -= OnChannelAdded;
			mode.ChannelRemoved -= OnChannelRemoved;

			// Clear out all state.
			m_repository.RemoveMode(mode);
			foreach (ChannelModel channel in mode.Channels)
				RemoveChannel(channel);
		}
		
		void OnModePropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			m_repository.PutMode((ModeModel) sender, e.PropertyName);
		}
		
		void OnChannelAdded(object sender, EventArgs<ChannelModel> e)
		{
			AddChannel(e.Value, Operation.Store, m_repository);
			
			// Updating the mode will persist the addition.
			m_repository.PutMode((ModeModel) sender);
		}
		
		private void AddChannel(ChannelModel channel, Operation operation, Repository repository)
		{
			// Add existing objects.
			foreach (TraceModel trace in channel.Traces)
				AddTrace(trace, operation, repository);

			// Store the new channel if requested.
			if (operation != Operation.Load)
				repository.PutChannel(channel);

			// Monitor future changes if requested.
			if (operation != Operation.Export)
			{
				// Monitor state change.
				channel.PropertyChanged += OnChannelPropertyChanged;

				// Monitor collection changes.
				channel.TraceAdded += OnTraceAdded;
				channel.TraceRemoved += OnTraceRemoved;
			}
		}
		
		void OnChannelRemoved(object sender, EventArgs<ChannelModel> e)
		{
			// Updating the mode will persist the onRemoval.
			m_repository.PutMode((ModeModel) sender);
			RemoveChannel(e.Value);
		}
		
		private void RemoveChannel(ChannelModel channel)
		{
			// Ignore future changes - either from state or collections.
			channel.PropertyChanged -= OnChannelPropertyChanged;
			channel.TraceAdded -= OnTraceAdded;
			channel.TraceRemoved -= OnTraceRemoved;

			// Clear out all state.
			m_repository.RemoveChannel(channel);
			foreach (TraceModel trace in channel.Traces)
				RemoveTrace(trace);
		}
		
		void OnChannelPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			m_repository.PutChannel((ChannelModel) sender, e.PropertyName);
		}
		
		void OnTraceAdded(object sender, EventArgs<TraceModel> e)
		{
			AddTrace(e.Value, Operation.Store, m_repository);

			// Updating the channel will persist the addition.
			m_repository.PutChannel((ChannelModel) sender);
		}
		
		private void AddTrace(TraceModel trace, Operation operation, Repository repository)
		{
			// Add existing objects.
			foreach (MarkerModel marker in trace.Markers)
				AddMarker(marker, operation, repository);

			// Store the new trace if requested.
			if (operation != Operation.Load)
				repository.PutTrace(trace);
			
			// Monitor future changes if requested.
			if (operation != Operation.Export)
			{
				// Monitor state change.
				trace.PropertyChanged += OnTracePropertyChanged;

				// Monitor collection changes.
				trace.MarkerAdded += OnMarkerAdded;
				trace.MarkerRemoved += OnMarkerRemoved;

				// Update limit warnings.
				trace.UpdateLimitWarnings();
			}
		}
		
		void OnTraceRemoved(object sender, EventArgs<TraceModel> e)
		{
			// Updating the channel will persist the onRemoval.
			m_repository.PutChannel((ChannelModel) sender);
			RemoveTrace(e.Value);
		}
		
		private void RemoveTrace(TraceModel trace)
		{
			// Ignore future changes - either from state or collections.
			trace.PropertyChanged -= OnTracePropertyChanged;
			trace.MarkerAdded -= OnMarkerAdded;
			trace.MarkerRemoved -= OnMarkerRemoved;
			
			// Clear out all state.
			m_repository.RemoveTrace(trace);
			foreach (MarkerModel marker in trace.Markers)
				RemoveMarker(marker);
		}
		
		void OnTracePropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			m_repository.PutTrace((TraceModel) sender, e.PropertyName);
		}
		
		void OnMarkerAdded(object sender, EventArgs<MarkerModel> e)
		{
			AddMarker(e.Value, Operation.Store, m_repository);
			
			// Updating the trace will persist the addition.
			m_repository.PutTrace((TraceModel) sender);
		}
		
		private void AddMarker(MarkerModel marker, Operation operation, Repository repository)
		{
			// Store the new marker if requested.
			if (operation != Operation.Load)
				repository.PutMarker(marker);
			
			// Monitor future changes if requested.
			if (operation != Operation.Export)
				marker.PropertyChanged += OnMarkerPropertyChanged;
		}
		
		void OnMarkerRemoved(object sender, EventArgs<MarkerModel> e)
		{
			// Updating the trace will persist the onRemoval.
			m_repository.PutTrace((TraceModel) sender);
			RemoveMarker(e.Value);
		}
		
		private void RemoveMarker(MarkerModel marker)
		{
			marker.PropertyChanged -= OnMarkerPropertyChanged;
			m_repository.RemoveMarker(marker);
		}
		
		void OnMarkerPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			m_repository.PutMarker((MarkerModel) sender, e.PropertyName);
		}
		
		void OnLimitAdded(object sender, EventArgs<Limit> e)
		{
			AddLimit(e.Value, Operation.Store, m_repository);
			// Limits use "as" casts, so a sender of another type reaches the repository as null
			// rather than throwing.
			m_repository.PutUserState(sender as UserStateModel);
		}
		
		private void AddLimit(Limit limit, Operation operation, Repository repository)
		{
			// Store the new limit if requested.
			if (operation != Operation.Load)
				repository.PutLimit(limit);
			
			// Monitor future changes if requested.
			if (operation != Operation.Export)
				limit.PropertyChanged += OnLimitPropertyChanged;
		}
		
		void OnLimitRemoved(object sender, EventArgs<Limit> e)
		{
			RemoveLimit(e.Value);
			m_repository.PutUserState(sender as UserStateModel);
		}
		
		private void RemoveLimit(Limit limit)
		{
			limit.PropertyChanged -= OnLimitPropertyChanged;
			m_repository.RemoveLimit(limit);
		}

		void OnLimitPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			m_repository.PutLimit(sender as Limit, e.PropertyName);
		}
		#endregion
		
		#region FRU
		void OnTagsetTagAdded(object sender, TagEventArgs e)
		{
			m_repository.PutUserState((UserStateModel) sender);
		}
		
		void OnTagsetTagRemoved(object sender, TagEventArgs e)
		{
			m_repository.PutUserState((UserStateModel) sender);
		}
		
		void OnTagsetCleared(object sender, TagEventArgs e)
		{
			m_repository.PutUserState((UserStateModel) sender);
		}
		#endregion
		
		#region NotificationManager
		void OnNotificationAdded(object sender, EventArgs<Notification> e)
		{
			m_repository.PutNotification(e.Value);
		}
		
		void OnNotificationRemoved(object sender, EventArgs<Notification> e)
		{
			m_repository.RemoveNotification(e.Value);
		}
		
		void OnNotificationsCleared(object sender, EventArgs e)
		{
			// Clear out all the notification data.
			m_repository.ClearNotifications();
		}
		
		#endregion
		
		#region Port Assignment
		public event EventHandler PortAssignmentChanged;
		
		public System.Collections.Generic.IReadOnlyDictionary<string, string> PortAssignment
		{
			get { return m_portAssignment; }
		}
		
		/// <summary>
		/// Assigns a port to a device.
		/// </summary>
		public void AssignPort(DeviceModel device, string portName)
		{
			AssignPort(device, portName, true);
		}
		
		private void AssignPort(DeviceModel device, string portName, bool portNameRequired)
		{
			// A device holds at most one port; its old port is detached now but released only
			// after the new one is assigned, so GetUnassignedPort cannot hand the same port back.
			PortModel oldPort = UserState.GetPortByDevice(device);
			
			// If the device is assigned the specified port, then done.
			if (oldPort != null)
			{
				if (oldPort.Name == portName)
					return;
				oldPort.Device = null;
			}
			
			// Look for the specified port, or get a new one.
			PortModel newPort = portName != null ? UserState.GetPortByName(portName, true) : UserState.GetUnassignedPort();
			
			
			// If the specified port is taken...
			if (newPort.Device != null)
			{
				// Look for the case where a device is trying to change itself to the same port number.
				if (newPort.Device == device)
				{
					// Release the port and return.
					UserState.ReleasePort(newPort);
					return;
				}
				
				// If a specific port was required...
				if (portNameRequired)
				{
					// Move the other device to a new port
					PortModel otherPort = UserState.GetUnassignedPort();

					lock (m_portAssignment)
						m_portAssignment[newPort.Device.Identifier] = otherPort.Name;

					DeviceModel otherDevice = newPort.Device;
					newPort.Device = null;
					otherPort.Device = otherDevice;
					UserState.ReleasePort(newPort);
				}
				
				// Otherwise...
				else
				{
					// Release the specified port back to the store
					UserState.ReleasePort(newPort);
					
					// Get a new one instead
					newPort = UserState.GetUnassignedPort();
				}
			}

			// Make the assignment.
			lock (m_portAssignment)
				m_portAssignment[device.Identifier] = newPort.Name;
			newPort.Device = device;
			// Every assignment rewrites PortAssignment.xml before listeners are told.
			FirePortAssignmentChanged();
			
			// Release the old port back to the store.
			if (oldPort != null)
				UserState.ReleasePort(oldPort);
		}
		
		private void OnDeviceAdded(object sender, EventArgs<DeviceModel> e)
		{
			e.Value.PropertyChanged += OnDevicePropertyChanged;
		}
		
		private void OnDeviceRemoved(object sender, EventArgs<DeviceModel> e)
		{
			e.Value.PropertyChanged -= OnDevicePropertyChanged;
		}
		
		private void OnDevicePropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// Only State transitions matter: Disappeared frees the port, Connected assigns one;
			// other states are ignored.
			if (e.PropertyName == "State")
			{
				DeviceModel device= (DeviceModel) sender;
				switch (device.State)
				{
					case DeviceState.Disappeared:
					{
						RemoveDevice(device);
						break;
					}
					case DeviceState.Connected:
					{
						AddDevice(device);
						break;
					}
				}
			}
		}
		
		private void AddDevice(DeviceModel device)
		{
			string portName = null;
			// An unknown device leaves portName null, so AssignPort picks any free port; a
			// remembered name is preferred but not forced.
			m_portAssignment.TryGetValue(device.Identifier, out portName);
			AssignPort(device, portName, false);
		}

		private void RemoveDevice(DeviceModel device)
		{
			PortModel port = UserState.GetPortByDevice(device);
			if (port != null)
			{
				port.Device = null;
				UserState.ReleasePort(port);
			}
		}
		
		private void ReadPortAssignment()
		{
			// Read the persisted port assignments.
			if (File.Exists(PORT_ASSIGNMENT_FILE))
			{
				// The file has a PortAssignment root with Assign elements carrying SerialNumber
				// and Port; a missing root or attribute throws from the constructor.
				XDocument document = XDocument.Load(PORT_ASSIGNMENT_FILE);
				foreach (XElement assign in document.Element("PortAssignment").Elements("Assign"))
					m_portAssignment[assign.Attribute("SerialNumber").Value] = assign.Attribute("Port").Value;
			}
		}
		
		private void WritePortAssignment()
		{
			// Ensure data folder is ready
			Directory.CreateDirectory(Path.GetDirectoryName(PORT_ASSIGNMENT_FILE));
			
			// Write the port assignments.
			lock (m_portAssignment)
			{
				XDocument document = new XDocument(new XDeclaration("1.0","utf-8","yes"),
				                                   new XElement("PortAssignment", m_portAssignment.Select(pair => new XElement("Assign", new XAttribute("SerialNumber", pair.Key), new XAttribute("Port", pair.Value)))));
				                                   
				document.Save(PORT_ASSIGNMENT_FILE);
			}
		}
		
		private void FirePortAssignmentChanged()
		{
			WritePortAssignment();
			EventHandler handler = PortAssignmentChanged;
			if (handler != null)
				handler(null, EventArgs.Empty);
		}
		#endregion

		#region Stimulus
		void AddStimulus(StimulusModel stimulus, Operation operation, Repository repository)
		{
			// Store the new stimulus if requested.
			if (operation != Operation.Load)
				repository.PutStimulus(stimulus);
			
			// Monitor future changes if requested.
			if (operation != Operation.Export)
				stimulus.PropertyChanged += OnStimulusPropertyChanged;
		}

		void RemoveStimulus(StimulusModel stimulus)
		{
			stimulus.PropertyChanged -= OnStimulusPropertyChanged;
			m_repository.RemoveStimulus(stimulus);
		}

		void OnStimulusPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			m_repository.PutStimulus((StimulusModel) sender, e.PropertyName);
		}
		#endregion
	}
}
