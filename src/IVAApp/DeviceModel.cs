using Gardezo.IVACommon;
using Gardezo.IVACore;
using System;
using System.ComponentModel;
using System.Threading;
using Mirotix.Platform;
using Mirotix.Platform.ProtoMan;

namespace IVAApp
{
	/// <summary>
	/// ViewModel: IVA Device
	/// </summary>
	public class DeviceModel : GalaSoft.MvvmLight.ObservableObject
	{
		AbstractIVA m_iva;
		CalibrationModel.OSLCal m_oslCal;

		public const string OSLCalStatusPropertyName = "OSLCalStatus";
		/// <summary>
		/// Status of the OSL calibration; the result can be nothing.
		/// </summary>
		/// <returns>
		/// null      if device has no OSL calibration data
		/// CalStatus otherwise
		/// </returns>
		public CalStatus? OSLCalStatus
		{
			get
			{
				if (m_oslCal == null)
					return null;
				return m_oslCal.Status;
			}
		}

		public DeviceModel(AbstractIVA iva)
		{
			if (iva == null)
			{
				throw new ArgumentNullException("iva");
			}

			m_iva = iva;

			iva.StatusUpdate += OnStatusUpdate;
			iva.PollDataReceived += OnPollDataReceived;
			iva.StateChanged += OnStateChanged;
			iva.ConnectionTypeChanged += OnConnectionTypeChanged;

			// Starts as Disconnected until something else sets the state; the device's own state
			// is tracked separately in IVAState.
			State = DeviceState.Disconnected;
		}

		/// <summary>
		/// Device Information
		/// </summary>
		public AbstractIVA IVA
		{
			get { return m_iva; }
		}

		/// <summary>
		/// Sets the OSL cal.
		/// </summary>
		/// <value>The OSL calibration.</value>
		public CalibrationModel.OSLCal OSLCal
		{
			set
			{
				// Unhook the old calibration first, or it would keep raising status changes for
				// this device after being replaced.
				if(m_oslCal!=null)
				{
					m_oslCal.PropertyChanged -= OnOSLCalPropertyChanged;
				}
				m_oslCal=value;
				if (m_oslCal != null)
				{
					m_oslCal.PropertyChanged += OnOSLCalPropertyChanged;
				}
				// Raised even when the new value is the same instance or null, so bindings always
				// re-read the status after an assignment.
				RaisePropertyChanged(OSLCalStatusPropertyName);
			}

			get { return m_oslCal; }
		}

		/// <summary>
		/// OSL cal changed.
		/// </summary>
		/// <param name="sender">Sender.</param>
		/// <param name="e">E.</param>
		private void OnOSLCalPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// An empty or null property name means all properties changed, so it must be treated
			// like a Status change too.
			if (String.IsNullOrEmpty(e.PropertyName) || e.PropertyName == "Status")
			{
				RaisePropertyChanged(OSLCalStatusPropertyName);
			}
		}

		/// <summary>
		/// Status updated
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="description"></param>
		/// <param name="progress"></param>
		private void OnStatusUpdate(AbstractIVA sender, string description, int progress)
		{
			// Converts the 0-100 progress from the device to the 0-1 range of LoadingProgress; 45
			// becomes 0.45.
			LoadingProgress = progress / 100.0;
		}

		/// <summary>
		/// Poll data received
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void OnPollDataReceived(object sender, EventArgs e)
		{
			Charging = m_iva.Info.Charging;
			BatteryPercentage = m_iva.Info.BatteryPercentage;
		}

		/// <summary>
		/// State changed
		/// </summary>
		/// <param name="device"></param>
		/// <param name="from"></param>
		/// <param name="to"></param>
		private void OnStateChanged(AbstractIVA device, IVAState from, IVAState to)
		{
			// Reads the device's current state rather than trusting the event's target value.
			IVAState = device.State;
		}

		/// <summary>
		/// Connection type changed
		/// </summary>
		/// <param name="iva"></param>
		/// <param name="type"></param>
		private void OnConnectionTypeChanged(AbstractIVA iva, ConnectionType type)
		{
			// ConnectionType reads straight from the device and has no field or setter, so the
			// change has to be raised by hand.
			RaisePropertyChanged(ConnectionTypePropertyName);
		}

		public const string IdentifierPropertyName = "Identifier";

		/// <summary>
		/// Unique device identifier
		/// </summary>
		public string Identifier
		{
			get { return m_iva.Identifier; }
		}

		public const string ConnectionTypePropertyName = "ConnectionType";

		/// <summary>
		/// Device's active connection type
		/// </summary>
		public ConnectionType ConnectionType
		{
			get { return m_iva.ConnType; }
		}

