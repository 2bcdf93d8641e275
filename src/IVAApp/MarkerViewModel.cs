/*
 * Presents one marker on a trace's plot by wrapping a MarkerModel and a TraceViewModel and adding
 * two annotations, an indicator and a data box, to the trace's PlotModel. Property changes from
 * the model, the trace and the application state come in through handlers. These handlers
 * recompute the model against the trace, re-link the reference marker and raise the derived flags
 * that a view binds to. For Max and Min markers it also listens to the plot's x axis, so the
 * marker is recomputed whenever that axis changes. Clicks on either annotation are passed on
 * through the Selected event.
 */
namespace IVAApp
{
    using Mirotix.Platform.Plots;
    using MarkerType = Mirotix.Platform.Plots.MarkerType;
    using Mirotix.Platform.Units;
    using GalaSoft.MvvmLight;
    using OxyPlot;
    using OxyPlot.Axes;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Reactive.Linq;

    [Mirotix.Platform.Preserve(AllMembers = true)]
    public class MarkerViewModel : ViewModelBase, IDisposable
    {
        #region Members

        /// <summary>
        /// Stands for "no reference" and has neither a model nor a trace. Because static
        /// initializers run in textual order, ORIGIN is still null while it is being built, so its
        /// own m_reference stays null.
        /// </summary>
        public static MarkerViewModel ORIGIN = new MarkerViewModel(null, null);
        /// <summary>
        /// Has a model but no trace, so it subscribes to its model's changes yet never creates
        /// annotations or touches a plot.
        /// </summary>
        public static MarkerViewModel DEFAULT = new MarkerViewModel(new MarkerModel(), null);

        private MarkerIndicatorAnnotation m_indicatorAnnotation = null;

        private MarkerDataAnnotation m_dataAnnotation = null;
        /// <summary>
        /// Starts at ORIGIN so that an ordinary marker exposes a non-null Reference even before any
        /// reference lookup has run.
        /// </summary>
        private MarkerViewModel m_reference = ORIGIN;

        private PlotModel m_plot = null;

        private int m_chPos = 0;

        private int m_trPos = 0;

        private int m_color = 0;

        private bool m_isSelected = false;

        /// <summary>
        /// The x axis whose AxisChanged event is currently hooked; it is kept so that the handler
        /// can be removed before the axis is looked up again.
        /// </summary>
        private Axis m_plotXAxis = null;

        /// <summary>
        /// Event for when the Marker is selected
        /// </summary>
        public event EventHandler Selected;

        #endregion Members

        #region Creation

        /// <summary>
        /// Plot is assigned last because its setter runs OnPropertyChanged for all properties. That
        /// pass uses Trace, the plot axes, the channel's marker list and both annotations, so each
        /// of them must already be set.
        /// </summary>
        public MarkerViewModel(MarkerModel model, TraceViewModel trace)
        {
            Model = model;
            Trace = trace;

            if (Model != null)
                Model.PropertyChanged += OnPropertyChanged;

            if (Trace != null)
            {
                Trace.PropertyChanged += OnTracePropertyChanged;
                Trace.Model.Channel.Mode.AppState.PropertyChanged += OnAppStatePropertyChanged;

                var plot = Trace.Model.Plot;

                m_indicatorAnnotation = new MarkerIndicatorAnnotation(this);
                m_indicatorAnnotation.Selected += (s, e) => { this.FireSelected(); };

                m_dataAnnotation = new MarkerDataAnnotation(this);
                m_dataAnnotation.Selected += (s, e) => { this.FireSelected(); };

                // Like, always last
                Plot = plot;
            }
        }

        #endregion Creation

        #region Destruction

        /// <summary>
        /// IDisposable implementation
        /// </summary>
        public void Dispose()
        {
            // Setting Plot to null first takes both annotations off the plot before the event
            // subscriptions are removed.
            Plot = null;

            if (m_plotXAxis != null)
            {
                m_plotXAxis.AxisChanged -= OnPlotXAxisChanged;
                m_plotXAxis = null;
            }

            Model.PropertyChanged -= OnPropertyChanged;

            if (Trace != null)
            {
                Trace.PropertyChanged -= OnTracePropertyChanged;
                Trace.Model.Channel.Mode.AppState.PropertyChanged -= OnAppStatePropertyChanged;
            }
        }

