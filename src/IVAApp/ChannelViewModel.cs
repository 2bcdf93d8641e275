/*
 * Presents one measurement channel to the view. It mirrors the channel model's traces as
 * TraceViewModel objects and keeps a flat, channel-wide marker list. It also edits the sweep range
 * and the point count. Start, stop and point values are held locally in kHz, shown in the app
 * state's current frequency unit, checked by lambda validators, written to the model only when
 * valid, and then pushed to each trace that does not override the channel. Validator results
 * become background notifications through ConfigurationErrors, and events from the model, the app
 * state and the traces turn into property-change notifications.
 */
using Mirotix.Platform;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight;
using Mirotix.Platform.Units;
using IVAApp.Notifications;
using System;
using IVAApp.Validation;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Collections.ObjectModel;

namespace IVAApp
{
    [Preserve(AllMembers = true)]
    public class ChannelViewModel : ViewModelBase, IDisposable
    {
        /// <summary>
        /// The model must hold at least one trace, because the first trace view model is selected
        /// at once. LiveSource is stored last, after all subscriptions are made.
        /// </summary>
        public ChannelViewModel(ChannelModel model, bool liveSource = true)
        {
            // Assigning Model sets m_channelModel, which the rest of the constructor reads
            // directly.
            Model = model;
            
            // The editable start, stop and point values start as copies of the model's current
            // range in kHz and its point count.
            m_startFrequency_kHz = Model.Range_kHz.Start;
            m_stopFrequency_kHz = Model.Range_kHz.End;
            m_numPoints = Model.NumPoints;

            if (m_channelModel != null && m_channelModel.Plot != null)
            {
                m_markerNavigation = new MarkerNavigationAnnotation(m_channelModel.Plot);
            }

            Markers = new List<MarkerViewModel>();
            Traces = new ObservableCollection<TraceViewModel>();

            // Existing traces go through the same path as later additions, so each one gets its
            // view model, its handlers and a marker rebuild.
            foreach (TraceModel model2 in Model.Traces)
            {
                OnTraceAdded(null, new Mirotix.Platform.EventArgs<TraceModel>(model2));
            }

            Model.TraceAdded += new EventHandler<Mirotix.Platform.EventArgs<TraceModel>>(OnTraceAdded);
            Model.TraceRemoved += new EventHandler<Mirotix.Platform.EventArgs<TraceModel>>(OnTraceRemoved);

            // Traces[0] throws if the model has no traces.
            SelectedTrace = Traces[0];
            // Markers now holds the list built by the last OnMarkersChanged. Each marker whose
            // model has a reference is linked to the view model whose model is that reference,
            // which takes one search over the whole list per marker.
            IEnumerable<MarkerViewModel> markers = Markers;
            foreach(MarkerViewModel mvm in markers)
            {
                if (mvm.Model != null && mvm.Model.Reference != null)
                {
                    foreach(MarkerViewModel mvm2 in markers)
                    {
                        if (mvm.Model.Reference == mvm2.Model)
                        {
                            mvm.Reference = mvm2;
                        }
                    }
                }
            }

            // These two handlers, together with TraceAdded and TraceRemoved, are the ones Dispose
            // removes.
            m_channelModel.Mode.AppState.PropertyChanged += OnAppStatePropertyChanged;
            m_channelModel.PropertyChanged += OnChannelModelPropertyChanged;

            // Start and stop are linked both ways because each one's overlap check reads the other
            // value.
            StartFrequencyValidator.DependentValidators.Add(StopFrequencyValidator);
            StopFrequencyValidator.DependentValidators.Add(StartFrequencyValidator);

            // Every validator reports to the same handler, which rebuilds the channel's whole
            // error list.
            foreach(IValidator validator in this.GetValidators())
            {
                validator.Validated += OnConfigurationValidated;
            }

            LiveSource = liveSource;
        }

        private bool m_liveSource = true;
        public bool LiveSource
        {
            get
            {
                return m_liveSource;
            }
            set
            {
                Set(() => LiveSource, ref m_liveSource, value);
            }
        }

        /// <summary>
        /// Disposes each trace view model and the marker annotation, then removes the handlers the
        /// constructor added on the model and the app state.
        /// </summary>
        public void Dispose()
        {
            foreach(TraceViewModel tvm in Traces)
            {
                tvm.Dispose();
            }

            m_markerNavigation.Dispose();

            m_channelModel.Mode.AppState.PropertyChanged -= OnAppStatePropertyChanged;
            m_channelModel.PropertyChanged -= OnChannelModelPropertyChanged;
            m_channelModel.TraceAdded -= OnTraceAdded;
            m_channelModel.TraceRemoved -= OnTraceRemoved;
        }

