/*
 * Backs the editor for one report item: a comment, a tag list and, for items with plot data, an
 * interactive plot that is loaded on demand. LoadPlot builds the plot on a worker thread and hooks
 * axis, marker, trace and channel events. Each of those edits, like comment and tag edits, sets
 * IsModified, and plot edits also set the plot flag. Save writes the plot back only when it
 * changed, then writes the comment and tags and serializes the model's bundle. Save and Discard
 * then raise CloseRequest for the view, and Dispose unhooks the tag handler and unloads any plot.
 */
using System.Collections.Generic;
using System.Linq;
using GalaSoft.MvvmLight.Command;
using IVAApp.Notifications;
using OxyPlot.Axes;
using Mirotix.Platform;
using Mirotix.Platform.Plots;
using Mirotix.Shared.Report.Version2;
using Mirotix.Shared;


namespace IVAApp
{
    [Preserve(AllMembers = true)]
    public class ReportItemEditViewModel : GalaSoft.MvvmLight.ViewModelBase, System.IDisposable
    {
        #region Initialization

        private FormatOptions m_formatOptions;

        public ReportItemEditViewModel(ReportItemModel model, FormatOptions formatOptions)
        {
            // Model must be set before FormatOptions, because the FormatOptions setter calls
            // UpdateLabels, which reads Model.Item.
            Model = model;
            FormatOptions = formatOptions;
            // Only test points carry tags; other items start with an empty list.
            List<string> tags = new List<string>();
            if (Model.Item is TestPoint testPoint)
            {
                tags = testPoint.Tags;
            }
            TagsViewModel = new ReportTagsViewModel(tags);
            TagsViewModel.Tags.CollectionChanged += OnTagsCollectionChanged;

            // Written to the field rather than through Comment, so loading the stored comment does
            // not mark the item modified.
            m_comment = Model.Comment;
        }

        public void Dispose()
        {
            TagsViewModel.Tags.CollectionChanged -= OnTagsCollectionChanged;
            TagsViewModel.Dispose();
            UnloadPlot();
        }

        public ReportItemModel Model { get; protected set; }

        public FormatOptions FormatOptions
        {
            get { return m_formatOptions; }
            set
            {
                // Labels are regenerated only when the options actually change; assigning the
                // current value does nothing.
                if (Set(() => FormatOptions, ref m_formatOptions, value))
                {
                    UpdateLabels();
                }
            }
        }

        private ReportTagsViewModel m_tagsViewModel;
        public ReportTagsViewModel TagsViewModel
        {
            get { return m_tagsViewModel; }
            set { Set(() => TagsViewModel, ref m_tagsViewModel, value); }
        }

        private List<KeyValuePair<Label, string>> m_labels;
        public List<KeyValuePair<Label, string>> Labels
        {
            get { return m_labels; }
            private set { Set(() => Labels, ref m_labels, value); }
        }

        /// <summary>
        /// Holds the limits label apart from Labels under the "Plots_Limits" key; it stays null
        /// until a generated label set contains limits.
        /// </summary>
        public KeyValuePair<string, string>? LimitsLabelPair { get; private set; }

        public event System.EventHandler CloseRequest;

        private RelayCommand m_saveCommand;
        public RelayCommand SaveCommand
        {
            get
            {
                // Save is enabled only while IsModified is true; the IsModified setter calls
                // RaiseCanExecuteChanged to refresh that state.
                return m_saveCommand ?? (m_saveCommand = new RelayCommand(() =>
                {
                    Save();
                    if (CloseRequest != null)
                    {
                        CloseRequest(this, System.EventArgs.Empty);
                    }
                }, () => IsModified));
            }
        }

        private RelayCommand m_discardCommand;
        public RelayCommand DiscardCommand
        {
            get
            {
                return m_discardCommand ?? (m_discardCommand = new RelayCommand(() =>
                {
                    // Discard only clears the flag and writes nothing to Model, so the edits
                    // remain only in this view model's fields.
                    IsModified = false;
                    if (CloseRequest != null)
                    {
                        CloseRequest(this, System.EventArgs.Empty);
                    }
                }));
            }
        }

        #endregion

        #region Plot editing