        #endregion Destruction

        #region Properties

        public TraceViewModel Trace { get; private set; }

        public MarkerModel Model { get; private set; }

        /// <summary>
        /// The setter moves both annotations from the old plot to the new one. The indicator is
        /// inserted at the front of the collection and the data annotation is appended at the end.
        /// On a non-null plot it then runs a full refresh through OnPropertyChanged with an empty
        /// name, which finds the new plot's x axis.
        /// </summary>
        private PlotModel Plot
        {
            get { return m_plot; }
            set
            {
                if (m_plot != null)
                {
                    // Cleanup
                    m_plot.Annotations.Remove(m_indicatorAnnotation);
                    m_plot.Annotations.Remove(m_dataAnnotation);
                }

                Set(() => Plot, ref m_plot, value);

                if (m_plot != null)
                {
                    m_plot.Annotations.Insert(0, m_indicatorAnnotation);
                    m_plot.Annotations.Add(m_dataAnnotation);
                    OnPropertyChanged(this, new PropertyChangedEventArgs(string.Empty));
                }

            }
        }

        /// <summary>
        /// Builds a new list of every MarkerType value on each read.
        /// </summary>
        public List<MarkerType> Types
        {
            get
            {
                return Enum.GetValues(typeof(MarkerType)).Cast<MarkerType>().ToList();
            }
        }

        public bool HasReference
        {
            get
            {
                return Model != null && Model.Type != MarkerType.Absolute;
            }
        }

        public bool HasXValue
        {
            get
            {
                return Model != null;
            }
        }

        public bool HasYValue
        {
            get
            {
                return Model != null && Model.Type != MarkerType.Absent;
            }
        }

        /// <summary>
        /// Returns an empty string for a missing model or an Absent marker, the Markers_YValue text
        /// for Absolute markers, and the Threshold text for every other type.
        /// </summary>
        public string YValueLabel
        {
            get
            {
                if (Model == null || Model.Type == MarkerType.Absent)
                    return "";

                if (Model.Type == MarkerType.Absolute)
                    return Strings.T("Markers_YValue");

                return Strings.T("Threshold");
            }
        }

        public MarkerViewModel Reference
        {
            get { return m_reference; }
            set
            {
                // Null is ignored, so the reference can only be replaced and never cleared; ORIGIN
                // is used to mean "no reference".
                if (value == null) return;

                if (Set(() => Reference, ref m_reference, value))
                {
                    // The referenced model is written to the wrapped model only when Set reports
                    // that the value actually changed.
                    Model.Reference = m_reference.Model;
                }
            }
        }

        public string Text { get { return TrPos.ToString(); } }

        /// <summary>
        /// With a model and a trace, a trace named S11 at TrPos 2 gives "S11-2"; otherwise the
        /// fixed text Plots_Origin is returned.
        /// </summary>
        public string FullText
        {
            get
            {
                return Model != null && Trace != null && Trace.Model != null ?
                    string.Format("{0}-{1}", Trace.Model.Name, TrPos) : "Plots_Origin";
            }
        }

        public int ChPos
        {
            get { return m_chPos; }
            set
            {
                Set(() => ChPos, ref m_chPos, value);
            }
        }

        /// <summary>
        /// Text is raised only when Set reports that TrPos actually changed.
        /// </summary>
        public int TrPos
        {
            get { return m_trPos; }
            set
            {
                // Always fire on each update
                if (Set(() => TrPos, ref m_trPos, value))
                    RaisePropertyChanged(() => Text);
            }
        }

        public int Color
        {
            get { return m_color; }
            set
            {
                Set(() => Color, ref m_color, value);
            }
        }