        /// <summary>
        /// Appends the view model at the end of Traces. Other code indexes Traces by the model's
        /// trace Index, so the two orders have to match.
        /// </summary>
        private void OnTraceAdded(object sender, Mirotix.Platform.EventArgs<TraceModel> e)
        {
            TraceViewModel traceViewModel = new TraceViewModel(e.Value, this);
            Traces.Add(traceViewModel);

            // The trace's own select action makes it the channel's selected trace.
            traceViewModel.SelectCommandAction = () =>
            {
                SelectedTrace = traceViewModel;
            };

            traceViewModel.MarkersChanged += OnMarkersChanged;
            traceViewModel.MarkerSelected += OnMarkerSelected;

            // Markers are rebuilt right away so the new trace's markers get positions and colors.
            OnMarkersChanged(null, null);
            traceViewModel.PropertyChanged += OnTraceViewModelPropertyChanged;
        }

        /// <summary>
        /// Finds the view model by the removed model's Index, so Traces must stay in the model's
        /// trace order. Handlers are removed before the view model is disposed.
        /// </summary>
        private void OnTraceRemoved(object sender, Mirotix.Platform.EventArgs<TraceModel> e)
        {
            TraceViewModel removedTraceViewModel = Traces[e.Value.Index];

            removedTraceViewModel.PropertyChanged -= OnTraceViewModelPropertyChanged;
            removedTraceViewModel.MarkerSelected -= OnMarkerSelected;
            removedTraceViewModel.MarkersChanged -= OnMarkersChanged;

            Traces.RemoveAt(e.Value.Index);
            removedTraceViewModel.Dispose();

            // Selection falls back to the first trace. The remove command only runs with more than
            // one trace, so a trace remains.
            SelectedTrace = Traces[0];

            OnMarkersChanged(null, null);
        }

        /// <summary>
        /// Read from the app state on every call, so each conversion in this class uses the unit in
        /// force at that moment.
        /// </summary>
        public Unit FrequencyUnit
        {
            get { return m_channelModel.Mode.AppState.FrequencyUnit; }
        }

        public event EventHandler<EventArgs> SelectedTraceChanged;

        public RelayCommand SelectCommand
        {
            get
            {
                return m_selectCommand ?? (m_selectCommand = new RelayCommand(
                    () => { }));
            }
        }

        public RelayCommand ToggleStimulusModeCommand
        {
            get
            {
                return m_toggleStimulusModeCommand ?? (m_toggleStimulusModeCommand = new RelayCommand(
                    () => IsStimulusModeCenterSpan = !IsStimulusModeCenterSpan));
            }
        }

        public RelayCommand TraceAddCommand
        {
            get
            {
                // Can execute while the model holds fewer than ChannelModel.MAX_TRACES traces.
                // SelectedTrace and IsSelected raise CanExecuteChanged again.
                return m_traceAddCommand ?? (m_traceAddCommand = new RelayCommand(
                    AddTrace, () => m_channelModel.Traces.Count < ChannelModel.MAX_TRACES));
            }
        }

        public RelayCommand TraceRemoveCommand
        {
            get
            {
                return m_traceRemoveCommand ?? (m_traceRemoveCommand = new RelayCommand(
                    RemoveTrace, () => m_channelModel.Traces.Count > 1));
            }
        }

        public RelayCommand TraceSelectNextCommand
        {
            get
            {
                // Steps to the next trace by model index and wraps around: with 3 traces, index 2
                // goes to (2 + 1) % 3 = 0.
                return m_traceSelectNextCommand ?? (m_traceSelectNextCommand = new RelayCommand(
                        () => SelectedTrace = Traces[(SelectedTrace.Model.Index + 1) % m_channelModel.Traces.Count],
                        () => m_channelModel.Traces.Count > 1));
            }
        }

        public Feature TraceMathFeature
        {
            get
            {
                return Feature.TraceMath;
            }
        }

        /// <summary>
        /// Returns a string-resource key, not translated text.
        /// </summary>
        public string FeatureLocked
        {
            get
            {
                return "FeatureError_FeatureUnavailableContactSales";
            }
        }

