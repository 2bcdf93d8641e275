/*
 * Wraps one ModeModel for the UI: it builds a ChannelViewModel for each model channel and a
 * ChannelLayoutViewModel for each ChannelLayout value, then tracks the selected channel and its
 * selected trace. As the selection moves, it moves its change handlers along with it and re-raises
 * the icon, label and configuration-state properties that depend on the selection. Commands are
 * created on first access and cached, and many of them can only run while the navigation pane is
 * pinned or hidden. Plot scaling runs through ScalePlot and ScaleAxis, and recording sends trace
 * data or photos, with merged tags, to the report model. Starting or stopping the trigger is
 * allowed only when the model can start and ModeConfigurationState is Good or Warning; Dispose
 * detaches from the app state and disposes the channel and tag view models.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using Mirotix.Platform;
using Range = Mirotix.Platform.Range;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using OxyPlot.Axes;
using GalaSoft.MvvmLight.Messaging;

namespace IVAApp
{
    [Preserve(AllMembers = true)]
    public class ModeViewModel : GalaSoft.MvvmLight.ViewModelBase, System.IDisposable
    {
        /// <summary>
        /// Result of ModeConfigurationState, which checks Invalid first, then FeatureLocked, then
        /// Warning, and falls back to Good; only Good and Warning leave ToggleTriggerStateCommand
        /// enabled.
        /// </summary>
        public enum ConfigurationState {
            Good,
            Warning,
            FeatureLocked,
            Invalid,
        }

        public ModeModel Model { get; private set; }

        /// <summary>
        /// The model must have at least one channel, because Channels[0] is selected straight away.
        /// That selection calls OnSelectedTraceChanged, which reads the first channel's
        /// SelectedTrace.Model, publishes it to Model.SelectedTrace and creates TagsViewModel as a
        /// side effect.
        /// </summary>
        public ModeViewModel(ModeModel modeModel)
        {
            Model = modeModel;
            Model.PropertyChanged += OnModeModelPropertyChanged;
            Model.AppState.PropertyChanged += OnAppStatePropertyChanged;
            Channels = new ObservableCollection<ChannelViewModel>();
            foreach (ChannelModel channel in Model.Channels)
            {
                Channels.Add(new ChannelViewModel(channel, true));
            }
            // Goes through the SelectedChannel setter rather than the field, so the handlers are
            // attached and the selected-trace state is synchronised during construction.
            SelectedChannel = Channels[0];

            ChannelLayouts = new ObservableCollection<ChannelLayoutViewModel>();
            // Enum.GetValues returns the values in ascending numeric order, so ChannelLayouts[0]
            // below is the layout with the lowest underlying value.
            foreach (ChannelLayout layout in Enum.GetValues(typeof(ChannelLayout)))
            {
                ChannelLayouts.Add(new ChannelLayoutViewModel(layout));
            }
            ChannelLayout = ChannelLayouts[0];
        }

        /// <summary>
        /// Disposes every ChannelViewModel and the TagsViewModel in addition to detaching the
        /// app-state handler. The TagsViewModel already exists by this point because the
        /// constructor's selection created it.
        /// </summary>
        public void Dispose()
        {
            Model.AppState.PropertyChanged -= OnAppStatePropertyChanged;

            foreach (ChannelViewModel channelViewModel in Channels)
            {
                channelViewModel.Dispose();
            }
            TagsViewModel.Dispose();
        }

        /// <summary>
        /// A null or empty property name means that all properties may have changed, so it is
        /// treated the same as a UserMode change.
        /// </summary>
        void OnAppStatePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (string.IsNullOrEmpty(e.PropertyName)
                || e.PropertyName == "UserMode")
            {
                RaisePropertyChanged(() => IsAdvancedUserMode);
            }
        }

        public bool IsAdvancedUserMode
        {
            // Has no backing field; the value is recomputed from AppState on each read and
            // announced through OnAppStatePropertyChanged.
            get { return Model.AppState.UserMode == UserMode.Advanced; }
        }

        /// <summary>
        /// A handler receives the current name together with a callback; calling that callback with
        /// a new string writes it through Name into Model.Name. The empty default delegate lets the
        /// event be raised when nothing is subscribed.
        /// </summary>
        public event EventHandler<NotificationMessageAction<string>> ModeRenameRequest = delegate { };
        RelayCommand m_toggleMaximizedCommand;
        public RelayCommand ToggleMaximizedCommand
        {
            get
            {
                // Only allowed when the model has more than one channel. The SelectedChannel
                // setter asks for CanExecute to be re-queried.
                return m_toggleMaximizedCommand
                    ?? (m_toggleMaximizedCommand = new RelayCommand(
                    () => { IsMaximized = !IsMaximized; },
                    () => Model.Channels.Count > 1));
            }
        }

        RelayCommand m_modeRenameCommand;
        public RelayCommand ModeRenameCommand
        {
            get
            {
                return m_modeRenameCommand
                    ?? (m_modeRenameCommand = new RelayCommand(
                    () =>
                    {
                        // The rename itself happens only when a subscriber invokes the callback.
                        // If nobody answers, Name stays as it is.
                        ModeRenameRequest(this, new NotificationMessageAction<string>
                            (
                                Name,
                (name) => { Name = name; }
                            )
                        );
                    }, () => AppResources.NavigationViewModel.NavPinned || !AppResources.NavigationViewModel.NavVisible));
            }
        }

        RelayCommand m_autoScaleCommand;
        public RelayCommand AutoScaleCommand
        {
            get
            {
                // Fits every axis of every channel to its data: fitToData is true and applyToAll
                // is true.
                return m_autoScaleCommand
                    ?? (m_autoScaleCommand = new RelayCommand(
                    () => { ScalePlot(true, true); }));
            }
        }
        RelayCommand m_autoCurrentScaleCommand;
        public RelayCommand AutoCurrentScaleCommand
        {
            get
            {
                // Fits only the axes used by the selected trace of the selected channel.
                return m_autoCurrentScaleCommand
                    ?? (m_autoCurrentScaleCommand = new RelayCommand(
                    () => { ScalePlot(true, false); }));
            }
        }

        RelayCommand m_resetScaleCommand;
        public RelayCommand ResetScaleCommand
        {
            get
            {
                // Resets every axis of every channel with Axis.Reset instead of fitting to data.
                return m_resetScaleCommand
                    ?? (m_resetScaleCommand = new RelayCommand(
                    () => { ScalePlot(false, true); }));
            }
        }

        RelayCommand m_resetCurrentScaleCommand;
        public RelayCommand ResetCurrentScaleCommand
        {
            get
            {
                // Resets only the selected trace's axes.
                return m_resetCurrentScaleCommand
                    ?? (m_resetCurrentScaleCommand = new RelayCommand(
                    () => { ScalePlot(false, false); }));
            }
        }



        /// <summary>
        /// Whatever the scope, each plot that was touched is redrawn with InvalidatePlot(false); in
        /// OxyPlot this re-renders without refreshing series data.
        /// </summary>
        void ScalePlot(bool fitToData, bool applyToAll)
        {
            if (applyToAll)
            {
                foreach (ChannelViewModel channel in Channels)
                {
                    foreach (var axis in channel.Model.Plot.Axes)
                    {
                        ScaleAxis(axis, fitToData);
                    }
                    channel.Model.Plot.InvalidatePlot(false);
                }
            }
            else
            {
                // Needs a selected channel that has a selected trace. The Y axis is found by the
                // trace's YAxisKey and the X axis by the string form of XAxis, and an axis that is
                // not found is skipped.
                TraceModel trace = SelectedChannel.SelectedTrace.Model;
                Axis axis = trace.Plot.GetAxisOrDefault(trace.YAxisKey, null);
                if (axis != null)
                {
                    ScaleAxis(axis, fitToData);
                }
                axis = trace.Plot.GetAxisOrDefault(trace.XAxis.ToString(), null);
                if (axis != null)
                {
                    ScaleAxis(axis, fitToData);
                }
                SelectedChannel.Model.Plot.InvalidatePlot(false);
            }
        }

        /// <summary>
        /// When fitToData is true, the axis zooms to range if one is given, and otherwise to the
        /// axis's DataMinimum..DataMaximum. When fitToData is false, Reset drops any user zoom so
        /// the axis goes back to its configured or automatic range.
        /// </summary>
        void ScaleAxis(Axis axis, bool fitToData, Range range = null)
        {
            if (fitToData)
            {
                if (range == null)
                {
                    range = new Range(axis.DataMinimum, axis.DataMaximum);
                }
                axis.Zoom(range.Start, range.End);
                // Only left-positioned axes get this extra margin; axes in any other position stay
                // fitted exactly to the data span.
                if (axis.Position == AxisPosition.Left)
                {
                    // In OxyPlot a factor below 1 zooms out around the centre, which leaves a
                    // margin around the data on the vertical axis. A fitted span of 0..10 becomes
                    // 12.5 wide, about -1.25..11.25. The centre is given, as ZoomAtCenter takes it
                    // from the range last drawn.
                    axis.ZoomAt(0.8, (range.Start + range.End) / 2);
                }
            }
            else
            {
                axis.Reset();
            }
        }

        /// <summary>
        /// Refresh all axis for all channels since configuration might have changed. 
        /// </summary>
        public void RefreshAxis()
        {
            // Only redraws; no axis is rescaled, so a configuration change shows up without
            // changing the current zoom.
            foreach (ChannelViewModel channel in Channels)
            {
                channel.Model.Plot.InvalidatePlot(false);
            }
        }

        RelayCommand m_statesCommand;
        public RelayCommand StatesCommand
        {
            get
            {
                return m_statesCommand
                    ?? (m_statesCommand = new RelayCommand(
                    async () =>
                    {
                        // The labels are translated once, and the string returned by the popup is
                        // compared against these same entries. Cancel or a dismissed popup matches
                        // none of them, so nothing happens.
                        string[] buttons = new string[]
                        {
                            Strings.T("InstrumentStates_OpenState"),
                            Strings.T("InstrumentStates_SaveState"),
                            Strings.T("InstrumentStates_ShareState"),
                            Strings.T("InstrumentStates_ResetToDefaults"),
                        };
                        var action = await AppResources.Popupper.Action(Strings.T("InstrumentStates_Title"),
                            Strings.T("Cancel"), null, buttons);
                        // Exceptions thrown by the chosen state operation or by the confirmation
                        // prompt are reported as a system notification rather than leaving the
                        // async lambda.
                        try
                        {
                            if (action == buttons[0])
                            {
                                StatesViewModel.OpenState();
                            }
                            else if (action == buttons[1])
                            {
                                StatesViewModel.SaveState();
                            }
                            else if (action == buttons[2])
                            {
                                StatesViewModel.ShareState();
                            }
                            else if (action == buttons[3])
                            {
                                // Reset runs only after the user confirms; any other answer leaves
                                // the state unchanged.
                                if (await AppResources.Popupper.Prompt("InstrumentStates_ResetToDefaults",
                                    "InstrumentStates_ResetToDefaultsConfirmation", "Yes", "No"))
                                {
                                    StatesViewModel.ResetState();
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            AppResources.NotificationManager.AddSystemExceptonNotification(e, false);
                        }
                    },
                () => AppResources.NavigationViewModel.NavPinned || !AppResources.NavigationViewModel.NavVisible));
            }
        }

        RelayCommand m_recordCommand;
        public RelayCommand RecordCommand
        {
            get
            {
                return m_recordCommand
                    ?? (m_recordCommand = new RelayCommand(
                    () =>
                {
                    // Records every trace of the selected channel. RecordTrace silently skips
                    // traces that have no device on Port1 or no points.
                    foreach (TraceViewModel traceViewModel in SelectedChannel.Traces)
                    {
                        RecordTrace(traceViewModel);
                    }
                },
                    () => AppResources.NavigationViewModel.NavPinned || !AppResources.NavigationViewModel.NavVisible
                ));
            }
        }

        /// <summary>
        /// Builds the tag list by plain concatenation in this order: user state, mode, channel,
        /// trace, Port1, and Port2 for transmission traces only. Duplicates are kept, so a tag set
        /// on both the mode and the trace appears twice. A reflection trace draws on five sources
        /// and a transmission trace on six.
        /// </summary>
        void RecordTrace(TraceViewModel trace)
        {
            TraceModel traceModel = trace.Model;
            if (traceModel != null
                && traceModel.Port1.Device != null
                && traceModel.Points != null
                && traceModel.Points.Count > 0)
            {
                var tags = new List<string>();
                tags.AddRange(traceModel.Channel.Mode.UserState.Tags);
                tags.AddRange(traceModel.Channel.Mode.Tags);
                tags.AddRange(traceModel.Channel.Tags);
                tags.AddRange(traceModel.Tags);
                tags.AddRange(traceModel.Port1.Tags);
                if (traceModel.Type == MeasurementType.Transmission)
                {
                    tags.AddRange(traceModel.Port2.Tags);
                }

                AppResources.ReportModel.RecordResult(traceModel, tags);
            }
        }

        RelayCommand m_recordMenuCommand;
        public RelayCommand RecordMenuCommand
        {
            get
            {
                return m_recordMenuCommand
                    ?? (m_recordMenuCommand = new RelayCommand(
                    async () =>
                    {
                        // The popup result is compared with a freshly translated string for each
                        // option, which gives the same text as the entries in this array.
                        string[] buttons = new string[]
                        {
                            Strings.T("TakePhoto"),
                            Strings.T("ChoosePhoto"),
                            Strings.T("RecordSelectedTrace"),
                        };
                        var action = await AppResources.Popupper.Action(Strings.T("Record"),
                            Strings.T("Cancel"), null, buttons);
                        
                        try
                        {
                            if (action == Strings.T("TakePhoto"))
                            {
                                // Cancellation or a fault in the camera task is handled inside the
                                // continuation by returning early, so it does not reach the catch
                                // below and nothing is recorded. Photos are tagged with the
                                // current TagsViewModel tags, not with the trace tag chain that
                                // RecordTrace uses.
                                await AppResources.Camera.TakePhoto().ContinueWith((t) =>
                                {
                                    if (t.IsCanceled || t.IsFaulted)
                                    {
                                        return;
                                    }

                                    AppResources.ReportModel.RecordPhoto(t.Result,
                                        TagsViewModel.Tags.Select((tvm) => tvm.Tag).ToList());
                                });
                            }
                            else if (action == Strings.T("ChoosePhoto"))
                            {
                                await AppResources.Camera.ChoosePhoto().ContinueWith((t) =>
                                {
                                    // A chosen photo whose path is blank or whitespace is treated
                                    // like a cancel.
                                    if (t.IsCanceled || t.IsFaulted || string.IsNullOrWhiteSpace(t.Result))
                                    {
                                        return;
                                    }

                                    AppResources.ReportModel.RecordPhoto(t.Result,
                                        TagsViewModel.Tags.Select((tvm) => tvm.Tag).ToList());
                                });
                            }
                            else if (action == Strings.T("RecordSelectedTrace"))
                            {
                                // Unlike RecordCommand, this records only the selected trace of
                                // the selected channel.
                                RecordTrace(SelectedChannel.SelectedTrace);
                            }
                        }
                        catch (Exception e)
                        {
                            AppResources.NotificationManager.AddSystemExceptonNotification(e, false);
                        }
                    },
                    () => AppResources.NavigationViewModel.NavPinned || !AppResources.NavigationViewModel.NavVisible
                ));
            }
        }

        RelayCommand m_nextMarkerCommand;
        public RelayCommand NextMarkerCommand
        {
            get
            {
                return m_nextMarkerCommand
                    ?? (m_nextMarkerCommand = new RelayCommand(
                    () =>
                    {
                        // With no markers, one is added through the trace's own command, and the
                        // code then falls through to cycling. If that leaves a single marker,
                        // (index + 1) % 1 = 0 selects it. With exactly one marker already present
                        // there is nothing to cycle to, so the command returns.
                        ObservableCollection<MarkerViewModel> markers = SelectedChannel.SelectedTrace.Markers;
                        if (markers.Count == 0)
                        {
                            SelectedChannel.SelectedTrace.AddMarkerCommand.Execute(null);
                        }
                        else if (markers.Count < 2)
                        {
                            return;
                        }

                        // index is the position of the first selected marker, or Count when none
                        // is selected. With three markers and the third selected, (2 + 1) % 3 = 0
                        // wraps to the first. With none selected, (3 + 1) % 3 = 1 picks the
                        // second.
                        var index = 0;
                        foreach (MarkerViewModel marker in markers)
                        {
                            if (marker.IsSelected)
                            {
                                break;
                            }
                            index++;
                        }
                        index = (index + 1) % markers.Count;
                        SelectedChannel.SelectMarker(markers[index]);
                    }));
            }
        }

        public string MemoryTraceIconResourceId
        {
            get
            {
                // Produces iconMemoryTraceOn or iconMemoryTraceOff. It reads the selected trace
                // without a null check, so it needs a selected channel and trace. It is re-raised
                // on selection changes and on MemoryEnabled changes.
                bool memoryEnabled = this.SelectedChannel.SelectedTrace.Model.MemoryEnabled;
                return string.Format("iconMemoryTrace{0}", memoryEnabled ? "On" : "Off");
            }
        }

        RelayCommand m_toggleMemoryEnabledCommand;
        public RelayCommand ToggleMemoryEnabledCommand
        {
            get
            {
                return m_toggleMemoryEnabledCommand
                    ?? (m_toggleMemoryEnabledCommand = new RelayCommand(
                    () =>
                    {
                        // Execute checks CanExecute again itself, so a direct Execute call while
                        // the navigation gate is closed or nothing is selected does nothing.
                        if (!ToggleMemoryEnabledCommand.CanExecute(null))
                        {
                            return;
                        }

                        this.SelectedChannel.SelectedTrace.Model.MemoryEnabled
                            = !this.SelectedChannel.SelectedTrace.Model.MemoryEnabled;
                    }, () => (AppResources.NavigationViewModel.NavPinned || !AppResources.NavigationViewModel.NavVisible)
                    && (SelectedChannel != null && SelectedChannel.SelectedTrace != null)));
            }
        }

        RelayCommand m_viewWarningsCommand;
        public RelayCommand ViewWarningsCommand
        {
            get
            {
                return m_viewWarningsCommand
                    ?? (m_viewWarningsCommand = new RelayCommand(
                    () =>
                    {
                        // Sends the first page shortcut named Notifications through the default
                        // Messenger. If no shortcut has that name, no message is sent.
                        foreach (var page in AppResources.NavigationViewModel.PageShortcuts)
                        {
                            if (page.Name == "Notifications")
                            {
                                Messenger.Default.Send(page);
                                break;
                            }
                        }
                    }));
            }
        }

        public string Name
        {
            // Pass-through to the model. Bindings learn of changes when the model raises Name and
            // OnModeModelPropertyChanged forwards it.
            get { return Model.Name; }
            set { Model.Name = value; }
        }

        public string Message
        {
            get { return Model.Message; }
        }

        /// <summary>
        /// Only ToggleMaximizedCommand changes this flag. ChannelLayout is re-raised as well, so
        /// anything bound to the layout re-reads it even though the selected layout value itself
        /// has not changed.
        /// </summary>
        bool m_isMaximized;
        public bool IsMaximized
        {
            get { return m_isMaximized; }
            private set
            {
                Set(() => IsMaximized, ref m_isMaximized, value);
                RaisePropertyChanged(() => ChannelLayout);
            }
        }

        public event EventHandler<EventArgs> SelectedChannelChanged = delegate { };

        /// <summary>
        /// This command and the other configuration and dialog commands below only raise their
        /// event; the subscriber decides what to show.
        /// </summary>
        public event EventHandler ChannelsConfigurationRequest = delegate { };
        RelayCommand m_channelsConfigureCommand;
        public RelayCommand ChannelsConfigureCommand
        {
            get
            {
                return m_channelsConfigureCommand
                    ?? (m_channelsConfigureCommand = new RelayCommand(
                    () => { ChannelsConfigurationRequest(this, EventArgs.Empty); }));
            }
        }

        ChannelLayoutViewModel m_channelLayout;
        public ChannelLayoutViewModel ChannelLayout
        {
            get { return m_channelLayout; }
            // Set raises PropertyChanged only when the new layout differs from the current one.
            set { Set(() => ChannelLayout, ref m_channelLayout, value); }
        }
        public ObservableCollection<ChannelLayoutViewModel> ChannelLayouts { get; private set; }

        public ObservableCollection<ChannelViewModel> Channels { get; private set; }
        ChannelViewModel m_selectedChannel;
        public ChannelViewModel SelectedChannel
        {
            get { return m_selectedChannel; }
            set
            {
                // Reassigning the same channel returns early, so the handlers are not attached
                // twice and no events are raised.
                if (m_selectedChannel == value)
                {
                    return;
                }
                // The previous channel's handlers are removed before the new channel's are added,
                // so only the current selection drives this view model. Setting null detaches
                // everything but leaves Model.SelectedTrace and m_selectedTrace at their last
                // values.
                if (m_selectedChannel != null)
                {
                    m_selectedChannel.SelectedTraceChanged -= OnSelectedTraceChanged;
                    m_selectedChannel.PropertyChanged -= OnSelectedChannelPropertyChanged;
                }
                m_selectedChannel = value;
                if (m_selectedChannel != null)
                {
                    m_selectedChannel.PropertyChanged += OnSelectedChannelPropertyChanged;
                    m_selectedChannel.SelectedTraceChanged += OnSelectedTraceChanged;
                    OnSelectedTraceChanged(null, null); // update Model.SelectedTrace
                }
                RaisePropertyChanged("SelectedChannel");

                SelectedChannelChanged(this, EventArgs.Empty);

                // The property-changed notification and SelectedChannelChanged are raised only
                // after the trace state has been synchronised, so listeners see a consistent
                // selection.
                ToggleMaximizedCommand.RaiseCanExecuteChanged();
            }
        }

        RelayCommand m_toggleTraceHoldEnabledCommand;
        public RelayCommand ToggleTraceHoldEnabledCommand
        {
            get
            {
                return m_toggleTraceHoldEnabledCommand
                    ?? (m_toggleTraceHoldEnabledCommand = new RelayCommand(
                    () =>
                    {
                        // Same self-check as the memory toggle, so calling Execute directly while
                        // disabled does nothing.
                        if (!m_toggleTraceHoldEnabledCommand.CanExecute(null))
                        {
                            return;
                        }

                        this.SelectedChannel.SelectedTrace.Model.HoldEnabled 
                            = !this.SelectedChannel.SelectedTrace.Model.HoldEnabled;
                    }, () => (AppResources.NavigationViewModel.NavPinned || !AppResources.NavigationViewModel.NavVisible)
                    && (SelectedChannel != null && SelectedChannel.SelectedTrace != null)));
            }
        }

        public string TraceHoldIconResourceId
        {
            get
            {
                // Falls back to Max and Off when there is no selected channel or trace. The result
                // is the pattern icon, function name, Hold, then On or Off; for example, nothing
                // selected gives iconMaxHoldOff.
                var function = TraceHoldFunction.Max;
                var enabled = false;
                if (this.SelectedChannel != null && this.SelectedChannel.SelectedTrace != null)
                {
                    function = this.SelectedChannel.SelectedTrace.Model.HoldFunction;
                    enabled = this.SelectedChannel.SelectedTrace.Model.HoldEnabled;
                }
                return string.Format("icon{0}Hold{1}", function, enabled ? "On" : "Off");
            }
        }

        public string TraceHoldText
        {
            get
            {
                // Returns a resource key of the form Plots_<function>Hold. It falls back to Max
                // only when no channel is selected; otherwise it reads the selected trace of that
                // channel.
                var function = TraceHoldFunction.Max;
                if (this.SelectedChannel != null)
                {
                    function = this.SelectedChannel.SelectedTrace.Model.HoldFunction;
                }
                return String.Format("Plots_{0}Hold", function);
            }
        }

        public event EventHandler TracesConfigurationRequest = delegate { };
        RelayCommand m_tracesConfigureCommand;
        public RelayCommand TracesConfigureCommand
        {
            get
            {
                return m_tracesConfigureCommand
                    ?? (m_tracesConfigureCommand = new RelayCommand(
                    () => { TracesConfigurationRequest(this, EventArgs.Empty); }));
            }
        }

        public event EventHandler TraceHoldConfigurationRequest = delegate { };
        RelayCommand m_traceHoldConfigurationCommand;
        public RelayCommand TraceHoldConfigurationCommand
        {
            get
            {
                return m_traceHoldConfigurationCommand
                    ?? (m_traceHoldConfigurationCommand = new RelayCommand(
                    () => { TraceHoldConfigurationRequest(this, EventArgs.Empty); }));
            }
        }

        public event EventHandler TraceSaveLoadDialogRequest = delegate { };
        RelayCommand m_traceSaveLoadDialogCommand;
        public RelayCommand TraceSaveLoadDialogCommand
        {
            get
            {
                return m_traceSaveLoadDialogCommand
                    ?? (m_traceSaveLoadDialogCommand = new RelayCommand(
                    () => { TraceSaveLoadDialogRequest(this, EventArgs.Empty); }));
            }
        }

        public event EventHandler<FileRequest> TraceFileChooserRequest = delegate { };
        /// <summary>
        /// Lets other objects send a FileRequest to whoever subscribes to this view model's
        /// TraceFileChooserRequest.
        /// </summary>
        public void FireTraceFileChooserRequest(FileRequest request)
        {
            TraceFileChooserRequest(this, request);
        }

        /// <summary>
        /// Remembers which trace model carries OnSelectedTracePropertyChanged, so the handler can
        /// be detached from it when the selection moves.
        /// </summary>
        TraceModel m_selectedTrace;
        /// <summary>
        /// The sender and args are ignored; the current trace is always read again from
        /// SelectedChannel, so this must only run while a channel is selected. The new trace is
        /// written to Model.SelectedTrace, the tags are refreshed, and then every trace-dependent
        /// property and command state is re-announced.
        /// </summary>
        void OnSelectedTraceChanged(object sender, EventArgs e)
        {
            if (m_selectedTrace != null)
            {
                m_selectedTrace.PropertyChanged -= OnSelectedTracePropertyChanged;
            }
            m_selectedTrace = SelectedChannel.SelectedTrace.Model;
            Model.SelectedTrace = m_selectedTrace;
            if (m_selectedTrace != null)
            {
                m_selectedTrace.PropertyChanged += OnSelectedTracePropertyChanged;
            }

            TagsViewModel.UpdateTags();
            TagsViewModel.UpdateScopes();

            RaisePropertyChanged(() => TraceHoldIconResourceId);
            RaisePropertyChanged(() => TraceHoldText);
            RaisePropertyChanged(() => MemoryTraceIconResourceId);
            ToggleTraceHoldEnabledCommand.RaiseCanExecuteChanged();
            ToggleMemoryEnabledCommand.RaiseCanExecuteChanged();
            RaisePropertyChanged(() => ModeConfigurationState);
        }

        void OnSelectedTracePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Each block maps changed trace properties to the dependents that use them, and a null
            // or empty name triggers every block. Type and port changes affect tag scopes, because
            // RecordTrace also takes Port2 tags for transmission traces.
            if (string.IsNullOrEmpty(e.PropertyName)
                || e.PropertyName == "Type"
                || e.PropertyName == "Port1"
                || e.PropertyName == "Port2")
            {
                TagsViewModel.UpdateScopes();
            }

            if (string.IsNullOrEmpty(e.PropertyName)
                || e.PropertyName == "HoldEnabled"
                || e.PropertyName == "HoldFunction")
            {
                RaisePropertyChanged(() => TraceHoldIconResourceId);
                RaisePropertyChanged(() => TraceHoldText);
            }

            if (string.IsNullOrEmpty(e.PropertyName)
                || e.PropertyName == "MemoryEnabled")
            {
                RaisePropertyChanged(() => MemoryTraceIconResourceId);
            }

            // Warning counts feed ModeConfigurationState, which in turn gates
            // ToggleTriggerStateCommand. The CanExecute refresh is sent through
            // MainThreadDispatcher, as in the CanStart case further down.
            if (string.IsNullOrEmpty(e.PropertyName)
                || e.PropertyName == "LimitWarnings" || e.PropertyName == "TraceMathWarnings")
            {
                RaisePropertyChanged(() => ModeConfigurationState);
                AppResources.MainThreadDispatcher.Invoke(ToggleTriggerStateCommand.RaiseCanExecuteChanged);
            }
        }

        public event EventHandler MarkersConfigurationRequest = delegate { };
        RelayCommand m_markersConfigureCommand;
        public RelayCommand MarkersConfigureCommand
        {
            get
            {
                return m_markersConfigureCommand
                    ?? (m_markersConfigureCommand = new RelayCommand(
                    () => { MarkersConfigurationRequest(this, EventArgs.Empty); }));
            }
        }

        RelayCommand<double> m_wheelCommand;
        public RelayCommand<double> WheelCommand
        {
            get
            {
                return m_wheelCommand 
                    ?? (m_wheelCommand = new RelayCommand<double>(OnWheelCommand));
            }
        }

        /// <summary>
        /// The wheel delta goes to the selected marker's Adjust along with the channel and trace
        /// models. When no marker is selected, the wheel is ignored.
        /// </summary>
        void OnWheelCommand(double value)
        {
            var trace = SelectedChannel.SelectedTrace;
            var marker = trace.SelectedMarker;
            if (marker != null)
            {
                marker.Model.Adjust(SelectedChannel.Model, trace.Model, value);
            }
        }

        RelayCommand m_toggleTriggerStateCommand;
        public RelayCommand ToggleTriggerStateCommand
        {
            get
            {
                return m_toggleTriggerStateCommand
                    ?? (m_toggleTriggerStateCommand = new RelayCommand(
                    () =>
                    {
                        // Running decides the direction: a running mode is stopped and a stopped
                        // mode is started.
                        if (this.TriggerStateIsRunning)
                        {
                            Model.Stop();
                        }
                        else
                        {
                            Model.Start();
                        }
                    },
                    () => { 
                        // The gate combines three checks: Model.CanStart, the navigation gate, and
                        // a configuration state of Good or Warning. FeatureLocked and Invalid keep
                        // the command disabled.
                        var configState = ModeConfigurationState; 
                        return Model.CanStart
                            && (AppResources.NavigationViewModel.NavPinned || !AppResources.NavigationViewModel.NavVisible)
                            && (configState == ConfigurationState.Good || ConfigurationState.Warning == configState); }));
            }
        }

        RelayCommand m_cycleTriggerModeCommand;
        public RelayCommand CycleTriggerModeCommand
        {
            get
            {
                return m_cycleTriggerModeCommand
                    ?? (m_cycleTriggerModeCommand = new RelayCommand(
                    () =>
                    {
                        // Steps to the next Trigger by its integer value and wraps around by the
                        // count of enum values, which assumes the values run contiguously from
                        // zero. If Trigger has four values numbered 0 to 3, value 3 gives (3 + 1)
                        // % 4 = 0.
                        TriggerMode = (Trigger)(((int)TriggerMode + 1) % Enum.GetValues(typeof(Trigger)).Length);
                    }, () => AppResources.NavigationViewModel.NavPinned || !AppResources.NavigationViewModel.NavVisible));
            }
        }

        TagsViewModel m_tagsViewModel;
        public TagsViewModel TagsViewModel
        {
            get
            {
                // Created on first access with a back-reference to this view model. The
                // constructor's first selection triggers that first access.
                if (m_tagsViewModel == null)
                {
                    m_tagsViewModel = new TagsViewModel(this);
                }
                return m_tagsViewModel;
            }
        }

        StatesViewModel m_statesViewModel;
        public StatesViewModel StatesViewModel
        {
            get
            {
                // Created on first use, normally when StatesCommand runs one of its state
                // operations.
                if (m_statesViewModel == null)
                {
                    m_statesViewModel = new StatesViewModel();
                }
                return m_statesViewModel;
            }
        }

        public bool TriggerStateIsRunning
        {
            // This property and the two below derive from Model.Running and are re-raised together
            // when the model reports a Running change.
            get { return Model.Running; }
        }

        public string TriggerStateLabel
        {
            get { return Model.Running ? "Stop" : "Start"; }
        }

        public string TriggerStateIconResourceId
        {
            get { return Model.Running ? "iconRedSquareStop" : "iconGreenTrianglePlay"; }
        }

        public Trigger TriggerMode
        {
            get { return Model.Trigger; }
            // Pass-through to Model.Trigger. CycleTriggerModeCommand writes through this setter,
            // and the label and icon update when the model raises Trigger.
            set { Model.Trigger = value; }
        }

        public string TriggerModeLabel
        {
            get { return Model.Trigger.ToString(); }
        }

        public string TriggerModeIconResourceId
        {
            get
            {
                // Only four Trigger values have an icon here; any other value throws
                // ArgumentException, so a new Trigger member needs its own case.
                switch (Model.Trigger)
                {
                    case Trigger.AllContinuous:
                        return "iconTriggerAllContinuous";
                    case Trigger.AllSingle:
                        return "iconTriggerAllSingle";
                    case Trigger.SelectedContinuous:
                        return "iconTriggerContinuous";
                    case Trigger.SelectedSingle:
                        return "iconTriggerSingle";
                    default:
                        throw new ArgumentException("Unknown Trigger: " + Model.Trigger);
                }
            }
        }

        public ConfigurationState ModeConfigurationState
        {
            get
            {
                // Validity and feature locks are checked across all channels and all their traces,
                // but warnings only on the selected trace. For example, one invalid channel plus
                // warnings elsewhere still gives Invalid. The Warning check reads the selected
                // trace without a null check.
                if (Channels.All(ch => ch.IsConfigurationValid) == false)
                    return ConfigurationState.Invalid;
                if (Channels.SelectMany(ch => ch.Traces).Any(tr => tr.IsConfigurationFeatureLocked))
                    return ConfigurationState.FeatureLocked;
                else if (SelectedChannel.SelectedTrace.Model.LimitWarnings.Count > 0 ||
                         SelectedChannel.SelectedTrace.Model.TraceMathWarnings.Count > 0)
                    return ConfigurationState.Warning;
                else
                    return ConfigurationState.Good;
            }
        }

        void AddChannel()
        {
        }

        void RemoveChannel()
        {
        }

        void OnModeModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Maps each model property name to the view-model properties derived from it. Names
            // not listed here produce no notification.
            switch (e.PropertyName)
            {
                case "Running":
                    RaisePropertyChanged(() => TriggerStateIsRunning);
                    RaisePropertyChanged(() => TriggerStateLabel);
                    RaisePropertyChanged(() => TriggerStateIconResourceId);
                    break;
                case "Trigger":
                    RaisePropertyChanged(() => TriggerMode);
                    RaisePropertyChanged(() => TriggerModeLabel);
                    RaisePropertyChanged(() => TriggerModeIconResourceId);
                    break;
                case "Name":
                    RaisePropertyChanged(() => Name);
                    break;
                case "Message":
                    RaisePropertyChanged(() => Message);
                    break;
                case "CanStart":
                    // Only the command's enabled state depends on CanStart; the re-query is sent
                    // through MainThreadDispatcher.
                    AppResources.MainThreadDispatcher.Invoke(() => ToggleTriggerStateCommand.RaiseCanExecuteChanged());
                    break;
            }
        }

        /// <summary>
        /// This handler is attached only to the selected channel, so it reacts to that channel's
        /// validity changes by re-announcing the configuration state and re-querying the trigger
        /// toggle.
        /// </summary>
        void OnSelectedChannelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsConfigurationValid")
            {
                RaisePropertyChanged(() => ModeConfigurationState);
                ToggleTriggerStateCommand.RaiseCanExecuteChanged();
            }
        }

    }
}