        public bool IsSelected
        {
            get { return m_isSelected; }
            set
            {
                Set(() => IsSelected, ref m_isSelected, value);
            }
        }

        #endregion Properties

        #region Event Handlers

        /// <summary>
        /// Property changed handler
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">Event args</param>
        private void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // An empty or null property name means that every property changed, and each branch
            // below treats it that way.
            var allProps = string.IsNullOrEmpty(e.PropertyName);

            // A type change recomputes the model against the trace before the derived flags are
            // raised, so the flags reflect the new type.
            if (allProps || e.PropertyName == "Type")
            {
                // Update the model
                if (Trace != null)
                    Model.Update(Trace.Model);

                // Update this VM
                FireUpdate();
            }

            // The old axis handler is always removed first, so repeated full refreshes never hook
            // the same axis twice. The axis is looked up by the model's XAxis key, and only Max
            // and Min markers subscribe to it.
            if (allProps || e.PropertyName == "XAxis" || e.PropertyName == "Type")
            {

                // Updating the x axis...
                if(m_plotXAxis != null)
                {
                    // Unregister
                    m_plotXAxis.AxisChanged -= OnPlotXAxisChanged;
                }

                // Start again
                m_plotXAxis = Plot?.GetAxisOrDefault(Model.XAxis.ToString(), null);

                // Register
                if(m_plotXAxis != null)
                {
                    if(Model.Type == MarkerType.Max || Model.Type == MarkerType.Min)
                        m_plotXAxis.AxisChanged += OnPlotXAxisChanged;
                }
            }

            if (Model != null && Trace != null)
            {
                // The reference is found among the channel's marker view models by matching the
                // wrapped model, and falls back to ORIGIN when none matches.
                if (allProps || e.PropertyName == "Reference")
                {
                    // Connect the Reference view model
                    Reference = Trace.Channel.Markers.FirstOrDefault(m => m.Model == Model.Reference) ?? ORIGIN;
                }

            }
        }

        /// <summary>
        /// Recomputes the marker against the trace after the axis changes, so that a Max or Min
        /// marker follows the visible range.
        /// </summary>
        private void OnPlotXAxisChanged(object sender, AxisChangedEventArgs e)
        {
            Model.Update(Trace.Model);
        }

        /// <summary>
        /// Trace Property Changed handler.
        /// Markers are stored in the Channel and they are wrappers for MarkerModel
        /// If Channel.Markers is updated, then we need to update which model this wrapper is associated with.
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">Event args</param>
        private void OnTracePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var allProps = string.IsNullOrEmpty(e.PropertyName);

            // Model itself is not replaced here; only the notifications for Model and the derived
            // flags are raised.
            if (allProps || e.PropertyName == "SelectedMarker")
            {
                // Update this VM model
                RaisePropertyChanged(() => Model);

                // Update this VM
                FireUpdate();
            }
        }

        private void OnAppStatePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var allProps = string.IsNullOrEmpty(e.PropertyName);

            if (allProps || e.PropertyName == "FrequencyUnit" || e.PropertyName == "DistanceUnit")
            {
                // XValue is converted while XUnit still holds the old unit, and only then is XUnit
                // overwritten. Swapping these two lines would convert using the new unit.
                Model.XValue = UnitExtensions.Convert(Trace.XAxisUnit, Model.XValue, Model.XUnit);
                Model.XUnit = Trace.XAxisUnit;
            }
        }

        #endregion Event Handlers

        #region Private Methods

        /// <summary>
        /// Raises the four derived properties that depend on Model and its Type.
        /// </summary>
        private void FireUpdate()
        {
            RaisePropertyChanged(() => HasReference);
            RaisePropertyChanged(() => HasXValue);
            RaisePropertyChanged(() => HasYValue);
            RaisePropertyChanged(() => YValueLabel);
        }

        /// <summary>
        /// Forwards a selection of either annotation as this marker's Selected event.
        /// </summary>
        private void FireSelected()
        {
            Selected?.Invoke(this, EventArgs.Empty);
        }

        #endregion Private Methods
    }
}