		public const string StatePropertyName = "State";
		DeviceState m_state;

		/// <summary>
		/// Device state to application
		/// </summary>
		public DeviceState State
		{
			get { return m_state; }
			set { Set(StatePropertyName, ref m_state, value); }
		}

		public const string IVAStatePropertyName = "IVAState";
		IVAState m_ivaState;

		/// <summary>
		/// Device state from IVA
		/// </summary>
		public IVAState IVAState
		{
			get { return m_ivaState; }
			set { Set(IVAStatePropertyName, ref m_ivaState, value); }
		}

		public const string ModelPropertyName = "Model";
		string m_model;

		/// <summary>
		/// Device model
		/// </summary>
		public string Model
		{
			get { return m_model; }
			set { Set(ModelPropertyName, ref m_model, value); }
		}

		public const string BuildPropertyName = "Build";
		string m_build;

		/// <summary>
		/// iteration of device
		/// </summary>
		public string Build
		{
			get { return m_build; }
			set { Set(BuildPropertyName, ref m_build, value); }
		}

		public const string FirmwareVersionPropertyName = "FirmwareVersion";
		string m_firmwareVersion;

		/// <summary>
		/// Firmware version running on IVA tablet
		/// </summary>
		public string FirmwareVersion
		{
			get { return m_firmwareVersion; }
			set { Set(FirmwareVersionPropertyName, ref m_firmwareVersion, value); }
		}

		public const string CalibrationDatePropertyName = "CalibrationDate";
		DateTime? m_calibrationDate;

		/// <summary>
		/// Last date on which the device was calibrated
		/// </summary>
		public DateTime? CalibrationDate
		{
			get { return m_calibrationDate; }
			set { Set(CalibrationDatePropertyName, ref m_calibrationDate, value); }
		}

		public const string ChargingPropertyName = "Charging";
		bool m_charging;

		/// <summary>
		/// Whether the battery is currently charging
		/// </summary>
		public bool Charging
		{
			get { return m_charging; }
			set { Set(ChargingPropertyName, ref m_charging, value); }
		}

		public const string BatteryPercentagePropertyName = "BatteryPercentage";
		double m_batteryPercentage;

		/// <summary>
		/// Batter charge remaining (0 - 100 %)
		/// </summary>
		public double BatteryPercentage
		{
			get { return m_batteryPercentage; }
			set { Set(BatteryPercentagePropertyName, ref m_batteryPercentage, value); }
		}

		public const string RSSIPropertyName = "RSSI";
		int? m_rssi;

		/// <summary>
		/// Received signal strength indicator in dBm
		/// </summary>
		public int? RSSI
		{
			get { return m_rssi; }
			set { Set(RSSIPropertyName, ref m_rssi, value); }
		}

		public const string LoadingProgressPropertyName = "LoadingProgress";
		double m_loadingProgress;

		/// <summary>
		/// Reading progress from device (0 - 1)
		/// </summary>
		public double LoadingProgress
		{
			get { return m_loadingProgress; }
			set { Set(LoadingProgressPropertyName, ref m_loadingProgress, value); }
		}

		public const string IsIdentifyingPropertyName = "IsIdentifying";
		bool m_isIdentifying;

		/// <summary>
		/// Whether device is currently performaning an identification action
		/// </summary>
		public bool IsIdentifying
		{
			get { return m_isIdentifying; }
			set { Set(IsIdentifyingPropertyName, ref m_isIdentifying, value); }
		}


		/// <summary>
		/// Created on the first Identify call and reused afterwards; it is only ever armed as a
		/// one-shot.
		/// </summary>
		Timer m_timer;

		public void Identify()
		{
			if (m_timer == null)
			{
				// Created disarmed; when it fires it sends Identify(0) to stop the device and
				// clears IsIdentifying. Exceptions are swallowed because they would otherwise go
				// unhandled on a thread-pool thread.
				m_timer = new Timer((state) =>
				{
					try
					{
						m_iva.Identify(0);
						IsIdentifying = false;
					}
					catch { }
				}, null, Timeout.Infinite, Timeout.Infinite);
			}

			try
			{
				// A second call while identifying stops it at once; the timer is left armed and
				// will just send another stop when it fires.
				if (IsIdentifying)
				{
					m_iva.Identify(0);
					IsIdentifying = false;
				}
				else
				{
					// Armed before the device call, so if the call throws, the flag stays false
					// but the timer still sends a stop after 10 seconds.
					m_timer.Change(10000, Timeout.Infinite);
					// The same 10000 as the timer due time, so the local flag clears about when
					// the device stops identifying.
					m_iva.Identify(10000);
					IsIdentifying = true;
				}
			}
			catch
			{
			}
		}
	}
}
