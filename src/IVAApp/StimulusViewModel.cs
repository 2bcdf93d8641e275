/*
 * Exposes a stimulus model to the UI. Each model point is wrapped in a Point view model that
 * converts between stored kHz and seconds and the app's display units, validates edits, and writes
 * only valid values back to the model. StimulusViewModel follows the current user state's
 * stimulus. When that model is swapped it rebuilds Points, and the model's PointAdded and
 * PointRemoved events keep the collection in step. Model property changes refresh the trigger
 * label and icon, and the enabled state of the add, remove and start/stop commands, which also
 * depend on the navigation view's pinned and visible flags.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using IVAApp.Validation;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using Mirotix.Platform;
using Mirotix.Platform.Units;

namespace IVAApp {

	[Preserve(AllMembers = true)]
	public class StimulusViewModel : ViewModelBase
	{
		/// <summary>
		/// Shared app state, passed to every Point wrapper so it can read the current display
		/// units.
		/// </summary>
		private AppStateModel m_appState;
		private Point m_selectedPoint;
		private StimulusModel m_model;

		/// <summary>
		/// Represents the point model and view model.
		/// </summary>
		[Preserve(AllMembers = true)]
		public class Point : ViewModelBase
		{
			private AppStateModel m_appState;

			/// <summary>
			/// Represents a validation error
			/// </summary>
			public enum ValidationError
			{
				/// <summary>
				/// Frequency outside of allowed range.
				/// </summary>
				FrequencyOutOfRange,

				/// <summary>
				/// Time is not positive.
				/// </summary>
				TimeIsZeroOrNegative
			}

			/// <summary>
			/// Seeds the backing fields from the model, so the view model starts with the model's
			/// canonical kHz and second values rather than converted ones.
			/// </summary>
			public Point(StimulusModel.Point model, AppStateModel appState) {
				Model = model;
				model.PropertyChanged += OnModelPropertyChanged;

				m_appState = appState;
				m_appState.PropertyChanged += OnAppStatePropertyChanged;

				// initialize actual autoproperty member data
				m_frequency_kHz = Model.Frequency_kHz;
				m_time_s = Model.Time_s;
			}

			/// <summary>
			/// Gets the model.
			/// </summary>
			public StimulusModel.Point Model { get; private set; }

			/// <summary>
			/// Gets the frequency unit.
			/// </summary>
			public Unit FrequencyUnit {
				get { return m_appState.FrequencyUnit; }
			}

			/// <summary>
			/// Stored in kHz whatever the display unit, so a unit change needs only a re-raise and
			/// no data conversion.
			/// </summary>
			private double m_frequency_kHz;

			/// <summary>
			/// Gets or sets the frequency, specified in the AppModel.FrequencyUnit unit.
			/// </summary>
			public double Frequency
			{
				// Reads convert from the stored kHz into FrequencyUnit; the setter converts the
				// other way before storing.
				get { return Units.Convert(FrequencyUnit, m_frequency_kHz, Unit.kHz); }
				set {
					double new_kHz = Units.Convert(Unit.kHz, value, FrequencyUnit);

					// Set returns false when the converted value is unchanged, so the check and
					// the model write happen only on a real change.
					if (Set(() => Frequency, ref m_frequency_kHz, new_kHz)) {
						FrequencyValidator.Validate();
						if (FrequencyValidator.IsValid)
							Model.Frequency_kHz = m_frequency_kHz;
					}
				}
			}

			/// <summary>
			/// Gets the time unit.
			/// </summary>
			public Unit TimeUnit {
				get { return m_appState.TimeUnit; }
			}

			private double m_time_s;

			/// <summary>
			/// Gets or sets the time delay, specified in the AppModel.TimeUnit unit.
			/// </summary>
			public double Time
			{
				get { return Units.Convert(TimeUnit, m_time_s, Unit.s); }
				set {
					double new_s = Units.Convert(Unit.s, value, TimeUnit);

					// An invalid edit stays in m_time_s and shows as an error, but the model keeps
					// its old value. For example, setting Time to 0 stores 0 here, the validator
					// emits TimeIsZeroOrNegative, and Model.Time_s is not written.
					if (Set(() => Time, ref m_time_s, new_s)) {
						TimeValidator.Validate();
						if (TimeValidator.IsValid)
							Model.Time_s = m_time_s;
					}
				}
			}

			private IValidator m_frequencyValidator;

			/// <summary>
			/// Validator for the frequency field.
			/// </summary>
			public IValidator FrequencyValidator
			{
				get {
					// Created on first use and then reused. The check reads the kHz backing field,
					// so it does not depend on the display unit.
					if (m_frequencyValidator == null)
						m_frequencyValidator = new LambdaValidator(emitError => {
							// Limits are in kHz: 560e3 kHz to 2.75e6 kHz, both ends allowed. The
							// same limits are shown in GenerateErrorMessages.
							if (m_frequency_kHz > ChannelRange.MAX_FREQ_kHz || m_frequency_kHz < ChannelRange.MIN_FREQ_kHz)
								emitError(ValidationError.FrequencyOutOfRange);
						}) {
							ErrorMessageFormatter = (errors) => GenerateErrorMessages(errors)
						};

					return m_frequencyValidator;
				}
			}

			private IValidator m_timeValidator;

			/// <summary>
			/// Validator for the time field.
			/// </summary>
			public IValidator TimeValidator
			{
				get {
					if (m_timeValidator == null)
						m_timeValidator = new LambdaValidator(emitError => {
							// Zero is rejected as well as negative values, so a point's delay must
							// be strictly positive.
							if (m_time_s <= 0)
								emitError(ValidationError.TimeIsZeroOrNegative);
						}) {
							ErrorMessageFormatter = (errors) => GenerateErrorMessages(errors)
						};

					return m_timeValidator;
				}
			}

			/// <summary>
			/// Shared by both validators. Each recognised error adds one message, and any other
			/// error object adds nothing.
			/// </summary>
			private IEnumerable<string> GenerateErrorMessages(IEnumerable<object> errors)
			{
				var messages = new List<string>();

				foreach (var error in errors) {
					// FrequencyOutOfRange
					if (error.Equals(ValidationError.FrequencyOutOfRange)) {
						// The range limits are converted into the current display unit, so the
						// message matches the units the user is typing in.
						messages.Add(Strings.T("Error_FrequencyOutOfRange",
							  Units.Convert(FrequencyUnit, ChannelRange.MIN_FREQ_kHz, Unit.kHz),
							  Units.Convert(FrequencyUnit, ChannelRange.MAX_FREQ_kHz, Unit.kHz),
							  FrequencyUnit.ToString()
						));
					}

					// TimeIsZeroOrNegative
					if (error.Equals(ValidationError.TimeIsZeroOrNegative)) {
						messages.Add(Strings.T("Error_TimeIsZeroOrNegative"));
					}
				}

				return messages;
			}

			private void OnModelPropertyChanged(object sender, PropertyChangedEventArgs e)
			{
				// if all properties changed, then notify of all the specific ones too
				if (string.IsNullOrEmpty(e.PropertyName)) {
					m_frequency_kHz = Model.Frequency_kHz;
					m_time_s = Model.Time_s;
					RaisePropertyChanged(() => Frequency);
					RaisePropertyChanged(() => Time);
				}
				else if(e.PropertyName == "Frequency_kHz") {
					m_frequency_kHz = Model.Frequency_kHz;
					RaisePropertyChanged(() => Frequency);
				}
				else if (e.PropertyName == "Time_s") {
					m_time_s = Model.Time_s;
					RaisePropertyChanged(() => Time);
				}
			}

			private void OnAppStatePropertyChanged(object sender, PropertyChangedEventArgs e)
			{
				// Only the displayed value depends on the unit, so re-raising Frequency or Time is
				// enough for bindings to show the converted number.
				if(e.PropertyName == "FrequencyUnit") {
					RaisePropertyChanged(() => FrequencyUnit);
					RaisePropertyChanged(() => Frequency);
				}
				else if (e.PropertyName == "TimeUnit") {
					RaisePropertyChanged(() => TimeUnit);
					RaisePropertyChanged(() => Time);
				}
			}
		}

		public StimulusViewModel(ConfigurationManager configurationManager) {
			// m_appState must be set before Model, because the Model setter builds Point wrappers
			// that need it.
			m_appState = configurationManager.AppState;
			// When the user state is replaced, the view model switches to that state's stimulus,
			// which rebuilds Points and rebinds all handlers.
			configurationManager.UserStateChanged += (s, e) => Model = configurationManager.UserState.Stimulus;
			Model = configurationManager.UserState.Stimulus;
		}

		public string Port
		{
			get {
				// With no port selected, bindings get an empty string instead of null.
				if (Model.Port == null)
					return "";
				return Model.Port.Name;
			}
			set {
				// Blank or whitespace input is ignored, leaving the current port unchanged.
				if (!string.IsNullOrWhiteSpace(value))
					Model.Port = Model.UserState.GetPortByName(value, true);
			}
		}

		public ObservableCollection<Point> Points { get; private set; }

		public Point SelectedPoint
		{
			get { return m_selectedPoint; }
			set {
				if (Set(() => SelectedPoint, ref m_selectedPoint, value)) {
					RemovePointCommand.RaiseCanExecuteChanged();
				}
			}
		}

		/// <summary>
		/// Gets the model.
		/// </summary>
		public StimulusModel Model {
			get {
				return m_model;
			}
			private set {
				// Assigning the same model does nothing. Otherwise the handlers are moved from the
				// old model to the new one, so events from a replaced model stop reaching this
				// view model. The value must not be null, because its UserState is used directly.
				if (m_model != value) {
					if (m_model != null) {
						m_model.UserState.PortAdded -= OnPortsChanged;
						m_model.UserState.PortRemoved -= OnPortsChanged;

						m_model.PointAdded -= OnPointAdded;
						m_model.PointRemoved -= OnPointRemoved;

						m_model.PropertyChanged -= OnModelPropertyChanged;
					}

					m_model = value;

					m_model.UserState.PortAdded += OnPortsChanged;
					m_model.UserState.PortRemoved += OnPortsChanged;

					m_model.PointAdded += OnPointAdded;
					m_model.PointRemoved += OnPointRemoved;

					m_model.PropertyChanged += OnModelPropertyChanged;

					// Selection is cleared before Points is replaced, so it never refers to a
					// wrapper from the old collection.
					SelectedPoint = null;
					Points = new ObservableCollection<Point>(m_model.Points.Select(point => new Point(point, m_appState)));
					RaisePropertyChanged(() => Points);

					// raise all property changed events
					OnModelPropertyChanged(this, new PropertyChangedEventArgs(null));
				}
			}
		}

		private void OnPortsChanged(object sender, EventArgs e)
		{
			RaisePropertyChanged(() => Ports);
		}

		private void OnPointAdded(object sender, EventArgs<StimulusModel.Point> e)
		{
			Points.Add(new Point(e.Value, m_appState));
		}

		private void OnPointRemoved(object sender, EventArgs<StimulusModel.Point> e)
		{
			// Matches the wrapper by its model reference; First expects exactly such a wrapper to
			// exist in Points.
			var viewmodel = Points.Where(pvm => e.Value.Equals(pvm.Model)).First();
			Points.Remove(viewmodel);
		}

		private void OnModelPropertyChanged(object sender, PropertyChangedEventArgs e) {
			if (string.IsNullOrEmpty(e.PropertyName)) {
				RaisePropertyChanged(() => TriggerStateLabel);
				RaisePropertyChanged(() => TriggerStateIconResourceId);

				// may have changed due to port changes or running state changes
				AppResources.MainThreadDispatcher.Invoke(() => {
					AddPointCommand.RaiseCanExecuteChanged();
					RemovePointCommand.RaiseCanExecuteChanged();
					ToggleTriggerStateCommand.RaiseCanExecuteChanged();
				});
			}
			else {
				switch (e.PropertyName) {
					// The running state affects the label, the icon and the add and remove
					// commands. The start/stop command is refreshed under CanStart instead.
					case "IsRunning":
						RaisePropertyChanged(() => TriggerStateLabel);
						RaisePropertyChanged(() => TriggerStateIconResourceId);
						AppResources.MainThreadDispatcher.Invoke(() => {
							AddPointCommand.RaiseCanExecuteChanged();
							RemovePointCommand.RaiseCanExecuteChanged();
						});
						break;

					case "CanStart":
						// may have changed due to port changes or running state changes
						AppResources.MainThreadDispatcher.Invoke(() => {
							ToggleTriggerStateCommand.RaiseCanExecuteChanged();
						});
						break;
				}
			}
		}

		private RelayCommand m_showNavigationCommand;

		/// <summary>
		/// Command for showing the navigation view.
		/// </summary>
		public RelayCommand ShowNavigationCommand {
			get {
				return m_showNavigationCommand ?? (m_showNavigationCommand = new RelayCommand(() => {
					// Sends a null PageShortcut, so recipients registered for that message type
					// receive null.
					Messenger.Default.Send<NavigationViewModel.PageShortcut>(null);
				}));
			}
		}

		private RelayCommand m_addPointCommand;

		/// <summary>
		/// Command for adding a point.
		/// </summary>
		public RelayCommand AddPointCommand {
			get {
				// Each new point gets the same fixed constructor values. Adding is allowed only
				// while stopped and while the navigation view is pinned or hidden.
				return m_addPointCommand ?? (m_addPointCommand = new RelayCommand(
					  () => Model.AddPoint(new StimulusModel.Point(1e6, 5.0)),
					  () => !Model.IsRunning && (AppResources.NavigationViewModel.NavPinned || !AppResources.NavigationViewModel.NavVisible)
				));
			}
		}

		private RelayCommand m_removePointCommand;

		/// <summary>
		/// Command for removing a point.
		/// </summary>
		public RelayCommand RemovePointCommand {
			get {
				return m_removePointCommand ?? (m_removePointCommand = new RelayCommand(
					  () => {
						  // The index is taken before removal and Points is read afterwards, so
						  // the clamp uses the shrunken count. With three points and the third
						  // selected, selectedIdx is 2; after removal Count is 2, so Math.Min(1,
						  // 2) selects the new last point.
						  int selectedIdx = Points.IndexOf(SelectedPoint);
						  Model.RemovePoint(SelectedPoint.Model);
						  if (Points.Count > 0) {
							  SelectedPoint = Points[Math.Min(Points.Count - 1, selectedIdx)];
						  }
						  else {
							  SelectedPoint = null;
						  }
					  },
					  () => SelectedPoint != null && !Model.IsRunning && (AppResources.NavigationViewModel.NavPinned || !AppResources.NavigationViewModel.NavVisible)
				));
			}
		}

		private RelayCommand m_toggleTriggerStateCommand;

		/// <summary>
		/// Command for toggling the trigger state.
		/// </summary>
		public RelayCommand ToggleTriggerStateCommand {
			get {
				return m_toggleTriggerStateCommand ?? (m_toggleTriggerStateCommand = new RelayCommand(
					  () => {
						  // One command serves as both start and stop, depending on IsRunning. It
						  // is enabled whenever the model reports CanStart and the navigation view
						  // is pinned or hidden.
						  if (Model.IsRunning)
							  Model.Stop();
						  else
							  Model.Start();
					  },
					  () => Model.CanStart && (AppResources.NavigationViewModel.NavPinned || !AppResources.NavigationViewModel.NavVisible))
				);
			}
		}

		/// <summary>
		/// Shows the action the toggle will perform next, not the current state.
		/// </summary>
		public string TriggerStateLabel {
			get {
				if (!Model.IsRunning)
					return "Start";
				else
					return "Stop";
			}
		}

		public string TriggerStateIconResourceId {
			get {
				if (!Model.IsRunning)
					return "iconGreenTrianglePlay";
				else
					return "iconRedSquareStop";
			}
		}

		public List<string> Ports {
			// Re-raised by OnPortsChanged whenever the user state adds or removes a port.
			get { return Model.UserState.PortNames; }
		}
	}
}