        private RelayCommand m_toggleEditPlotCommand;
        public RelayCommand ToggleEditPlotCommand
        {
            get
            {
                // Enabled only when Model.HasPlotData is true.
                return m_toggleEditPlotCommand ?? (m_toggleEditPlotCommand = new RelayCommand(async () =>
                {
                    // Three cases. Leaving edit mode renders a 1600x800 image from the channel's
                    // print version as the new preview. Entering edit mode with no channel loads
                    // the plot first. Entering it with a loaded channel only switches mode.
                    if (EditingPlot)
                    {
                        // Switch to Preview
                        m_preview = Bundle.CreatePlot(new List<OxyPlot.PlotModel>() { Channel.Model.PrintVersion }, 1600, 800);
                        RaisePropertyChanged(() => ImageSource);
                        EditingPlot = false;
                    }
                    else if (Channel is null)
                    {
                        IsLoading = true;
                        // LoadPlot runs on a worker thread with IsLoading set around it. Edit mode
                        // opens only if the load succeeded, and notifications from the load are
                        // posted either way.
                        var result = await System.Threading.Tasks.Task.Run(() => LoadPlot());
                        IsLoading = false;
                        EditingPlot = result.Success;
                        foreach (Notification notification in result.Notifications)
                        {
                            AppResources.NotificationManager.AddNotification(notification);
                        }
                    }
                    else
                    {
                        EditingPlot = true;
                    }
                }, () => Model.HasPlotData));
            }
        }

        public string ToggleEditPlotButtonText { get { return EditingPlot ? "Preview" : "EditPlot"; } }
        /// <summary>
        /// Back turns into Cancel once there are unsaved edits; the IsModified setter raises the
        /// change for this caption.
        /// </summary>
        public string BackButtonText { get { return !IsModified ? "Back" : "Cancel"; } }

        private RelayCommand m_cancelPlotEditCommand;
        public RelayCommand CancelPlotEditCommand
        {
            get
            {
                return m_cancelPlotEditCommand ?? (m_cancelPlotEditCommand = new RelayCommand(() =>
                {
                    EditingPlot = false;
                }));
            }
        }

        private UpgradeResult LoadPlot()
        {
            // Builds a new report state, a basic mode and a channel with fixed range settings,
            // then asks Model.LoadTraces to fill them from the stored item.
            ReportStateModel state = new ReportStateModel();
            BasicModeModel mode = new BasicModeModel(AppResources.ConfigurationManager.AppState, state, string.Empty);
            ChannelModel channel = new ChannelModel(mode, new Range(700000d, 2.65e+06), 2001, 1);
            UpgradeResult result = Model.LoadTraces(state, mode, channel);
            // Hooks are added only after a successful load; on failure Channel stays null, so the
            // next toggle tries the load again.
            if (result.Success)
            {
                Channel = new ChannelViewModel(channel, false) { ShowPortNames = false, ShowCalStatus = false };
                foreach (TraceModel trace in channel.Traces)
                {
                    trace.PropertyChanged += OnTracePropertyChanged;
                }
                // Every hook added here is removed in UnloadPlot, so a new hook needs a matching
                // removal there.
                foreach (Axis axis in Channel.Model.Plot.Axes)
                {
                    axis.AxisChanged += OnPlotAxisChanged;
                }
                foreach (MarkerViewModel markerVM in Channel.Markers)
                {
                    if (markerVM.Model != null)
                    {
                        markerVM.Model.PropertyChanged += OnMarkerPropertyChanged;
                    }
                }
                Channel.PropertyChanged += OnChannelPropertyChanged;
            }
            return result;
        }

        private void UnloadPlot()
        {
            // Does nothing if no plot was ever loaded.
            if (!(Channel is null))
            {
                IsLoading = true;
                foreach (Axis axis in Channel.Model.Plot.Axes)
                {
                    axis.AxisChanged -= OnPlotAxisChanged;
                }
                Channel.PropertyChanged -= OnChannelPropertyChanged;
                foreach (MarkerViewModel markerVM in Channel.Markers)
                {
                    if (markerVM.Model != null)
                    {
                        markerVM.Model.PropertyChanged -= OnMarkerPropertyChanged;
                    }
                }
                foreach (TraceModel trace in Channel.Model.Traces)
                {
                    trace.PropertyChanged -= OnTracePropertyChanged;
                }
                // The channel model is disposed before its view model, after all handlers are
                // removed.
                Channel.Model.Dispose();
                Channel.Dispose();
                IsLoading = false;
            }
        }

        public bool EditingPlot
        {
            get { return m_editingPlot; }
            private set
            {
                if (Set(() => EditingPlot, ref m_editingPlot, value))
                {
                    // Any switch between edit and preview closes the tags pane and refreshes the
                    // toggle caption.
                    TagsViewModel.IsTagsPaneShowing = false;
                    RaisePropertyChanged(() => ToggleEditPlotButtonText);
                }
            }
        }

