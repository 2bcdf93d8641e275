/*
 * Groups a channel's measurement traces around one shared OxyPlot model with three bottom x axes
 * and, for each of four vertical subplot slots, one left y axis per unit. Adding or removing a
 * trace hooks or unhooks its events, reapplies the requested subplot count and fires
 * UpdateSources, which first recomputes x-axis limits from the traces and then notifies listeners.
 * A trace that does not override the channel copies the channel's frequency range and point count
 * when added or when its OverrideChannel turns off. The Subplots setter stacks the visible y-axis
 * slots and calls SelectTraceAxis per trace to show the x and y axes matching its XAxis and
 * Format. App-state unit changes rescale the x axes, and Dispose disposes the traces and detaches
 * from the app state.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text;
using GalaSoft.MvvmLight;
using OxyPlot;
using OxyPlot.Axes;
using Mirotix.Platform;
using Mirotix.Platform.Plots;
using Mirotix.Platform.Units;

namespace IVAApp
{
    /// <summary>
    /// The constructor subscribes to Mode.AppState.PropertyChanged, so Dispose must be called to
    /// release that subscription.
    /// </summary>
    public class ChannelModel : ObservableObject, IDisposable
    {
        public event EventHandler<EventArgs<TraceModel>> TraceAdded;
        public event EventHandler<EventArgs<TraceModel>> TraceRemoved;
        /// <summary>
        /// Raised after the x axes are recomputed, on trace add or remove, on an effective subplot
        /// change, or when a trace raises its own UpdateSources.
        /// </summary>
        public event EventHandler UpdateSources;
        /// <summary>
        /// Forwarded with the original sender, which is either this channel's Tags collection or a
        /// trace.
        /// </summary>
        public event EventHandler TagsChanged;

        /// <summary>
        /// Position in this list equals each trace's Index; AddTrace and RemoveTrace keep that
        /// true.
        /// </summary>
        private List<TraceModel> m_traces = new List<TraceModel>();
        public const int MAX_TRACES = 4;
        private int m_index;

        private List<MathModel> m_mathOperations = new List<MathModel>();

        public ChannelModel(IChannelParent mode, Mirotix.Platform.Range range_kHz, int numPoints, int subplots)
            :
            this(mode, ConfigurationManager.NewId(), range_kHz, numPoints, subplots)
        {
        }

        /// <summary>
        /// Per-instance bounds built from the ChannelRange constants; the setters below clamp
        /// against ChannelRange directly, not against these fields.
        /// </summary>
        public readonly Mirotix.Platform.Range AbsoluteFrequencyRange_kHz = new Mirotix.Platform.Range(ChannelRange.MIN_FREQ_kHz, ChannelRange.MAX_FREQ_kHz);
        public readonly Mirotix.Platform.Range SpectrumFrequencyRange_kHz = new Mirotix.Platform.Range(ChannelRange.SPECTRUM_MIN_FREQ_kHz, ChannelRange.SPECTRUM_MAX_FREQ_kHz);
        public readonly Mirotix.Platform.Range MeasurementPointsRange = new Mirotix.Platform.Range(ChannelRange.MIN_NUM_POINTS, ChannelRange.MAX_NUM_POINTS);
        public readonly Mirotix.Platform.Range AbsoluteDTFRange_m = new Mirotix.Platform.Range(ChannelRange.MIN_DTF_RANGE_m, ChannelRange.MAX_DTF_RANGE_m);
        public readonly Mirotix.Platform.Range DTFVelocityFactorRange = new Mirotix.Platform.Range(ChannelRange.MIN_VELOCITY_FACTOR, ChannelRange.MAX_VELOCITY_FACTOR);
        public readonly Mirotix.Platform.Range DTFCableLossRange = new Mirotix.Platform.Range(ChannelRange.MIN_CABLE_LOSS_dB_per_m, ChannelRange.MAX_CABLE_LOSS_dB_per_m);

        /// <summary>
        /// Order matters: CreatePlot must run before Subplots is set, because the Subplots setter
        /// reads m_yAxes, and Mode must already have an AppState because CreatePlot reads its
        /// units. With no traces yet, Subplots becomes 1 whatever is requested, since the effective
        /// count is capped by the trace count but kept at least 1.
        /// </summary>
        public ChannelModel(IChannelParent mode, string id, Mirotix.Platform.Range range_kHz, int numPoints, int subplots)
        {
            Mode = mode;
            Id = id;
            Tags = new ObservableCollection<string>();
            // Edits to Tags raise both PropertyChanged("Tags") and the TagsChanged event through
            // OnTagsChanged.
            Tags.CollectionChanged += OnTagsChanged;
            // The wrapper is live over m_traces, so traces added later show through Traces without
            // replacing it.
            Traces = new ReadOnlyCollection<TraceModel>(m_traces);

            CreatePlot();

            Range_kHz = range_kHz;
            NumPoints = numPoints;
            Subplots = subplots;

            mode.AppState.PropertyChanged += OnAppStatePropertyChanged;
        }

        /// <summary>
        /// Traces are disposed but stay in the list; the app-state handler is removed so the shared
        /// state no longer calls back into this channel.
        /// </summary>
        public void Dispose()
        {
            foreach (var trace in Traces)
                trace.Dispose();
            Mode.AppState.PropertyChanged -= OnAppStatePropertyChanged;
        }

        public string Id { get; private set; }

        public int Index
        {
            get
            {
                return m_index;
            }
            set
            {
                // Set raises PropertyChanged only when the value differs; Name and FullName are
                // recomputed from Index on every read.
                Set(() => Index, ref m_index, value);
            }
        }

        public string Name
        {
            get
            {
                // Index is zero-based, so Index 0 shows as "Ch1".
                return string.Format("Ch{0}", Index + 1);
            }
        }


        public string FullName
        {
            get
            {
                return string.Format("{0} - {1}", Mode.Name, Name);
            }
        }

        public ObservableCollection<string> Tags { get; private set; }
        public const string TagsPropertyName = "Tags";

        /// <summary>
        /// One dictionary per subplot slot, indexed by a trace's Subplot and keyed by unit; its
        /// length of 4 is the upper bound for Subplots.
        /// </summary>
        private Dictionary<Unit, OxyPlot.Axes.LinearAxis>[] m_yAxes;
        /// <summary>
        /// Bottom axes shared by every slot; only the one matching a trace's XAxis is shown by
        /// SelectTraceAxis.
        /// </summary>
        private Dictionary<XAxisType, OxyPlot.Axes.LinearAxis> m_xAxes;
        /// <summary>
        /// Every axis is created once here; later code only toggles visibility, limits and order
        /// instead of adding or removing axes.
        /// </summary>
        private void CreatePlot()
        {
            Plot = new PlotModel();

            m_xAxes = new Dictionary<XAxisType, LinearAxis>();
            // The assignment inside Add stores the same axis instance in the dictionary and the
            // plot, so changing the dictionary entry changes the drawn axis.
            Plot.Axes.Add(m_xAxes[XAxisType.Frequency] = new LinearAxis()
            {
                Key = XAxisType.Frequency.ToString(),
                Title = Strings.T("Frequency"),
                Unit = Strings.T(Mode.AppState.FrequencyUnit.ToString()),
                Position = OxyPlot.Axes.AxisPosition.Bottom,
            });
            Plot.Axes.Add(m_xAxes[XAxisType.Distance] = new LinearAxis()
            {
                Key = XAxisType.Distance.ToString(),
                Title = Strings.T("Distance"),
                Unit = Strings.T(Mode.AppState.DistanceUnit.ToString()),
                Position = OxyPlot.Axes.AxisPosition.Bottom,
            });
            // These fixed 0 to 10 limits are replaced in UpdatePlotAxes by 0 to 10 seconds
            // converted to the current time unit.
            Plot.Axes.Add(m_xAxes[XAxisType.Time] = new LinearAxis()
            {
                Key = XAxisType.Time.ToString(),
                Title = Strings.T("Time"),
                Unit = Strings.T(Mode.AppState.TimeUnit.ToString()),
                Minimum = 0,
                Maximum = 10,
                Position = OxyPlot.Axes.AxisPosition.Bottom,
            });

            m_yAxes = new Dictionary<Unit, LinearAxis>[4];
            for (int i = 0; i < m_yAxes.Length; ++i)
            {
                m_yAxes[i] = new Dictionary<Unit, LinearAxis>();
                // Keys join the unit name and slot index, so slot 2's dB axis gets "dB2", keeping
                // keys unique across slots.
                Plot.Axes.Add(m_yAxes[i][Unit.dB] = new LinearAxis()
                {
                    Key = string.Format("{0}{1}", Unit.dB, i),
                    Title = Strings.T("Loss"),
                    Unit = Strings.T(Unit.dB.ToString()),
                    Position = AxisPosition.Left,
                    Minimum = -60,
                    Maximum = 10,
                });
                Plot.Axes.Add(m_yAxes[i][Unit.VSWR] = new LinearAxis()
                {
                    Key = string.Format("{0}{1}", Unit.VSWR, i),
                    Title = Strings.T("VSWR"),
                    Position = AxisPosition.Left,
                    Minimum = 1.0,
                    Maximum = 5,
                });
                Plot.Axes.Add(m_yAxes[i][Unit.Mag] = new LinearAxis()
                {
                    Key = string.Format("{0}{1}", Unit.Mag, i),
                    Title = Strings.T("Loss"),
                    Unit = Strings.T(Unit.Mag.ToString()),
                    Position = AxisPosition.Left,
                    Minimum = -0.5,
                    Maximum = 1.5,
                });
                Plot.Axes.Add(m_yAxes[i][Unit.dBm] = new LinearAxis()
                {
                    Key = string.Format("{0}{1}", Unit.dBm, i),
                    Title = Strings.T("Power"),
                    Unit = Strings.T(Unit.dBm.ToString()),
                    Position = AxisPosition.Left,
                    Minimum = -130,
                    Maximum = 20,
                });
                Plot.Axes.Add(m_yAxes[i][Unit.dBc] = new LinearAxis()
                {
                    Key = string.Format("{0}{1}", Unit.dBc, i),
                    Title = Strings.T("Power"),
                    Unit = Strings.T(Unit.dBc.ToString()),
                    Position = AxisPosition.Left,
                    Minimum = -130,
                    Maximum = 20,
                });
                // With no Minimum or Maximum set, OxyPlot autoscales this axis; the same holds for
                // W, Real and Imaginary.
                Plot.Axes.Add(m_yAxes[i][Unit.mW] = new LinearAxis()
                {
                    Key = string.Format("{0}{1}", Unit.mW, i),
                    Title = Strings.T("Power"),
                    Unit = Strings.T(Unit.mW.ToString()),
                    Position = AxisPosition.Left,
                });
                Plot.Axes.Add(m_yAxes[i][Unit.W] = new LinearAxis()
                {
                    Key = string.Format("{0}{1}", Unit.W, i),
                    Title = Strings.T("Power"),
                    Unit = Strings.T(Unit.W.ToString()),
                    Position = AxisPosition.Left,
                });
                Plot.Axes.Add(m_yAxes[i][Unit.deg] = new LinearAxis()
                {
                    Key = string.Format("{0}{1}", Unit.deg, i),
                    Title = Strings.T("Phase"),
                    Unit = Strings.T(Unit.deg.ToString()),
                    Position = AxisPosition.Left,
                    Minimum = -200,
                    Maximum = 200,
                });
                Plot.Axes.Add(m_yAxes[i][Unit.rad] = new LinearAxis()
                {
                    Key = string.Format("{0}{1}", Unit.rad, i),
                    Title = Strings.T("Phase"),
                    Unit = Strings.T(Unit.rad.ToString()),
                    Position = AxisPosition.Left,
                    Minimum = -Math.PI,
                    Maximum = Math.PI,
                });
                Plot.Axes.Add(m_yAxes[i][Unit.Real] = new LinearAxis()
                {
                    Key = string.Format("{0}{1}", Unit.Real, i),
                    Title = Strings.T("Real"),
                    Position = AxisPosition.Left,
                });
                Plot.Axes.Add(m_yAxes[i][Unit.Imaginary] = new LinearAxis()
                {
                    Key = string.Format("{0}{1}", Unit.Imaginary, i),
                    Title = Strings.T("Imaginary"),
                    Position = AxisPosition.Left,
                });
            }

            ((IPlotModel)Plot).Update(true);
        }

        /// <summary>
        /// Read-only view over m_traces; changes go through AddTrace and RemoveTrace.
        /// </summary>
        public ReadOnlyCollection<TraceModel> Traces { get; private set; }
        public ReadOnlyCollection<MathModel> MathOperations { get; private set; }

        /// <summary>
        /// The new trace takes the next index, receives the channel's plot and then its events are
        /// hooked. Reapplying Subplots lets the effective count grow: with 3 requested and 1 trace
        /// only 1 slot shows, and adding a second trace gives 2. If the effective count stays the
        /// same, the setter does no layout or axis selection.
        /// </summary>
        public void AddTrace(TraceModel trace)
        {
            trace.Index = m_traces.Count;
            m_traces.Add(trace);

            trace.Plot = this.Plot;
            trace.TagsChanged += OnTagsChanged;
            trace.MarkerRemoved += OnMarkerRemoved;
            trace.PropertyChanged += OnTracePropertyChanged;
            // A synthetic OverrideChannel change so a non-overriding trace picks up the channel's
            // Range_kHz and NumPoints at once.
            OnTracePropertyChanged(trace, new PropertyChangedEventArgs("OverrideChannel"));

            Subplots = m_subplotsRequested;

            trace.UpdateSources += OnTraceUpdateSources;
            FireUpdateSources();
            var h = TraceAdded;
            if (h != null)
                h(this, new EventArgs<TraceModel>(trace));
        }

        /// <summary>
        /// Only OverrideChannel is handled, and only its switch to false copies the channel's
        /// settings; switching to true leaves the trace's values as they are.
        /// </summary>
        private void OnTracePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var trace = (TraceModel)sender;
            switch (e.PropertyName)
            {
                case "OverrideChannel":
                    if (!trace.OverrideChannel)
                    {
                        trace.Range_kHz = Range_kHz;
                        trace.NumPoints = NumPoints;
                    }
                    break;

            }
        }

        private void OnTraceUpdateSources(object sender, EventArgs e)
        {
            FireUpdateSources();
        }

        /// <summary>
        /// index must be a valid position, otherwise the list throws before anything changes. Later
        /// traces are renumbered so Index keeps matching position, and TraceRemoved is raised
        /// before Dispose so handlers still see a live trace.
        /// </summary>
        public void RemoveTrace(int index)
        {
            var trace = m_traces[index];
            m_traces.RemoveAt(index);
            for (int i = index; i < m_traces.Count; ++i)
                m_traces[i].Index = i;

            trace.TagsChanged -= OnTagsChanged;
            trace.MarkerRemoved -= OnMarkerRemoved;
            trace.PropertyChanged -= OnTracePropertyChanged;
            trace.UpdateSources -= OnTraceUpdateSources;

            // The effective count can shrink here: with 4 requested and 3 traces showing 3 slots,
            // removing one leaves 2.
            Subplots = m_subplotsRequested;

            // Both ports of the trace are handed back to Mode.UserState.
            Mode.UserState.ReleasePort(trace.Port1);
            Mode.UserState.ReleasePort(trace.Port2);
            FireUpdateSources();

            var ev = TraceRemoved;
            if (ev != null)
                ev(this, new EventArgs<TraceModel>(trace));

            trace.Dispose();
        }

        public IChannelParent Mode { get; private set; }

        public PlotModel Plot { get; set; }

        /// <summary>
        /// Builds a fresh merged model on each read from every trace's own PrintVersion, keeping
        /// the first axis seen for each Key and moving every series and annotation into it.
        /// </summary>
        public PlotModel PrintVersion
        {
            get
            {
                var model = new PlotModel();
                foreach (var trace in m_traces)
                {
                    var plot = trace.PrintVersion;
                    // A copy is edited while the original collection is enumerated, so duplicate
                    // axes can be dropped without changing the list being looped over.
                    var axes = plot.Axes.ToList();
                    foreach (var axis in plot.Axes)
                    {
                        if (model.Axes.FirstOrDefault(a => a.Key == axis.Key) == null)
                        {
                            //alternate left axes between left and right
                            if (axis.Position == AxisPosition.Left)
                            {
                                var axesLeft = model.Axes.Where(a => a.Position == AxisPosition.Left);
                                // Counts only left axes already in the merged model, which holds
                                // axes from earlier traces only: an even count keeps the axis left
                                // and an odd count moves it right, so the first trace's axis stays
                                // left and the second trace's goes right.
                                axis.Position = axesLeft.Count() % 2 == 0 ? AxisPosition.Left : AxisPosition.Right;
                            }
                        }
                        else
                        {
                            axes.Remove(axis);
                        }
                    }
                    // Elements are detached from the trace's print model before being added here,
                    // since an OxyPlot element belongs to one model at a time.
                    plot.Axes.Clear();
                    foreach (var axis in axes)
                        model.Axes.Add(axis);


                    var series = plot.Series.ToList();
                    plot.Series.Clear();
                    foreach (var s in series)
                        model.Series.Add(s);

                    var annotations = plot.Annotations.ToList();
                    plot.Annotations.Clear();
                    foreach (var note in annotations)
                        model.Annotations.Add(note);

                }
                return model;
            }
        }

        /// <summary>
        /// Concatenates every trace's PlotData traces, in trace order, into a new object on each
        /// read.
        /// </summary>
        public PlotData PlotData
        {
            get
            {
                var plotData = new PlotData();

                foreach (var trace in m_traces)
                {
                    plotData.Traces.AddRange(trace.PlotData.Traces);
                }

                return plotData;
            }
        }

        public const string RangePropertyName = "Range";
        private Mirotix.Platform.Range m_range_kHz;
        public Mirotix.Platform.Range Range_kHz
        {
            get
            {
                return m_range_kHz;
            }
            set
            {
                // Notifies under "Range", not "Range_kHz", so listeners must compare against
                // RangePropertyName.
                Set(RangePropertyName, ref m_range_kHz, value);
            }
        }

        public const string NumPointsPropertyName = "NumPoints";

        private int m_numPoints = 0;
        public int NumPoints
        {
            get { return m_numPoints; }
            set
            {
                // Values outside the ChannelRange point limits are clamped to the nearer limit
                // before Set compares, so an out-of-range value equal after clamping raises
                // nothing.
                var newNumPoints = Math.Max(ChannelRange.MIN_NUM_POINTS, Math.Min(ChannelRange.MAX_NUM_POINTS, value));
                Set(NumPointsPropertyName, ref m_numPoints, newNumPoints);
            }
        }


        public const string SubplotsPropertyName = "Subplots";

        /// <summary>
        /// m_subplotsRequested keeps the caller's wish, while m_subplots is what the trace count
        /// allows, so adding traces can later reach the request.
        /// </summary>
        private int m_subplotsRequested = 0;
        private int m_subplots = 0;
        public int Subplots {
            get { 
                return m_subplots; 
            }
            set 
            { 
                m_subplotsRequested = Math.Max(1, Math.Min(value, m_yAxes.Length));
                // The effective count is the request capped by the trace count and at least 1,
                // e.g. 3 requested with 2 traces gives 2; layout runs only when Set reports a
                // change.
                if(Set(SubplotsPropertyName, ref m_subplots, Math.Max(1, Math.Min(m_subplotsRequested, m_traces.Count))))
                {
                    for (int i = 0; i < m_yAxes.Length; ++i)
                    {
                        foreach(var axis in m_yAxes[i].Values)
                        {
                            if(i < Subplots)
                            {
                                axis.IsAxisVisible = true;
                                // Slots are stacked with slot 0 at the top: with 2 subplots each
                                // gets 0.5, slot 0 spans 0.5 to 1.0 and slot 1 spans 0 to 0.5.
                                double space = 1.0 / Subplots;
                                axis.StartPosition = (Subplots - 1 - i) * space;
                                axis.EndPosition = axis.StartPosition + space;
                            }
                            else
                            {
                                axis.IsAxisVisible = false;
                            }
                        }
                    }
                    // Visibility was just reset across all y axes, so each trace's chosen axes are
                    // shown again.
                    foreach (var trace in m_traces)
                        SelectTraceAxis(trace);
                    FireUpdateSources();
                }
            }
        }

        /// <summary>
        /// Shows only the x axis matching trace.XAxis, hiding the others for the whole plot, so
        /// when called for each trace in turn the last trace decides the visible x axis. In the
        /// trace's Subplot slot, which must be 0 to 3, only the y axis for trace.Format is shown
        /// and tinted.
        /// </summary>
        public void SelectTraceAxis(TraceModel trace)
        {
            bool visible;
            foreach (var kvp in m_xAxes)
            {
                kvp.Value.IsAxisVisible = visible = kvp.Key == trace.XAxis;
                if (visible)
                {
                    // Removing and reinserting at index 0 moves the chosen axis to the front of
                    // the plot's axis list.
                    Plot.Axes.Remove(kvp.Value);
                    try
                    {
                        Plot.Axes.Insert(0, kvp.Value);
                    }
                    catch
                    {
                        //on win8 app crashes when user clicks on vna then ch then trace
                        // although the logic around it should prevent this. Iv'e seen in three times
                        //but haven't successfully reproduced it.
                    }
                }
            }
            foreach (var kvp in m_yAxes[trace.Subplot])
            {
                kvp.Value.IsAxisVisible = visible = kvp.Key == trace.Format;
                if (visible)
                {
                    // The color comes from AppResources.TraceColors by trace.Index, so the table
                    // needs an entry for each trace index in use.
                    kvp.Value.AxislineColor = OxyColor.Parse(AppResources.TraceColors[trace.Index]);
                    kvp.Value.TitleColor = OxyColor.Parse(AppResources.TraceColors[trace.Index]);
                    Plot.Axes.Remove(kvp.Value);
                    try
                    {
                        Plot.Axes.Insert(0, kvp.Value);
                    }
                    catch
                    {
                        //on win8 app crashes when user clicks on vna then ch then trace
                        // although the logic around it should prevent this. Iv'e seen in three times
                        //but haven't successfully reproduced it.
                    }
                }
            }
            // Invalidation goes through the main-thread dispatcher; false redraws without
            // refreshing series data.
            AppResources.MainThreadDispatcher.Invoke(() =>
            {
                Plot.InvalidatePlot(false);
            });
        }

        /// <summary>
        /// Keeps the current span centred on value, shrinking it evenly if a limit clips one side:
        /// with span 100 and the lower limit 20 kHz below value, min is value−20, span is min(20,
        /// 50)×2 = 40 and the range becomes value−20 to value+20.
        /// </summary>
        public void SetRangeByCenterFrequency_kHz(double value)
        {
            double min = Math.Max(ChannelRange.MIN_FREQ_kHz, value - Range_kHz.Span / 2);
            double max = Math.Min(ChannelRange.MAX_FREQ_kHz, value + Range_kHz.Span / 2);
            double span = Math.Min(value - min, max - value) * 2;
            Range_kHz = new Mirotix.Platform.Range(min, min + span);
        }

        /// <summary>
        /// Keeps the current centre unless clipped: if cf − value/2 is below the lower limit, start
        /// becomes that limit and end becomes start + value, so the centre moves up; end is
        /// separately capped at the upper limit.
        /// </summary>
        public void SetRangeBySpan_kHz(double value)
        {
            double cf = Range_kHz.Start + Range_kHz.Span / 2;
            double start = Math.Max(ChannelRange.MIN_FREQ_kHz, cf - value / 2);
            double end = Math.Min(ChannelRange.MAX_FREQ_kHz, start + value);
            Range_kHz = new Mirotix.Platform.Range(start, end);
        }

        /// <summary>
        /// Axes are updated before the event so listeners already see the new limits.
        /// </summary>
        private void FireUpdateSources()
        {
            UpdatePlotAxes();

            var h = UpdateSources;
            if (h != null)
                h(this, EventArgs.Empty);
        }

        /// <summary>
        /// The distance axis reaches the largest DTF range among DTF traces, defaulting to 100 m;
        /// the frequency axis covers the union of all other traces' ranges, defaulting to the
        /// channel's range. For example, traces at 1e6 to 3e6 kHz and 2e6 to 6e6 kHz give 1e6 to
        /// 6e6 kHz.
        /// </summary>
        private void UpdatePlotAxes()
        {
            double? distanceMax_m = null;
            Mirotix.Platform.Range frequencyRange_kHz = null;

            foreach (var trace in Traces)
            {
                if (trace.Type == MeasurementType.DTF)
                {
                    if (!distanceMax_m.HasValue)
                        distanceMax_m = trace.DTFRange_m;
                    else
                        distanceMax_m = Math.Max(distanceMax_m.Value, trace.DTFRange_m);
                }
                else
                {
                    if (frequencyRange_kHz == null)
                        frequencyRange_kHz = new Mirotix.Platform.Range(trace.Range_kHz);
                    else
                    {
                        frequencyRange_kHz.Start = Math.Min(frequencyRange_kHz.Start, trace.Range_kHz.Start);
                        frequencyRange_kHz.End = Math.Max(frequencyRange_kHz.End, trace.Range_kHz.End);
                    }
                }
            }

            if (distanceMax_m == null)
                distanceMax_m = 100.0;

            if (frequencyRange_kHz == null)
                frequencyRange_kHz = new Mirotix.Platform.Range(Range_kHz);

            var distAxis = m_xAxes[XAxisType.Distance];
            distAxis.Unit = Strings.T(Mode.AppState.DistanceUnit.ToString());
            distAxis.Minimum = 0;
            // Units.Convert is called as target unit, value, source unit; here metres become the
            // app's distance unit.
            distAxis.Maximum = Units.Convert(Mode.AppState.DistanceUnit, distanceMax_m.Value, Unit.m);
            // Reset discards any zoom or pan so the new Minimum and Maximum take effect.
            distAxis.Reset();

            var freqAxis = m_xAxes[XAxisType.Frequency];
            freqAxis.Unit = Strings.T(Mode.AppState.FrequencyUnit.ToString());
            freqAxis.Minimum = Units.Convert(Mode.AppState.FrequencyUnit, frequencyRange_kHz.Start, Unit.kHz);
            freqAxis.Maximum = Units.Convert(Mode.AppState.FrequencyUnit, frequencyRange_kHz.End, Unit.kHz);
            freqAxis.Reset();

            var timeAxis = m_xAxes[XAxisType.Time];
            timeAxis.Unit = Strings.T(Mode.AppState.TimeUnit.ToString());
            timeAxis.Minimum = Units.Convert(Mode.AppState.TimeUnit, 0, Unit.s);
            timeAxis.Maximum = Units.Convert(Mode.AppState.TimeUnit, 10, Unit.s);
            timeAxis.Reset();

            AppResources.MainThreadDispatcher.Invoke(() =>
            {
                Plot.InvalidatePlot(false);
            });
        }

        /// <summary>
        /// An empty or null name means all properties may have changed, so the axes are refreshed
        /// then too.
        /// </summary>
        private void OnAppStatePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (string.IsNullOrEmpty(e.PropertyName) ||
                e.PropertyName == "TimeUnit" ||
                e.PropertyName == "FrequencyUnit" ||
                e.PropertyName == "DistanceUnit")
            {
                UpdatePlotAxes();
            }
        }

        /// <summary>
        /// Shared by the channel's Tags collection and every trace's TagsChanged; only the
        /// channel's own collection raises PropertyChanged, and the original sender is passed on.
        /// </summary>
        private void OnTagsChanged(object sender, EventArgs e)
        {
            if (sender == Tags)
                RaisePropertyChanged(TagsPropertyName);

            var handler = this.TagsChanged;
            if (handler != null)
                handler(sender, e);
        }

        /// <summary>
        /// A removed marker can be referenced by markers on any trace in the channel, so every
        /// trace's markers are scanned and matching references cleared.
        /// </summary>
        private void OnMarkerRemoved(object sender, EventArgs<MarkerModel> e)
        {
            foreach (var trace in Traces)
                foreach (var marker in trace.Markers)
                    if (marker.Reference == e.Value)
                        marker.Reference = null;
        }
    }
}
