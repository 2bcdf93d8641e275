/*
 * Mirrors one trace model for the UI. The typed start, stop, point count and DTF range live in
 * private fields and are checked by lazily built validators, and each reaches the model only when
 * its validator passes. Model changes flow back into those fields through OnModelPropertyChanged.
 * Marker view models follow the model's marker events, and changes are reported outward through
 * MarkersChanged and MarkerSelected. Each validation rebuilds the trace's configuration
 * notifications, save and load go through a file dialog request, and Dispose undoes every
 * subscription the constructor makes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Mirotix.Platform;
using Mirotix.Platform.Plots;
using Mirotix.Platform.Units;
using IVAApp.Notifications;
using IVAApp.Validation;

namespace IVAApp
{
    /// <summary>
    /// View model for one trace of a channel: its markers, the typed stimulus values that reach the
    /// model only once they validate, its limits and saving and loading its data.
    /// </summary>
    [Preserve(AllMembers = true)]
    public class TraceViewModel : ViewModelBase, IDisposable
    {
        /// <summary>
        /// Embedded sound played when a limit test fails and the user asked for a beep.
        /// </summary>
        public static readonly string LimitFailSound = Path.Combine("Sounds", "LimitFail.wav");

        /// <summary>
        /// Seeds the typed fields from the model, wraps each existing marker, then subscribes to
        /// the model, the app state and the feature manager; each subscription made here is undone
        /// in Dispose, and until Dispose runs those sources hold this view model through the
        /// handlers.
        /// </summary>
        public TraceViewModel(TraceModel model, ChannelViewModel channel)
        {
            // Model and Channel must be set before the marker view models are made, since those
            // read both.
            Model = model;
            Channel = channel;

            // With no model range, start and stop keep their default of 0 until the model reports
            // a range.
            if (Model.Range_kHz != null)
            {
                m_startFrequency_kHz = Model.Range_kHz.Start;
                m_stopFrequency_kHz = Model.Range_kHz.End;
            }
            m_numPoints = Model.NumPoints;
            m_dtfRange_m = Model.DTFRange_m;

            Markers = new ObservableCollection<MarkerViewModel>();
            foreach (MarkerModel marker in Model.Markers)
            {
                AddMarkerViewModel(marker);
            }

            Model.MarkerAdded += OnMarkerAdded;
            Model.MarkerRemoved += OnMarkerRemoved;
            Model.PropertyChanged += OnModelPropertyChanged;
            Model.Channel.Mode.AppState.PropertyChanged += OnAppStatePropertyChanged;
            AppResources.FeatureManager.PropertyChanged += OnFeatureManagerPropertyChanged;

            // Limits of the same model get their own view model, which is disposed together with
            // this one.
            LimitsConfigurationVM = new LimitsConfigurationViewModel(Model);

            // Start and stop each check the other, as in the channel.
            StartFrequencyValidator.DependentValidators.Add(StopFrequencyValidator);
            StopFrequencyValidator.DependentValidators.Add(StartFrequencyValidator);

            // Every validator reports to one handler that rebuilds the whole error list, so
            // ConfigurationErrors stays empty until some validator raises Validated.
            foreach (IValidator validator in this.GetValidators())
            {
                validator.Validated += OnConfigurationValidated;
            }
        }

        public void Dispose()
        {
            // Markers are unhooked before disposal so a disposed marker cannot announce a
            // selection through this trace.
            foreach (MarkerViewModel marker in Markers)
            {
                marker.Selected -= OnMarkerViewModelSelected;
                marker.Dispose();
            }

            Model.MarkerAdded -= OnMarkerAdded;
            Model.MarkerRemoved -= OnMarkerRemoved;
            Model.PropertyChanged -= OnModelPropertyChanged;
            Model.Channel.Mode.AppState.PropertyChanged -= OnAppStatePropertyChanged;
            AppResources.FeatureManager.PropertyChanged -= OnFeatureManagerPropertyChanged;

            LimitsConfigurationVM.Dispose();

            // The notifications of this trace leave with it.
            ConfigurationErrors = new List<Notification>();
        }

        public TraceModel Model { get; private set; }

        public ChannelViewModel Channel { get; private set; }

        public LimitsConfigurationViewModel LimitsConfigurationVM { get; private set; }

        public int Index
        {
            get { return Model.Index; }
        }

        /// <summary>
        /// Units come from the shared app state; OnAppStatePropertyChanged re-raises them together
        /// with the values shown in them.
        /// </summary>
        public Unit FrequencyUnit
        {
            get { return Model.Channel.Mode.AppState.FrequencyUnit; }
        }

        public Unit DistanceUnit
        {
            get { return Model.Channel.Mode.AppState.DistanceUnit; }
        }

        public Unit XAxisUnit
        {
            get { return Model.XAxisUnit; }
        }

        public double? Progress
        {
            get { return Model.Progress; }
        }

        /// <summary>
        /// The model is written only on a real change, so setting the current value raises nothing
        /// here.
        /// </summary>
        public bool IsSelected
        {
            get { return Model.IsSelected; }
            set
            {
                if (Model.IsSelected != value)
                {
                    Model.IsSelected = value;
                    RaisePropertyChanged(() => IsSelected);
                }
            }
        }

        public bool OverrideChannel
        {
            get { return Model.OverrideChannel; }
            set
            {
                if (Model.OverrideChannel != value)
                {
                    Model.OverrideChannel = value;
                    RaisePropertyChanged(() => OverrideChannel);
                }
            }
        }

        /// <summary>
        /// The channel sets it to select this trace.
        /// </summary>
        public Action SelectCommandAction { get; set; }

        #region Markers

        /// <summary>
        /// MarkersChanged fires after a marker view model is added or removed; MarkerSelected
        /// carries the marker to select, either from that marker's own Selected event or from
        /// AddMarker.
        /// </summary>
        public event EventHandler MarkersChanged;
        public event EventHandler<EventArgs<MarkerViewModel>> MarkerSelected;

        public ObservableCollection<MarkerViewModel> Markers { get; private set; }

        private MarkerViewModel m_selectedMarker;
        public MarkerViewModel SelectedMarker
        {
            get { return m_selectedMarker; }
            set
            {
                // Set returns true only when the value changed, and only then is the remove
                // command's enabled state refreshed, since it depends on the selection.
                if (Set(() => SelectedMarker, ref m_selectedMarker, value))
                {
                    RemoveMarkerCommand.RaiseCanExecuteChanged();
                }
            }
        }

        private RelayCommand m_addMarkerCommand;
        public RelayCommand AddMarkerCommand
        {
            get
            {
                // Built on first use and kept, so bindings and later RaiseCanExecuteChanged calls
                // act on the same instance.
                return m_addMarkerCommand ?? (m_addMarkerCommand = new RelayCommand(AddMarker));
            }
        }

        private RelayCommand m_removeMarkerCommand;
        public RelayCommand RemoveMarkerCommand
        {
            get
            {
                // The selected marker's position in Markers is passed as the model's marker index,
                // so removal relies on Markers holding markers in the model's order, as the
                // constructor and OnMarkerAdded build it. The Contains check keeps the command
                // disabled for a selected marker that was already removed, where IndexOf would
                // give -1.
                return m_removeMarkerCommand ?? (m_removeMarkerCommand = new RelayCommand(
                    () => Model.RemoveMarker(Markers.IndexOf(SelectedMarker)),
                    () => SelectedMarker != null && Markers.Contains(SelectedMarker)));
            }
        }

        /// <summary>
        /// Adds a marker at the middle of the visible X range and selects it.
        /// </summary>
        public void AddMarker()
        {
            var marker = new MarkerModel();
            Model.AddMarker(marker);

            // The position is set once the marker is on the trace, so it snaps to the trace's
            // points. Without a drawn axis the middle of the data is used.
            var axis = Model.Plot == null ? null : Model.Plot.GetAxisOrDefault(Model.XAxis.ToString(), null);
            // NaN or an empty or inverted axis range means the axis has no usable extent yet.
            // Example: an axis from 1000 to 3000 puts the marker at 2000; with no usable axis and
            // points from 500 to 1500 it goes to 1000; with no points XValue is left unset.
            if (axis != null && !double.IsNaN(axis.ActualMinimum) && !double.IsNaN(axis.ActualMaximum) && axis.ActualMaximum > axis.ActualMinimum)
            {
                marker.XValue = (axis.ActualMinimum + axis.ActualMaximum) / 2;
            }
            else if (Model.Points.Count > 0)
            {
                marker.XValue = (Model.Points.First().X + Model.Points.Last().X) / 2;
            }

            // Finds the view model OnMarkerAdded made for the new marker; if the model raised no
            // MarkerAdded for it, nothing is found and no selection is announced.
            var markerViewModel = Markers.FirstOrDefault(m => m.Model == marker);
            if (markerViewModel != null)
            {
                FireMarkerSelected(markerViewModel);
            }
        }

        /// <summary>
        /// Each marker view model is hooked to Selected here and unhooked where it is removed or in
        /// Dispose.
        /// </summary>
        private MarkerViewModel AddMarkerViewModel(MarkerModel marker)
        {
            var markerViewModel = new MarkerViewModel(marker, this);
            markerViewModel.Selected += OnMarkerViewModelSelected;
            Markers.Add(markerViewModel);
            return markerViewModel;
        }

        private void OnMarkerAdded(object sender, EventArgs<MarkerModel> e)
        {
            AddMarkerViewModel(e.Value);
            FireMarkersChanged();
        }

        private void OnMarkerRemoved(object sender, EventArgs<MarkerModel> e)
        {
            // A removal for a marker this trace never wrapped is ignored.
            var markerViewModel = Markers.FirstOrDefault(m => m.Model == e.Value);
            if (markerViewModel == null)
            {
                return;
            }

            Markers.Remove(markerViewModel);
            markerViewModel.Selected -= OnMarkerViewModelSelected;
            markerViewModel.Dispose();

            // Clearing the selection also refreshes the remove command through SelectedMarker's
            // setter; the call below covers the case where another marker stays selected.
            if (SelectedMarker == markerViewModel)
            {
                SelectedMarker = null;
            }
            RemoveMarkerCommand.RaiseCanExecuteChanged();
            FireMarkersChanged();
        }

        private void OnMarkerViewModelSelected(object sender, EventArgs e)
        {
            FireMarkerSelected((MarkerViewModel)sender);
        }

        private void FireMarkersChanged()
        {
            // The delegate is copied first so a handler removed between the null check and the
            // call cannot lead to a null invocation.
            var markersChanged = MarkersChanged;
            if (markersChanged != null)
            {
                markersChanged(this, EventArgs.Empty);
            }
        }

        private void FireMarkerSelected(MarkerViewModel marker)
        {
            var markerSelected = MarkerSelected;
            if (markerSelected != null)
            {
                markerSelected(this, new EventArgs<MarkerViewModel>(marker));
            }
        }

        #endregion

        #region Stimulus

        /// <summary>
        /// Spectrum traces are bounded by the channel's spectrum range and all other types by its
        /// absolute range, so a change of Type changes which start and stop values pass.
        /// </summary>
        private Mirotix.Platform.Range AbsoluteFrequencyRange_kHz
        {
            get
            {
                return Model.Type == MeasurementType.Spectrum
                    ? Model.Channel.SpectrumFrequencyRange_kHz
                    : Model.Channel.AbsoluteFrequencyRange_kHz;
            }
        }

        private double m_startFrequency_kHz;

        public double StartFrequency
        {
            // The value is stored in kHz and converted on each read, so a change of FrequencyUnit
            // needs only a property-changed notification.
            get { return Units.Convert(FrequencyUnit, m_startFrequency_kHz, Unit.kHz); }
            set
            {
                // Typed in the display unit and stored in kHz: with FrequencyUnit set to MHz,
                // typing 2 stores 2000.
                double value_kHz = Units.Convert(Unit.kHz, value, FrequencyUnit);

                // The typed value is kept even when invalid, so the field shows what was typed
                // while the model keeps its last accepted range.
                if (Set(() => StartFrequency, ref m_startFrequency_kHz, value_kHz))
                {
                    StartFrequencyValidator.Validate();
                    if (StartFrequencyValidator.IsValid)
                    {
                        // An invalid stop is not sent to the model; the model's end is kept.
                        double stop_kHz = StopFrequencyValidator.IsValid ? m_stopFrequency_kHz : Model.Range_kHz.End;
                        // Example: allowed range 100 to 6000 kHz, stop typed as 9000 (invalid) and
                        // model end 3000; typing start 4000 passes its own check against 9000,
                        // falls back to stop 3000, and as 4000 is not below 3000 the model is left
                        // unchanged.
                        if (value_kHz < stop_kHz)
                            Model.Range_kHz = new Mirotix.Platform.Range(value_kHz, stop_kHz);
                    }
                }
            }
        }

        private double m_stopFrequency_kHz;

        public double StopFrequency
        {
            get { return Units.Convert(FrequencyUnit, m_stopFrequency_kHz, Unit.kHz); }
            set
            {
                double value_kHz = Units.Convert(Unit.kHz, value, FrequencyUnit);

                if (Set(() => StopFrequency, ref m_stopFrequency_kHz, value_kHz))
                {
                    StopFrequencyValidator.Validate();
                    if (StopFrequencyValidator.IsValid)
                    {
                        // Mirrors StartFrequency: an invalid typed start falls back to the model's
                        // start, and the model is written only while that start stays below the
                        // new stop.
                        double start_kHz = StartFrequencyValidator.IsValid ? m_startFrequency_kHz : Model.Range_kHz.Start;
                        if (start_kHz < value_kHz)
                            Model.Range_kHz = new Mirotix.Platform.Range(start_kHz, value_kHz);
                    }
                }
            }
        }

        private int m_numPoints;

        public int NumPoints
        {
            get { return m_numPoints; }
            set
            {
                // The model gets the count only when it lies within the channel's measurement
                // points range; an out-of-range count stays in the field and shows as an error.
                if (Set(() => NumPoints, ref m_numPoints, value))
                {
                    NumPointsValidator.Validate();
                    if (NumPointsValidator.IsValid)
                    {
                        Model.NumPoints = value;
                    }
                }
            }
        }

        private double m_dtfRange_m;

        /// <summary>
        /// The DTF range in the distance unit of the app.
        /// </summary>
        public double DTFRange
        {
            // Stored in metres and converted on each read, like the frequencies, so a change of
            // DistanceUnit needs only a notification.
            get { return Units.Convert(DistanceUnit, m_dtfRange_m, Unit.m); }
            set
            {
                double value_m = Units.Convert(Unit.m, value, DistanceUnit);

                if (Set(() => DTFRange, ref m_dtfRange_m, value_m))
                {
                    DTFRangeValidator.Validate();
                    if (DTFRangeValidator.IsValid)
                    {
                        Model.DTFRange_m = value_m;
                    }
                }
            }
        }

        #endregion

        #region Validation

        /// <summary>
        /// Error codes emitted by the validators below and turned into text by
        /// GenerateErrorMessages.
        /// </summary>
        public enum ValidationError
        {
            StartAndStopFrequencyOverlapping,
            StartFrequencyOutOfRange,
            StopFrequencyOutOfRange,
            NumPointsOutOfRange,
            DTFRangeOutOfRange
        }

        private IValidator m_startFrequencyValidator;
        public IValidator StartFrequencyValidator
        {
            get
            {
                // Checks the typed start against the typed stop, not the model's, and against the
                // range for the trace's type; both errors can be emitted in one pass.
                return m_startFrequencyValidator ?? (m_startFrequencyValidator = new LambdaValidator((emitError) =>
                {
                    if (m_startFrequency_kHz >= m_stopFrequency_kHz)
                    {
                        emitError(ValidationError.StartAndStopFrequencyOverlapping);
                    }
                    if (!AbsoluteFrequencyRange_kHz.Contains(m_startFrequency_kHz))
                    {
                        emitError(ValidationError.StartFrequencyOutOfRange);
                    }
                })
                {
                    ErrorMessageFormatter = (errors) => GenerateErrorMessages(errors)
                });
            }
        }

        private IValidator m_stopFrequencyValidator;
        public IValidator StopFrequencyValidator
        {
            get
            {
                // Same checks for the stop; an equal start and stop, such as 1000 and 1000 kHz,
                // counts as an overlap for both validators, so each lists the overlap message.
                return m_stopFrequencyValidator ?? (m_stopFrequencyValidator = new LambdaValidator((emitError) =>
                {
                    if (m_stopFrequency_kHz <= m_startFrequency_kHz)
                    {
                        emitError(ValidationError.StartAndStopFrequencyOverlapping);
                    }
                    if (!AbsoluteFrequencyRange_kHz.Contains(m_stopFrequency_kHz))
                    {
                        emitError(ValidationError.StopFrequencyOutOfRange);
                    }
                })
                {
                    ErrorMessageFormatter = (errors) => GenerateErrorMessages(errors)
                });
            }
        }

        private IValidator m_numPointsValidator;
        public IValidator NumPointsValidator
        {
            get
            {
                return m_numPointsValidator ?? (m_numPointsValidator = new LambdaValidator((emitError) =>
                {
                    // Reads NumPoints, the typed field, so a rejected count is the one checked.
                    if (!Model.Channel.MeasurementPointsRange.Contains(NumPoints))
                    {
                        emitError(ValidationError.NumPointsOutOfRange);
                    }
                })
                {
                    ErrorMessageFormatter = (errors) => GenerateErrorMessages(errors)
                });
            }
        }

        private IValidator m_dtfRangeValidator;
        public IValidator DTFRangeValidator
        {
            get
            {
                return m_dtfRangeValidator ?? (m_dtfRangeValidator = new LambdaValidator((emitError) =>
                {
                    // Checks the typed range in metres against the channel's absolute DTF range.
                    if (!Model.Channel.AbsoluteDTFRange_m.Contains(m_dtfRange_m))
                    {
                        emitError(ValidationError.DTFRangeOutOfRange);
                    }
                })
                {
                    ErrorMessageFormatter = (errors) => GenerateErrorMessages(errors)
                });
            }
        }

        /// <summary>
        /// Maps each error code to a localized message; errors arrive as objects, so codes are
        /// matched with Equals against boxed enum values. Range bounds are converted into the
        /// current display unit, so a 100 to 6000 kHz range shown in MHz reads 0.1 to 6.
        /// </summary>
        private IEnumerable<string> GenerateErrorMessages(IEnumerable<object> errors)
        {
            var range_kHz = AbsoluteFrequencyRange_kHz;
            var errorMessages = new List<string>();

            foreach (object e in errors)
            {
                if (e.Equals(ValidationError.StartAndStopFrequencyOverlapping))
                {
                    errorMessages.Add(Strings.T("Error_StartAndStopFrequencyOverlapping"));
                }
                if (e.Equals(ValidationError.StartFrequencyOutOfRange))
                {
                    errorMessages.Add(Strings.T("Error_StartFrequencyOutOfRange",
                        Units.Convert(FrequencyUnit, range_kHz.Start, Unit.kHz),
                        Units.Convert(FrequencyUnit, range_kHz.End, Unit.kHz),
                        FrequencyUnit.ToString()));
                }
                if (e.Equals(ValidationError.StopFrequencyOutOfRange))
                {
                    errorMessages.Add(Strings.T("Error_StopFrequencyOutOfRange",
                        Units.Convert(FrequencyUnit, range_kHz.Start, Unit.kHz),
                        Units.Convert(FrequencyUnit, range_kHz.End, Unit.kHz),
                        FrequencyUnit.ToString()));
                }
                if (e.Equals(ValidationError.NumPointsOutOfRange))
                {
                    errorMessages.Add(Strings.T("Error_NumPointsOutOfRange",
                        Model.Channel.MeasurementPointsRange.Start,
                        Model.Channel.MeasurementPointsRange.End));
                }
                if (e.Equals(ValidationError.DTFRangeOutOfRange))
                {
                    errorMessages.Add(Strings.T("Error_DTFRangeOutOfRange",
                        Units.Convert(DistanceUnit, Model.Channel.AbsoluteDTFRange_m.Start, Unit.m),
                        Units.Convert(DistanceUnit, Model.Channel.AbsoluteDTFRange_m.End, Unit.m),
                        DistanceUnit.ToString()));
                }
            }
            return errorMessages;
        }

        /// <summary>
        /// Starts as an empty list so IsConfigurationValid is true and the setter has a list to
        /// remove from.
        /// </summary>
        private IEnumerable<Notification> m_configurationErrors = new List<Notification>();
        public IEnumerable<Notification> ConfigurationErrors
        {
            get { return m_configurationErrors; }
            protected set
            {
                // The notifications are swapped as a whole, as in the channel.
                IEnumerable<Notification> oldErrors = m_configurationErrors;
                // Old notifications are removed and new ones added only when Set reports a change;
                // OnConfigurationValidated passes a new list each time, so every validation swaps
                // them.
                if (Set(() => ConfigurationErrors, ref m_configurationErrors, value))
                {
                    foreach (Notification notification in oldErrors)
                    {
                        AppResources.NotificationManager.RemoveNotification(notification);
                    }

                    foreach (Notification notification in m_configurationErrors)
                    {
                        AppResources.NotificationManager.AddBackgroundNotification(notification);
                    }
                    // Validity follows from the list, so its change is raised under the name
                    // constant ChannelViewModel defines for it.
                    RaisePropertyChanged(ChannelViewModel.IsConfigurationValidPropertyName);
                }
            }
        }

        public bool IsConfigurationValid
        {
            get { return ConfigurationErrors.Count() == 0; }
        }

        /// <summary>
        /// True when the trace needs a feature the active subscription does not include: a
        /// transmission measurement or trace math.
        /// </summary>
        public bool IsConfigurationFeatureLocked
        {
            get
            {
                // Either condition locks: a transmission type without the transmission feature, or
                // trace math that is set and not a no-op without the trace math feature.
                return (Model.Type == MeasurementType.Transmission && !AppResources.FeatureManager.Supports(Feature.TransmissionMeasurement))
                    || (Model.TraceMath != null && !Model.TraceMath.IsNop && !AppResources.FeatureManager.Supports(Feature.TraceMath));
            }
        }

        /// <summary>
        /// The messages of every validator are gathered, not only the sender's, so errors of the
        /// other fields stay listed; each becomes a non-clearable configuration notification naming
        /// the trace.
        /// </summary>
        private void OnConfigurationValidated(object sender, EventArgs e)
        {
            ConfigurationErrors = this.GetValidators()
                .SelectMany(v => v.ErrorMessages)
                .Select(msg => new Notification(NotificationType.ConfigurationError,
                            Strings.T("Notification_TargetedConfigurationError", Model.FullName), msg, null)
                { IsClearable = false })
                .ToList();
        }

        #endregion

        #region Saving and loading

        private RelayCommand m_saveTraceCommand;
        public RelayCommand SaveTraceCommand
        {
            get
            {
                // Saving is enabled only while the model has display data; its enabled state is
                // refreshed when OutputData changes.
                return m_saveTraceCommand ?? (m_saveTraceCommand = new RelayCommand(
                    () => ChooseFile(Strings.T("TraceSaveLoadDialog_SaveTrace"), false, SaveTrace),
                    () => Model.DisplayData != null));
            }
        }

        private RelayCommand m_loadTraceCommand;
        public RelayCommand LoadTraceCommand
        {
            get
            {
                return m_loadTraceCommand ?? (m_loadTraceCommand = new RelayCommand(
                    () => ChooseFile(Strings.T("TraceSaveLoadDialog_LoadTrace"), true, LoadTrace)));
            }
        }

        private RelayCommand m_loadMemoryCommand;
        public RelayCommand LoadMemoryCommand
        {
            get
            {
                return m_loadMemoryCommand ?? (m_loadMemoryCommand = new RelayCommand(
                    () => ChooseFile(Strings.T("TraceSaveLoadDialog_LoadMemory"), true, LoadMemory)));
            }
        }

        private void ChooseFile(string title, bool isOpening, Action<string> action)
        {
            // The callback runs the given action with the chosen file name; any exception from it,
            // such as a file error or the InvalidDataException from ReadTraceData, becomes a
            // system notification instead of leaving the callback.
            var request = new FileRequest(title, AppResources.SavedTraceDirectory, isOpening, (response) =>
            {
                // Failures are reported as notifications, as the mode's commands do.
                try
                {
                    action(response.FileName);
                }
                catch (Exception e)
                {
                    AppResources.NotificationManager.AddSystemExceptonNotification(e, false);
                }
            })
            {
                // Saving suggests the trace's full name as the file name; opening suggests none.
                DefaultFileName = isOpening ? null : Model.FullName + ".csv",
                FileExtension = ".csv",
                FileType = Strings.T("TraceSaveLoadDialog_TraceFiles"),
            };
            AppResources.Popupper.ChooseFile(request);
        }

        /// <summary>
        /// Writes the displayed trace with its markers and zoom to a .csv file.
        /// </summary>
        public void SaveTrace(string fileName)
        {
            File.WriteAllText(fileName, Model.PlotData.ToCsv());
        }

        /// <summary>
        /// Shows the first trace of a saved .csv file in place of the measured data, until the next
        /// sweep arrives.
        /// </summary>
        public void LoadTrace(string fileName)
        {
            Model.OutputData = ReadTraceData(fileName);
        }

        /// <summary>
        /// Loads the first trace of a saved .csv file as the memory trace.
        /// </summary>
        public void LoadMemory(string fileName)
        {
            var data = ReadTraceData(fileName);
            // Enabling memory copies the current output into it, so the file is loaded after.
            Model.MemoryEnabled = true;
            Model.MemoryData = data;
        }

        private static TraceData ReadTraceData(string fileName)
        {
            var plotData = PlotData.FromCsv(File.ReadAllText(fileName));
            // Traces without data are skipped; a file with none raises InvalidDataException, which
            // ChooseFile reports.
            var trace = plotData.Traces.FirstOrDefault(t => t.Data != null);
            if (trace == null)
            {
                throw new InvalidDataException(Strings.T("Notification_ReportItemDoesNotContainPlotData"));
            }
            return trace.Data;
        }

        #endregion

        #region Event handlers

        private void OnModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // A null or empty name means any property may have changed, so every branch below runs
            // except the limit beep.
            var allProps = string.IsNullOrEmpty(e.PropertyName);

            if (allProps || e.PropertyName == TraceModel.RangePropertyName)
            {
                // A range set elsewhere, such as from the channel, becomes the typed values.
                if (Model.Range_kHz != null)
                {
                    m_startFrequency_kHz = Model.Range_kHz.Start;
                    m_stopFrequency_kHz = Model.Range_kHz.End;
                }
                RaisePropertyChanged(() => StartFrequency);
                RaisePropertyChanged(() => StopFrequency);
            }
            if (allProps || e.PropertyName == TraceModel.NumPointsPropertyName)
            {
                // A count set on the model replaces the typed count, valid or not.
                m_numPoints = Model.NumPoints;
                RaisePropertyChanged(() => NumPoints);
            }
            if (allProps || e.PropertyName == TraceModel.DTFRangePropertyName)
            {
                m_dtfRange_m = Model.DTFRange_m;
                RaisePropertyChanged(() => DTFRange);
            }
            if (allProps || e.PropertyName == TraceModel.TypePropertyName)
            {
                // The allowed frequency range depends on the type.
                StartFrequencyValidator.Validate();
                StopFrequencyValidator.Validate();
                DTFRangeValidator.Validate();
            }
            if (allProps || e.PropertyName == TraceModel.TypePropertyName || e.PropertyName == TraceModel.TraceMathPropertyName)
            {
                RaisePropertyChanged(() => IsConfigurationFeatureLocked);
            }
            if (allProps || e.PropertyName == TraceModel.XAxisPropertyName)
            {
                RaisePropertyChanged(() => XAxisUnit);
            }
            if (allProps || e.PropertyName == TraceModel.ProgressPropertyName)
            {
                RaisePropertyChanged(() => Progress);
            }
            if (allProps || e.PropertyName == TraceModel.IndexPropertyName)
            {
                RaisePropertyChanged(() => Index);
            }
            if (allProps || e.PropertyName == TraceModel.OutputDataPropertyName)
            {
                SaveTraceCommand.RaiseCanExecuteChanged();
            }
            // Only an explicit IsLimitsPassing change can beep, so a refresh of all properties
            // does not replay the sound; the beep needs the value to be false and BeepOnFail to be
            // set.
            if (e.PropertyName == TraceModel.IsLimitsPassingPropertyName)
            {
                // A beep is asked for each time the limit test turns to failing.
                if (Model.IsLimitsPassing == false && Model.Channel.Mode.AppState.BeepOnFail)
                {
                    AppResources.Audio.Play(LimitFailSound);
                }
            }
        }

        private void OnAppStatePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Start, stop and DTF range are kept in kHz and metres, so a unit change only
            // re-raises the getters, which convert to the new unit.
            var allProps = string.IsNullOrEmpty(e.PropertyName);

            if (allProps || e.PropertyName == "FrequencyUnit")
            {
                RaisePropertyChanged(() => FrequencyUnit);
                RaisePropertyChanged(() => StartFrequency);
                RaisePropertyChanged(() => StopFrequency);
            }
            if (allProps || e.PropertyName == "DistanceUnit")
            {
                RaisePropertyChanged(() => DistanceUnit);
                RaisePropertyChanged(() => DTFRange);
            }
            // The X axis unit is re-raised for a frequency, distance or time unit change.
            if (allProps || e.PropertyName == "FrequencyUnit" || e.PropertyName == "DistanceUnit" || e.PropertyName == "TimeUnit")
            {
                RaisePropertyChanged(() => XAxisUnit);
            }
        }

        private void OnFeatureManagerPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The feature lock depends on the active subscription, so it is re-evaluated when that
            // changes or when all properties change.
            if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == FeatureManager.ActiveSubscriptionPropertyName)
            {
                RaisePropertyChanged(() => IsConfigurationFeatureLocked);
            }
        }

        #endregion
    }
}