        public TraceViewModel SelectedTrace
        {
            get
            {
                return m_selectedTrace;
            }
            set
            {
                TraceViewModel last = m_selectedTrace;
                // Set returns false when the value is unchanged, so selecting the same trace again
                // does nothing.
                if (Set(() => SelectedTrace, ref m_selectedTrace, value))
                {
                    if (last != null)
                    {
                        last.IsSelected = false;
                        // The old trace is unhooked so its later changes don't move the model's
                        // axis.
                        last.PropertyChanged -= OnSelectedTracePropertyChanged;
                    }
                    if (m_selectedTrace != null)
                    {
                        m_selectedTrace.PropertyChanged += OnSelectedTracePropertyChanged;
                        // A null property name counts as "all changed", so the model selects the
                        // new trace's axis at once.
                        OnSelectedTracePropertyChanged(this, new PropertyChangedEventArgs(null));
                        m_selectedTrace.IsSelected = true;
                        // Restores the new trace's own selected marker as the channel's selected
                        // marker.
                        SelectMarker(m_selectedTrace.SelectedMarker);
                    }
                    SelectedTraceChanged?.Invoke(this, EventArgs.Empty);

                    // Add, remove and next depend on the trace count, so their enabled state is
                    // refreshed with each new selection.
                    TraceAddCommand.RaiseCanExecuteChanged();
                    TraceRemoveCommand.RaiseCanExecuteChanged();
                    TraceSelectNextCommand.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// A null or empty name, or a change to Type, XAxis, Format or Index, makes the model
        /// select the axis for the selected trace's model.
        /// </summary>
        private void OnSelectedTracePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (string.IsNullOrEmpty(e.PropertyName)
               || e.PropertyName == "Type"
               || e.PropertyName == "XAxis"
               || e.PropertyName == "Format"
               || e.PropertyName == "Index")
            {
                Model.SelectTraceAxis(m_selectedTrace.Model);
            }
        }

        public ObservableCollection<TraceViewModel> Traces { get; private set; }

        public ChannelModel Model
        {
            get
            {
                return m_channelModel;
            }
            private set
            {
                Set(() => Model, ref m_channelModel, value);
            }
        }

        public bool IsSelected
        {
            get
            {
                return m_isSelected;
            }
            set
            {
                Set(() => IsSelected, ref m_isSelected, value);

                // update can-execute for commands concerned with the currently selected channel
                if (m_isSelected)
                {
                    TraceRemoveCommand.RaiseCanExecuteChanged();
                    TraceAddCommand.RaiseCanExecuteChanged();
                    TraceSelectNextCommand.RaiseCanExecuteChanged();
                }
            }
        }

        public bool IsLimitTesting
        {
            get
            {
                return m_isLimitTesting;
            }
            set
            {
                Set(() => IsLimitTesting, ref m_isLimitTesting, value);
            }
        }

        public bool IsStimulusModeCenterSpan
        {
            get
            {
                return m_isStimulusModeCenterSpan;
            }
            set
            {
                Set(() => IsStimulusModeCenterSpan, ref m_isStimulusModeCenterSpan, value);
                // IsStimulusModeStartEnd is derived from the same field, so its change is raised
                // here too, even when the value did not change.
                RaisePropertyChanged(() => IsStimulusModeStartEnd);
            }
        }

        public bool IsStimulusModeStartEnd
        {
            get
            {
                return !m_isStimulusModeCenterSpan;
            }
        }

        private IValidator m_startFrequencyValidator;
        public IValidator StartFrequencyValidator
        {
            get
            {
                // Created on first read and created again after a frequency unit change. The
                // overlap check compares the display values of start and stop. The range check
                // tests the stored kHz value against the model's absolute range: with an absolute
                // range of 1000 to 6000 kHz, a start of 500 kHz emits StartFrequencyOutOfRange.
                // Both errors can be emitted in one run.
                if (m_startFrequencyValidator == null)
                {
                    m_startFrequencyValidator = new LambdaValidator((emitError) =>
                    {
                        if(StartFrequency >= StopFrequency)
                        {
                            emitError(ValidationError.StartAndStopFrequencyOverlapping);
                        }
                        if (!Model.AbsoluteFrequencyRange_kHz.Contains(m_startFrequency_kHz))
                        {
                            emitError(ValidationError.StartFrequencyOutOfRange);
                        }
                    })
                    {
                        ErrorMessageFormatter = (errors) => GenerateErrorMessages(errors)
                    };
                }
                return m_startFrequencyValidator;

            }
        }

        private IValidator m_stopFrequencyValidator;
        public IValidator StopFrequencyValidator
        {
            get
            {
                if (m_stopFrequencyValidator == null)
                {
                    // Mirrors the start validator. Equal start and stop fail both validators,
                    // since both >= and <= hold.
                    m_stopFrequencyValidator = new LambdaValidator((emitError) =>
                    {
                        if (StopFrequency <= StartFrequency)
                        {
                            emitError(ValidationError.StartAndStopFrequencyOverlapping);
                        }
                        if (!Model.AbsoluteFrequencyRange_kHz.Contains(m_stopFrequency_kHz))
                        {
                            emitError(ValidationError.StopFrequencyOutOfRange);
                        }
                    })
                    {
                        ErrorMessageFormatter = (errors) => GenerateErrorMessages(errors)
                    };
                }
                return m_stopFrequencyValidator;
            }
        }

        private IValidator m_centerFrequencyValidator;
        public IValidator CenterFrequencyValidator
        {
            get
            {
                if (m_centerFrequencyValidator == null)
                {
                    // Checks the center derived from the model's current range, not a typed value,
                    // against the absolute bounds converted to the display unit. The else-if means
                    // at most one error per run.
                    m_centerFrequencyValidator = new LambdaValidator((emitError) =>
                    {
                        if (CenterFrequency < Mirotix.Platform.Units.Units.Convert(FrequencyUnit, Model.AbsoluteFrequencyRange_kHz.Start, Mirotix.Platform.Units.Unit.kHz))
                        {
                            emitError(ValidationError.CenterFrequencyOutOfRange);
                        }
                        else if (CenterFrequency > Mirotix.Platform.Units.Units.Convert(FrequencyUnit, Model.AbsoluteFrequencyRange_kHz.End, Mirotix.Platform.Units.Unit.kHz))
                        {
                            emitError(ValidationError.CenterFrequencyOutOfRange);
                        }
                    })
                    {
                        ErrorMessageFormatter = (errors) => GenerateErrorMessages(errors)
                    };
                }
                return m_centerFrequencyValidator;
            }
        }

        private IValidator m_spanFrequencyValidator;
        public IValidator SpanFrequencyValidator
        {
            get
            {
                if (m_spanFrequencyValidator == null)
                {
                    // A span is out of range when it is negative or wider than the absolute range.
                    // For example, 1000 to 6000 kHz allows at most 5000 kHz, which is 5 in MHz.
                    m_spanFrequencyValidator = new LambdaValidator((emitError) =>
                    {
                        if (SpanFrequency < 0)
                        {
                            emitError(ValidationError.SpanFrequencyOutOfRange);
                        }
                        else if (SpanFrequency > Mirotix.Platform.Units.Units.Convert(FrequencyUnit, Model.AbsoluteFrequencyRange_kHz.End - Model.AbsoluteFrequencyRange_kHz.Start, Mirotix.Platform.Units.Unit.kHz))
                        {
                            emitError(ValidationError.SpanFrequencyOutOfRange);
                        }
                    })
                    {
                        ErrorMessageFormatter = (errors) => GenerateErrorMessages(errors)
                    };
                }
                return m_spanFrequencyValidator;
            }
        }

        private IValidator m_numPointsValidator;
        public IValidator NumPointsValidator
        {
            get
            {
                if (m_numPointsValidator == null)
                {
                    m_numPointsValidator = new LambdaValidator((emitError) =>
                    {
                        if (!Model.MeasurementPointsRange.Contains(NumPoints))
                        {
                            emitError(ValidationError.NumPointsOutOfRange);
                        }
                    })
                    {
                        ErrorMessageFormatter = (errors) => GenerateErrorMessages(errors)
                    };
                }
                return m_numPointsValidator;
            }
        }

        /// <summary>
        /// Maps each error code to one localized line, and codes without a branch below add
        /// nothing. Range messages take the absolute bounds converted to the display unit plus the
        /// unit's name, so they follow the current unit.
        /// </summary>
        private IEnumerable<String> GenerateErrorMessages(IEnumerable<object> errors)
        {
            List<String> errorMessages = new List<String>();
            
            foreach (object e in errors)
            {
                if (e.Equals(ValidationError.StartAndStopFrequencyOverlapping))
                {
                    errorMessages.Add(Strings.T("Error_StartAndStopFrequencyOverlapping"));
                }
                if (e.Equals(ValidationError.StartFrequencyOutOfRange))
                {
                    errorMessages.Add(
                        Strings.T("Error_StartFrequencyOutOfRange",
                            Mirotix.Platform.Units.Units.Convert(FrequencyUnit, Model.AbsoluteFrequencyRange_kHz.Start, Mirotix.Platform.Units.Unit.kHz),
                            Mirotix.Platform.Units.Units.Convert(FrequencyUnit, Model.AbsoluteFrequencyRange_kHz.End, Mirotix.Platform.Units.Unit.kHz),
                            FrequencyUnit.ToString()
                        ));
                }
                if (e.Equals(ValidationError.StopFrequencyOutOfRange))
                {
                    errorMessages.Add(
                        Strings.T("Error_StopFrequencyOutOfRange",
                            Mirotix.Platform.Units.Units.Convert(FrequencyUnit, Model.AbsoluteFrequencyRange_kHz.Start, Mirotix.Platform.Units.Unit.kHz),
                            Mirotix.Platform.Units.Units.Convert(FrequencyUnit, Model.AbsoluteFrequencyRange_kHz.End, Mirotix.Platform.Units.Unit.kHz),
                            FrequencyUnit.ToString()
                        ));
                }
                if (e.Equals(ValidationError.NumPointsOutOfRange))
                {
                    errorMessages.Add(
                        Strings.T("Error_NumPointsOutOfRange",
                            Model.MeasurementPointsRange.Start,
                            Model.MeasurementPointsRange.End
                        ));
                }
            }
            return errorMessages; 
        }

        public enum ValidationError
        {
            StartAndStopFrequencyOverlapping,
            StartFrequencyOutOfRange,
            StopFrequencyOutOfRange,
            CenterFrequencyOutOfRange,
            SpanFrequencyOutOfRange,
            NumPointsOutOfRange
        }

        /// <summary>
        /// Starts as an empty list, so nothing is removed from the notification manager the first
        /// time it is replaced.
        /// </summary>
        private IEnumerable<Notification> m_configurationErrors = new List<Notification>();
        public IEnumerable<Notification> ConfigurationErrors
        {
            get
            {
                return m_configurationErrors;
            }
            // Replaces the channel's notifications as a whole: the old ones leave the notification
            // manager and the new ones are added as background notifications. Set uses default
            // equality, so each fresh list from OnConfigurationValidated counts as a change even
            // when its messages are the same.
            protected set
            {
                IEnumerable<Notification> old_errors = m_configurationErrors;
                if (Set(() => ConfigurationErrors, ref m_configurationErrors, value))
                {
                    foreach (Notification notification in old_errors)
                    {
                        AppResources.NotificationManager.RemoveNotification(notification);
                    }

                    foreach (Notification notification in m_configurationErrors)
                    {
                        AppResources.NotificationManager.AddBackgroundNotification(notification);
                    }
                    RaisePropertyChanged(() => IsConfigurationValid);
                }
            }
        }

        public const string IsConfigurationValidPropertyName = "IsConfigurationValid";
        public bool IsConfigurationValid
        {
            get
            {
                // True only when the channel has no errors and every trace is valid. All returns
                // true for an empty Traces.
                return ConfigurationErrors.Count() == 0 && Traces.All(t => t.IsConfigurationValid);
            }
        }

        /// <summary>
        /// Whichever validator fired, the list is rebuilt from the error messages of all validators
        /// returned by GetValidators. Each message becomes a non-clearable ConfigurationError
        /// notification with a text formatted from the model's FullName.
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
        

        /// <summary>
        /// Derived from the model's range, not from the local start and stop. A range of 1000 to
        /// 3000 kHz gives 1000 + 2000 / 2 = 2000 kHz, shown as 2 in MHz.
        /// </summary>
        public double CenterFrequency
        {
            get
            {
                return Mirotix.Platform.Units.Units.Convert(FrequencyUnit, m_channelModel.Range_kHz.Start + (m_channelModel.Range_kHz.Span / 2), Unit.kHz);
            }
            set
            {
                double old_value = Mirotix.Platform.Units.Units.Convert(FrequencyUnit, m_channelModel.Range_kHz.Start + (m_channelModel.Range_kHz.Span / 2), Unit.kHz);
                // Only a different value reaches the model, which recomputes its range around the
                // new center. FollowModelRange then copies the result into start and stop.
                if (value != old_value)
                {
                    m_channelModel.SetRangeByCenterFrequency_kHz(Mirotix.Platform.Units.Units.Convert(Unit.kHz, value, FrequencyUnit));
                    FollowModelRange();
                }
            }
        }

        public double SpanFrequency
        {
            get
            {
                // The model's span, converted from kHz to the display unit.
                return Mirotix.Platform.Units.Units.Convert(FrequencyUnit, m_channelModel.Range_kHz.Span, Unit.kHz);
            }
            set
            {
                double old_value = Mirotix.Platform.Units.Units.Convert(FrequencyUnit, m_channelModel.Range_kHz.Span, Unit.kHz);
                if (value != old_value)
                {
                    // The model recomputes its range from the new span in kHz, and start and stop
                    // then follow that range.
                    m_channelModel.SetRangeBySpan_kHz(Mirotix.Platform.Units.Units.Convert(Unit.kHz, value, FrequencyUnit));
                    FollowModelRange();
                }
            }
        }

        /// <summary>
        /// Start, stop and the traces that follow the channel take the range the model set from a
        /// center or a span, as they take a start or a stop.
        /// </summary>
        private void FollowModelRange()
        {
            // Read first: the start written back sets the model's range with the old stop.
            var range_kHz = m_channelModel.Range_kHz;
            StartFrequency = Mirotix.Platform.Units.Units.Convert(FrequencyUnit, range_kHz.Start, Unit.kHz);
            StopFrequency = Mirotix.Platform.Units.Units.Convert(FrequencyUnit, range_kHz.End, Unit.kHz);
        }

        public bool ShowCalStatus
        {
            get
            {
                return m_showCalStatus;
            }
            set
            {
                Set(() => ShowCalStatus, ref m_showCalStatus, value);
            }
        }

        public bool ShowPortNames
        {
            get
            {
                return m_showPortNames;
            }
            set
            {
                Set(() => ShowPortNames, ref m_showPortNames, value);
            }
        }

        public string Id
        {
            get
            {
                return m_channelModel.Id;
            }
        }

        /// <summary>
        /// The start as typed, in kHz. While it is invalid it can differ from the model's range.
        /// </summary>
        private double m_startFrequency_kHz;

        public double StartFrequency
        {
            get
            {
                return Mirotix.Platform.Units.Units.Convert(FrequencyUnit, m_startFrequency_kHz, Mirotix.Platform.Units.Unit.kHz);
            }
            set
            {

                // In MHz, a value of 10 is stored as 10000 kHz.
                double value_kHz = Mirotix.Platform.Units.Units.Convert(Unit.kHz, value, FrequencyUnit);

                // After a real change the value is checked. When valid, it pairs with the stored
                // stop if that stop is valid, or else with the model's stop, and the model range
                // is written only if start lies below that stop. For example, a start of 10000 kHz
                // with an invalid stop and a model end of 20000 kHz gives 10000 to 20000.
                if (Set(() => StartFrequency, ref m_startFrequency_kHz, value_kHz))
                {
                    StartFrequencyValidator.Validate();
                    if (StartFrequencyValidator.IsValid)
                    {
                        double stop_kHz = StopFrequencyValidator.IsValid ? m_stopFrequency_kHz : Model.Range_kHz.End;
                        if (value_kHz < stop_kHz)
                            Model.Range_kHz = new Mirotix.Platform.Range(value_kHz, stop_kHz);
                    }
                }

                // Runs even when the value is unchanged: each trace that does not override the
                // channel gets the same display-unit value.
                foreach (TraceViewModel trace in Traces)
                {
                    if (!trace.OverrideChannel)
                    {
                        trace.StartFrequency = value;
                    }
                }
            }
        }

        private double m_stopFrequency_kHz;

        public double StopFrequency
        {
            get
            {
                return Mirotix.Platform.Units.Units.Convert(FrequencyUnit, m_stopFrequency_kHz, Mirotix.Platform.Units.Unit.kHz);
            }
            set
            {
                double value_kHz = Mirotix.Platform.Units.Units.Convert(Unit.kHz, value, FrequencyUnit);

                // Same steps as StartFrequency with the roles swapped. The model gets the stored
                // start if it is valid, and otherwise keeps its own start.
                if (Set(() => StopFrequency, ref m_stopFrequency_kHz, value_kHz))
                {
                    StopFrequencyValidator.Validate();
                    if (StopFrequencyValidator.IsValid)
                    {
                        double start_kHz = StartFrequencyValidator.IsValid ? m_startFrequency_kHz : Model.Range_kHz.Start;
                        if (start_kHz < value_kHz)
                            Model.Range_kHz = new Mirotix.Platform.Range(start_kHz, value_kHz);
                    }
                }

                foreach (TraceViewModel trace in Traces)
                {
                    if (!trace.OverrideChannel)
                    {
                        trace.StopFrequency = value;
                    }
                }
            }
        }

        private int m_numPoints;

        public int NumPoints
        {
            get
            {
                return m_numPoints;
            }
            set
            {
                // A changed count is validated and written to the model only if it is valid. The
                // local value keeps an invalid count while the model keeps its old one.
                if (Set(() => NumPoints, ref m_numPoints, value))
                {
                    NumPointsValidator.Validate();
                    if(NumPointsValidator.IsValid)
                        Model.NumPoints = value;
                }

                // Runs even when the value is unchanged, copying the count to each trace that does
                // not override the channel.
                foreach (TraceViewModel trace in Traces)
                {
                    if (!trace.OverrideChannel)
                    {
                        trace.NumPoints = value;
                    }
                }
            }
        }

        public void AddTrace()
        {
            // Traces[trace.Index] is read right after creation, so the new view model has to be in
            // Traces by then through OnTraceAdded.
            TraceModel trace = ConfigurationManager.CreateReturnLossTrace(m_channelModel);

            SelectedTrace = Traces[trace.Index];

            TraceRemoveCommand.RaiseCanExecuteChanged();
            TraceAddCommand.RaiseCanExecuteChanged();
        }

        public void RemoveTrace()
        {
            // Removes the trace by the selected trace's index. OnTraceRemoved drops the matching
            // view model and moves the selection.
            m_channelModel.RemoveTrace(SelectedTrace.Index);

            TraceRemoveCommand.RaiseCanExecuteChanged();
            TraceAddCommand.RaiseCanExecuteChanged();
        }

        public List<MarkerViewModel> Markers { get; private set; }

        public void SelectMarker(MarkerViewModel marker)
        {
            // The navigation annotation follows the given marker. A null marker clears every
            // marker's selection flag.
            m_markerNavigation.Marker = marker;

            foreach (TraceViewModel trace in Traces)
            {
                foreach (MarkerViewModel m in trace.Markers)
                {
                    // This is an assignment inside the condition: IsSelected is written for every
                    // marker, and the trace holding the given marker takes it as its
                    // SelectedMarker.
                    if (m.IsSelected = (m == marker))
                    {
                        trace.SelectedMarker = marker;
                    }
                }
            }

            // The plot is redrawn through the main thread dispatcher.
            AppResources.MainThreadDispatcher.Invoke(() => 
                m_channelModel.Plot.InvalidatePlot(false)
            );
        }

        private void OnMarkersChanged(Object sender, EventArgs e)
        {
            // Rebuilds the channel-wide list. ChPos counts across all traces, TrPos restarts at 1
            // for each trace, and Color is the trace's position in Traces. With two markers on
            // trace 0 and one on trace 1, ChPos is 1, 2, 3, TrPos is 1, 2, 1 and Color is 0, 0, 1.
            List<MarkerViewModel> markers = new List<MarkerViewModel>();
            // ORIGIN always comes first, before any trace marker.
            markers.Add(MarkerViewModel.ORIGIN);
            
            int chMarkerPos = 1;
            int index = 0;
            foreach (TraceViewModel tvm in Traces)
            {
                int trMarkerPos = 1;
                foreach (MarkerViewModel mvm in tvm.Markers)
                {
                    mvm.ChPos = chMarkerPos;
                    mvm.TrPos = trMarkerPos;
                    mvm.Color = index;
                    ++chMarkerPos;
                    ++trMarkerPos;
                    markers.Add(mvm);
                }
                ++index;
            }
            

            AppResources.MainThreadDispatcher.Invoke(() =>
                m_channelModel.Plot.InvalidatePlot(false)
            );

            // A new list instance replaces the old one, and the raised Markers change lets
            // bindings pick it up.
            Markers = markers;
            RaisePropertyChanged(() => Markers);
        }

        /// <summary>
        /// Selects the marker, then makes the trace that raised the event the selected trace. A
        /// sender that is not in Traces leaves the selection as it is.
        /// </summary>
        private void OnMarkerSelected(object sender, Mirotix.Platform.EventArgs<MarkerViewModel> e)
        {
            SelectMarker(e.Value);

            for (int i = 0; i < Traces.Count; i++)
            {
                if (Traces[i] == sender)
                {
                    SelectedTrace = Traces[i];
                    return;
                }
            }
        }

        private void OnAppStatePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (string.IsNullOrEmpty(e.PropertyName)
                || e.PropertyName == "FrequencyUnit")
            {
                // The validators are dropped so the getters create them again; the old instances
                // are detached first, and the new ones are linked and subscribed like in the
                // constructor.
                StartFrequencyValidator.Validated -= OnConfigurationValidated;
                StopFrequencyValidator.Validated -= OnConfigurationValidated;
                SpanFrequencyValidator.Validated -= OnConfigurationValidated;
                CenterFrequencyValidator.Validated -= OnConfigurationValidated;
                m_startFrequencyValidator = null;
                m_stopFrequencyValidator = null;
                m_spanFrequencyValidator = null;
                m_centerFrequencyValidator = null;
                StartFrequencyValidator.DependentValidators.Add(StopFrequencyValidator);
                StopFrequencyValidator.DependentValidators.Add(StartFrequencyValidator);
                StartFrequencyValidator.Validated += OnConfigurationValidated;
                StopFrequencyValidator.Validated += OnConfigurationValidated;
                SpanFrequencyValidator.Validated += OnConfigurationValidated;
                CenterFrequencyValidator.Validated += OnConfigurationValidated;
                // The new validators check the typed values again (start runs stop as its
                // dependent), so a value that is still wrong keeps its error.
                StartFrequencyValidator.Validate();

                // Bindings read the unit and the new validator instances again.
                RaisePropertyChanged(() => FrequencyUnit);
                RaisePropertyChanged(() => StartFrequencyValidator);
                RaisePropertyChanged(() => StopFrequencyValidator);
                RaisePropertyChanged(() => CenterFrequencyValidator);
                RaisePropertyChanged(() => SpanFrequencyValidator);

                // A null name refreshes Id and every frequency and point value, which are now read
                // in the new unit.
                OnChannelModelPropertyChanged(this, new PropertyChangedEventArgs(null));
            }
        }

        /// <summary>
        /// Maps model changes onto the view-model properties derived from them. A null or empty
        /// name refreshes all of them, Range refreshes the four frequency values, NumPoints
        /// refreshes the point count, and other names are ignored.
        /// </summary>
        private void OnChannelModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (string.IsNullOrEmpty(e.PropertyName))
            {
                RaisePropertyChanged(() => Id);
                RaisePropertyChanged(() => StartFrequency);
                RaisePropertyChanged(() => StopFrequency);
                RaisePropertyChanged(() => CenterFrequency);
                RaisePropertyChanged(() => SpanFrequency);
                RaisePropertyChanged(() => NumPoints);
            }
            else if (e.PropertyName == "Range")
            {
                RaisePropertyChanged(() => StartFrequency);
                RaisePropertyChanged(() => StopFrequency);
                RaisePropertyChanged(() => CenterFrequency);
                RaisePropertyChanged(() => SpanFrequency);
            }
            else if (e.PropertyName == "NumPoints")
            {
                RaisePropertyChanged(() => NumPoints);
            }
        }

        /// <summary>
        /// Channel validity includes each trace's validity, so a trace's validity or feature-lock
        /// change is raised as a channel change.
        /// </summary>
        private void OnTraceViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (string.IsNullOrEmpty(e.PropertyName)
                || e.PropertyName == IsConfigurationValidPropertyName
                || e.PropertyName == "IsConfigurationFeatureLocked")
            {
                RaisePropertyChanged(() => IsConfigurationValid);
            }
        }

        /// <summary>
        /// Backing field for Model, read directly throughout the class.
        /// </summary>
        private ChannelModel m_channelModel;
        private RelayCommand m_selectCommand;
        private RelayCommand m_toggleStimulusModeCommand;
        private MarkerNavigationAnnotation m_markerNavigation;
        private RelayCommand m_traceAddCommand;
        private RelayCommand m_traceRemoveCommand;
        private RelayCommand m_traceSelectNextCommand;
        private TraceViewModel m_selectedTrace;
        private bool m_isSelected;
        private bool m_isLimitTesting;
        private bool m_isStimulusModeCenterSpan;
        private bool m_showCalStatus = true;
        private bool m_showPortNames = true;
    }
}