        private bool m_editingPlot = false;
        private bool m_isModified = false;
        public bool IsModified
        {
            get { return m_isModified; }
            set
            {
                if (Set(() => IsModified, ref m_isModified, value))
                {
                    RaisePropertyChanged(() => BackButtonText);
                    // SaveCommand is built by its getter, so the first change also creates the
                    // command.
                    if (SaveCommand != null)
                    {
                        SaveCommand.RaiseCanExecuteChanged();
                    }
                }
            }
        }

        private bool m_plotIsModified = false;
        public bool PlotIsModified
        {
            get { return m_plotIsModified; }
            set
            {
                Set(() => PlotIsModified, ref m_plotIsModified, value);
            }
        }

        public string Result { get { return Strings.T(Model.IsPassing ? "Pass" : "Fail"); } }

        public void Save()
        {
            // The plot is written back only when a plot edit happened and a channel is loaded; the
            // flag is cleared so a later save skips it.
            if (PlotIsModified && Channel != null)
            {
                Model.UpdatePlot(Channel.Model.PrintVersion, Channel.Model.PlotData);
                PlotIsModified = false;
            }
            Model.Comment = Comment;
            Model.Tags = TagsViewModel.Tags.Select(tvm => tvm.Tag).ToList();
            // LoadItem is called with the item's own ID after the comment and tags are set, and
            // the bundle is serialized afterwards.
            Model.LoadItem(Model.Item.ID);
            Model.Bundle.Serialize();
            IsModified = false;
        }

        private byte[] m_preview;
        public object ImageSource
        {
            // Shows the rendered preview bytes once the user has left plot editing, and the stored
            // image file name before that.
            get { return (object)m_preview ?? Model.ImageFileName; }
        }

        private string m_comment;
        public string Comment
        {
            get { return m_comment; }
            set
            {
                if (Set(() => Comment, ref m_comment, value))
                {
                    IsModified = true;
                }
            }
        }

        private bool m_isLoading = false;
        public bool IsLoading
        {
            get { return m_isLoading; }
            set { Set(() => IsLoading, ref m_isLoading, value); }
        }

        public void UpdateLabels()
        {
            var labels = Model.Item.GenerateLabels(Model.State, Model.Devices, FormatOptions);
            // The limits text moves from Labels into LimitsLabelPair, and the comment label is
            // dropped because Comment is edited on its own.
            if (labels.ContainsKey(Label.Limits))
            {
                LimitsLabelPair = new KeyValuePair<string, string>("Plots_Limits", labels[Label.Limits]);
                labels.Remove(Label.Limits);
                RaisePropertyChanged(() => LimitsLabelPair);
            }
            if (labels.ContainsKey(Label.Comment))
            {
                labels.Remove(Label.Comment);
            }
            Labels = new List<KeyValuePair<Label, string>>(labels);
        }

        private ChannelViewModel m_channel;
        public ChannelViewModel Channel
        {
            get { return m_channel; }
            set { Set(() => Channel, ref m_channel, value); }
        }

        public event System.EventHandler TracesConfigurationRequest;

        private RelayCommand m_tracesConfigureCommand;
        public RelayCommand TracesConfigureCommand
        {
            get
            {
                return m_tracesConfigureCommand ?? (m_tracesConfigureCommand = new RelayCommand(() =>
                {
                    if (TracesConfigurationRequest != null)
                    {
                        TracesConfigurationRequest(this, System.EventArgs.Empty);
                    }
                }));
            }
        }

        public event System.EventHandler MarkersConfigurationRequest;

        private RelayCommand m_markersConfigureCommand;
        public RelayCommand MarkersConfigureCommand
        {
            get
            {
                return m_markersConfigureCommand ?? (m_markersConfigureCommand = new RelayCommand(() =>
                {
                    if (MarkersConfigurationRequest != null)
                    {
                        MarkersConfigurationRequest(this, System.EventArgs.Empty);
                    }
                }));
            }
        }

        private RelayCommand m_nextMarkerCommand;
        public RelayCommand NextMarkerCommand
        {
            get
            {
                return m_nextMarkerCommand ?? (m_nextMarkerCommand = new RelayCommand(() =>
                {
                    // Steps to the next marker on the selected trace: with no markers one is added
                    // first, and with exactly one the selection is left as it is.
                    var markers = Channel.SelectedTrace.Markers;
                    if (markers.Count == 0)
                    {
                        Channel.SelectedTrace.AddMarkerCommand.Execute(null);
                    }
                    else if (markers.Count < 2)
                    {
                        return;
                    }
                    int i = 0;
                    foreach (MarkerViewModel marker in markers)
                    {
                        if (marker.IsSelected)
                        {
                            break;
                        }
                        i++;
                    }
                    // Wraps around: with 3 markers and the third selected, i goes from 2 to 0. If
                    // none is selected, the loop leaves i at 3, and (3+1)%3 picks index 1.
                    i = (i + 1) % markers.Count;
                    Channel.SelectMarker(markers[i]);
                }));
            }
        }

        private RelayCommand<double> m_wheelCommand;
        public RelayCommand<double> WheelCommand
        {
            get
            {
                return m_wheelCommand ?? (m_wheelCommand = new RelayCommand<double>((value) =>
                {
                    // Passes the wheel value to the selected marker's Adjust together with the
                    // channel and trace models; nothing happens when no marker is selected.
                    MarkerViewModel markerVM = Channel.SelectedTrace.SelectedMarker;
                    if (markerVM != null)
                    {
                        markerVM.Model.Adjust(Channel.Model, Channel.SelectedTrace.Model, value);
                    }
                }));
            }
        }

        private RelayCommand m_autoScaleCommand;
        public RelayCommand AutoScaleCommand
        {
            get
            {
                return m_autoScaleCommand ?? (m_autoScaleCommand = new RelayCommand(() =>
                {
                    ScalePlot(true, true);
                }));
            }
        }

        private RelayCommand m_autoCurrentScaleCommand;
        public RelayCommand AutoCurrentScaleCommand
        {
            get
            {
                return m_autoCurrentScaleCommand ?? (m_autoCurrentScaleCommand = new RelayCommand(() =>
                {
                    ScalePlot(true, false);
                }));
            }
        }

        private RelayCommand m_resetScaleCommand;
        public RelayCommand ResetScaleCommand
        {
            get
            {
                return m_resetScaleCommand ?? (m_resetScaleCommand = new RelayCommand(() =>
                {
                    ScalePlot(false, true);
                }));
            }
        }

        private RelayCommand m_resetCurrentScaleCommand;
        public RelayCommand ResetCurrentScaleCommand
        {
            get
            {
                return m_resetCurrentScaleCommand ?? (m_resetCurrentScaleCommand = new RelayCommand(() =>
                {
                    ScalePlot(false, false);
                }));
            }
        }

        /// <summary>
        /// fitToData picks zoom-to-data over reset. applyToAll picks every axis over only the
        /// selected trace's Y axis, which is skipped if its key finds no axis.
        /// </summary>
        private void ScalePlot(bool fitToData, bool applyToAll)
        {
            if (applyToAll)
            {
                foreach (Axis axis in Channel.Model.Plot.Axes)
                {
                    ScaleAxis(axis, fitToData);
                }
                // InvalidatePlot(false) redraws without refreshing the series data.
                Channel.Model.Plot.InvalidatePlot(false);
            }
            else
            {
                Axis axis = Channel.Model.Plot.GetAxisOrDefault(Channel.SelectedTrace.Model.YAxisKey, null);
                if (axis != null)
                {
                    ScaleAxis(axis, fitToData);
                    Channel.Model.Plot.InvalidatePlot(false);
                }
            }
        }

        private void ScaleAxis(Axis axis, bool fitToData)
        {
            if (fitToData)
            {
                // Zooms to the data range, then zooms left axes at the center by 0.8. In OxyPlot a
                // factor below 1 widens the range, leaving space around the data.
                axis.Zoom(axis.DataMinimum, axis.DataMaximum);
                if (axis.Position == AxisPosition.Left)
                {
                    axis.ZoomAtCenter(0.8);
                }
            }
            else
            {
                axis.Reset();
            }
        }

        private void OnPlotAxisChanged(object sender, AxisChangedEventArgs e)
        {
            IsModified = true;
            // Sets the field directly, so Save sees the plot change while no PropertyChanged is
            // raised for PlotIsModified.
            m_plotIsModified = true;
        }

        private void OnMarkerPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            IsModified = true;
            m_plotIsModified = true;
        }

        private void OnChannelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Markers")
            {
                // Removing the handler before adding it keeps each marker subscribed once, while
                // still hooking markers added since the load.
                foreach (MarkerViewModel markerVM in Channel.Markers)
                {
                    if (markerVM.Model != null)
                    {
                        markerVM.Model.PropertyChanged -= OnMarkerPropertyChanged;
                        markerVM.Model.PropertyChanged += OnMarkerPropertyChanged;
                    }
                }
                PlotIsModified = true;
                IsModified = true;
            }
        }

        private void OnTracePropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Of all trace properties, only a format change counts as a plot edit.
            if (e.PropertyName == "Format")
            {
                PlotIsModified = true;
                IsModified = true;
            }
        }

        private void OnTagsCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Any change to the tag collection marks the item modified.
            IsModified = true;
        }

        #endregion
    }


    [Preserve(AllMembers = true)]
    public class FileResponse
    {
        public string FileName { get; set; }
    }
}
