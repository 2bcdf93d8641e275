/*
 * Holds one measurement trace and wires a chain of buffers and processing stages from an attached
 * acquisition source to the line series drawn on an OxyPlot plot. Data flows from the input buffer
 * through a stage chosen by measurement type (periodogram plus cable loss for DTF, a power
 * function for cable loss, and a value-over-time stage on a time axis) into the processed buffer.
 * From there it goes to the format stage, an optional max or min hold, the output buffer, and
 * optional trace math against the memory buffer or another trace's processed buffer, ending in the
 * math buffer that the main series draws. Property setters relink parts of this chain, revalidate
 * limits and raise UpdateSources so the acquisition side can follow. The main series object also
 * serves as a lock around point edits, marker updates and limit evaluation; where the plot's
 * SyncRoot is also taken, it is taken second.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Collections.ObjectModel;
using OxyPlot;
using OxyPlot.Series;
using OxyPlot.Axes;
using OxyPlot.Annotations;
using GalaSoft.MvvmLight;
using SpectralAnalysis.Processing;
using SpectralAnalysis.Processing.Functions;
using Gardezo.Maths.SpectralAnalysis;
using Gardezo.IVACommon;
using Mirotix.Platform;
using Range = Mirotix.Platform.Range;
using Mirotix.Platform.Plots;
using Mirotix.Platform.Configuration;
using Mirotix.Platform.Units;
using Mirotix.Platform.Calibration;
using Mirotix.Platform.Extensions;
using IVAApp.Notifications;
using IVAApp.Sources;

namespace IVAApp {
	public class TraceModel : ObservableObject, IDisposable {
		/// <summary>
		/// Y units allowed for each measurement type. The Format setter ignores any unit not listed
		/// for the current Type, and the Type setter falls back to the first entry when the current
		/// format is not allowed.
		/// </summary>
		public static readonly Dictionary<MeasurementType, List<Unit>> Formats = new Dictionary<MeasurementType, List<Unit>> {
			{ MeasurementType.ReturnLoss, new List<Unit>{ Unit.dB, Unit.VSWR, Unit.Mag, Unit.Real, Unit.Imaginary, Unit.deg } },
			{ MeasurementType.DTF, new List<Unit>{ Unit.dB, Unit.VSWR, Unit.Mag } },
			{ MeasurementType.CableLoss, new List<Unit>{ Unit.dB, Unit.Mag } },
			{ MeasurementType.Transmission, new List<Unit>{ Unit.dB, Unit.Mag } },
			{ MeasurementType.Spectrum, new List<Unit>{ Unit.dBm, Unit.mW } },
			{ MeasurementType.PIM, new List<Unit>{ Unit.dBm, Unit.dBc } },
			{ MeasurementType.SweptPIM, new List<Unit>{ Unit.dBm, Unit.dBc } },
			{ MeasurementType.DTP, new List<Unit>{ Unit.dBm, Unit.dBc } },
		};

		#region Plot

		/// <summary>
		/// VSWR bounds handed to the format stage and used again in ValidateLimitResults to reject
		/// limits whose converted values fall outside 1 to 100.
		/// </summary>
		const double MIN_VSWR = 1d;
		const double MAX_VSWR = 100d;

		/// <summary>
		/// Processing stages are built once in the constructor. The Setup methods only relink them
		/// by assigning Source, and a stage that is not in use is left with a null Source.
		/// </summary>
		PeriodogramFunction m_periodogramFunction;
		PowFunction m_freqDomainCableLossFunction;
		CableLossFunction m_timeDomainCableLossFunction;
		ValueOverTimeFunction m_singlePointTimeTraceFunction;
		FormatFunction m_formatFunction;
		Dictionary<TraceHoldFunction, HoldFunction> m_holdFunctions;
		Dictionary<TraceMathOperation, BinaryOperator> m_mathFunctions;

		/// <summary>
		/// Fed by the source's output through Attach. Each value it emits runs OnNextInput.
		/// </summary>
		Buffer<TraceData> m_inputBuffer = new Buffer<TraceData>();
		/// <summary>
		/// Holds data after type-specific processing and before formatting. It is written directly
		/// by the ProcessedData setter, and other traces read it as the operand buffer for their
		/// Add or Subtract trace math.
		/// </summary>
		Buffer<TraceData> m_processedBuffer = new Buffer<TraceData>();
		/// <summary>
		/// Formatted, and optionally held, data. It is input A of the math stage, and it is what
		/// gets copied into memory.
		/// </summary>
		Buffer<TraceData> m_outputBuffer = new Buffer<TraceData>();
		/// <summary>
		/// Stored or side-loaded memory trace, drawn by the dotted shadow series.
		/// </summary>
		Buffer<TraceData> m_memoryBuffer = new Buffer<TraceData>();
		/// <summary>
		/// Final display data drawn by m_series. Its source is either the output buffer itself or
		/// the selected math function.
		/// </summary>
		Buffer<TraceData> m_mathBuffer = new Buffer<TraceData>();

		/// <summary>
		/// Draws DisplayData. This object is also the lock held wherever series points are read or
		/// written.
		/// </summary>
		LineSeries m_series;
		LineSeries m_shadowSeries;
		PlotModel m_plot;

		/// <summary>
		/// Disconnects every stage first so none keeps a link from an earlier type, then builds the
		/// core for the current Type. For example, a ReturnLoss trace with one continuous point
		/// gets input → value-over-time → processed → format. A CableLoss trace on a frequency axis
		/// gets input → power function → processed → format.
		/// </summary>
		void SetupSignalProcessingAndFormatPipeline() {
			m_periodogramFunction.Source = null;
			m_freqDomainCableLossFunction.Source = null;
			m_timeDomainCableLossFunction.Source = null;
			m_singlePointTimeTraceFunction.Source = null;
			m_formatFunction.Source = null;

			IObservable<TraceData> core = null;

			// DTF chains the periodogram into the time-domain cable loss stage. The types that
			// need no processing feed the input buffer straight through.
			switch (Type) {
				case MeasurementType.ReturnLoss:
				case MeasurementType.Spectrum:
				case MeasurementType.Transmission:
				case MeasurementType.PIM:
				case MeasurementType.SweptPIM:
				case MeasurementType.DTP:
					core = m_inputBuffer;
					break;

				case MeasurementType.CableLoss:
					m_freqDomainCableLossFunction.Source = m_inputBuffer;
					core = m_freqDomainCableLossFunction;
					break;

				case MeasurementType.DTF:
					m_periodogramFunction.Source = m_inputBuffer;
					m_timeDomainCableLossFunction.Source = m_periodogramFunction;
					core = m_timeDomainCableLossFunction;
					break;

				default:
					throw new Exception(string.Format("Unsupported measurement type: {0}", m_type));
			}

			// When XAxis is null this comparison is false, so no time stage is added.
			if (XAxisType.Time == XAxis) {
				m_singlePointTimeTraceFunction.Source = core;
				core = m_singlePointTimeTraceFunction;
			}

			m_processedBuffer.Source = core;

			// The X and Y units are set on the format stage before it is connected to the
			// processed buffer.
			m_formatFunction.SetUnits(XAxisUnit, Format);
			m_formatFunction.Source = m_processedBuffer;
		}

		/// <summary>
		/// Detaches every hold function so that at most the selected one stays linked. With hold
		/// on, the chain is format → hold → output; with hold off, it is format → output. The link
		/// from output to math is not touched.
		/// </summary>
		void SetupTraceHoldPipeline() {
			m_outputBuffer.Source = null;

			foreach (var function in m_holdFunctions.Values) {
				function.Source = null;
			}

			if (HoldEnabled) {
				// Only Max and Min are registered in m_holdFunctions, so any other
				// TraceHoldFunction value throws KeyNotFoundException here.
				var function = m_holdFunctions[m_holdFunction];
				function.Source = m_formatFunction;
				m_outputBuffer.Source = function;
			} else {
				m_outputBuffer.Source = m_formatFunction;
			}
		}

		/// <summary>
		/// Cases are checked in order: DTF and DTP always use distance; a single point in
		/// continuous mode, or PIM, uses time; everything else uses frequency. XAxis only rebuilds
		/// the pipeline when the value actually changes.
		/// </summary>
		void UpdateXAxis() {
			if (MeasurementType.DTF == Type || MeasurementType.DTP == Type) {
				XAxis = XAxisType.Distance;
			} else if ((1 == NumPoints && Channel.Mode.IsContinuous) || MeasurementType.PIM == Type) {
				XAxis = XAxisType.Time;
			} else {
				XAxis = XAxisType.Frequency;
			}
		}

		/// <summary>
		/// Reads the display unit for the current axis type from app state. Throws when XAxis is
		/// null or holds an unlisted value.
		/// </summary>
		public Unit XAxisUnit {
			get {
				if (XAxis != null) {
					switch ((XAxisType)XAxis) {
						case XAxisType.Distance:
							return Channel.Mode.AppState.DistanceUnit;
						case XAxisType.Frequency:
							return Channel.Mode.AppState.FrequencyUnit;
						case XAxisType.Time:
							return Channel.Mode.AppState.TimeUnit;
					}
				}

				throw new ArgumentOutOfRangeException(string.Format("Unknown XAxisType: {0}", XAxis.ToString()));
			}
		}

		/// <summary>
		/// Spreads traces over the channel's subplots in turn. For example, index 5 with 2 subplots
		/// gives subplot 1.
		/// </summary>
		public int Subplot {
			get {
				return Index % Channel.Subplots;
			}
		}

		/// <summary>
		/// The format's string form followed by the subplot number, so traces with the same format
		/// on the same subplot share one Y axis.
		/// </summary>
		public string YAxisKey {
			get {
				return string.Format("{0}{1}", Format, Subplot);
			}
		}

		/// <summary>
		/// Pushes the current key to the decorator and to both series. It runs after Index, Format
		/// or the channel's Subplots change.
		/// </summary>
		void UpdateYAxis() {
			var yAxisKey = YAxisKey;

			if (PlotDecorator != null) {
				PlotDecorator.YAxisKey = yAxisKey;
			}

			m_series.YAxisKey = yAxisKey;
			m_shadowSeries.YAxisKey = yAxisKey;
		}

		/// <summary>
		/// Reduces each integer pixel column to its lowest and highest point, emitted in
		/// left-to-right X order, or to a single point when both have the same Y. Columns are
		/// counted as the span between the first and last X plus one. If integer division of the
		/// point count by that span gives 2 or less, every point passes through unchanged. For
		/// example, 1000 points over 100 pixels gives 10, so the output has at most 200 points.
		/// Empty input yields a default first point, a span of 1 and a ratio of 0, so nothing is
		/// added.
		/// </summary>
		static void TwoPointsPerPixelDecimator(List<ScreenPoint> input, List<ScreenPoint> output) {
			ScreenPoint first = input.FirstOrDefault();
			ScreenPoint last = input.LastOrDefault();
			int delta = Math.Abs((int)last.X - (int)first.X) + 1;

			if (input.Count / delta <= 2) {
				output.AddRange(input);
				return;
			}

			int x = (int)first.X;
			ScreenPoint yMin = first;
			ScreenPoint yMax = first;

			foreach (ScreenPoint point in input) {
				int p = (int)point.X;

				// Points are grouped by consecutive runs with the same truncated X. A point with a
				// different X closes the current column and starts a new one.
				if (p == x) {
					if (point.Y > yMax.Y) {
						yMax = point;
					}

					if (point.Y < yMin.Y) {
						yMin = point;
					}
				} else {
					if (yMax.Y == yMin.Y) {
						output.Add(yMax);
					} else if (yMax.X > yMin.X) {
						output.Add(yMin);
						output.Add(yMax);
					} else {
						output.Add(yMax);
						output.Add(yMin);
					}

					x = p;
					yMax = point;
					yMin = point;
				}
			}

			// Flushes the last column, which the loop never closes.
			if (yMax.Y == yMin.Y) {
				output.Add(yMax);
			} else if (yMax.X > yMin.X) {
				output.Add(yMin);
				output.Add(yMax);
			} else {
				output.Add(yMax);
				output.Add(yMin);
			}

			Console.WriteLine("[TraceModel] Decimated trace from {0} to {1} points", input.Count, output.Count);
		}

		#endregion

		#region Construction

		/// <summary>
		/// Names used for change notifications. Several differ from the member names: IsVisible
		/// raises "Visible", Range_kHz raises "Range", DTFCableLoss_dB_per_m raises "DTFCableLoss"
		/// and PowerSetpoint1_dBm raises "PowerSetpoint1", so bindings must use these strings.
		/// </summary>
		public const string IndexPropertyName = "Index";
		public const string IsVisiblePropertyName = "Visible";
		public const string GroupPropertyName = "Group";
		public const string IsPausedPropertyName = "IsPaused";
		public const string NamePropertyName = "Name";
		public const string FullNamePropertyName = "FullName";
		public const string TagsPropertyName = "Tags";
		public const string TypePropertyName = "Type";
		public const string HoldEnabledPropertyName = "HoldEnabled";
		public const string HoldFunctionPropertyName = "HoldFunction";
		public const string FormatPropertyName = "Format";
		public const string XAxisPropertyName = "XAxis";
		public const string CalPropertyName = "Cal";
		public const string Port1PropertyName = "Port1";
		public const string Port2PropertyName = "Port2";
		public const string HighPowerModePropertyName = "HighPowerMode";
		public const string DTFVelocityFactorPropertyName = "DTFVelocityFactor";
		public const string DTFCableLossPropertyName = "DTFCableLoss";
		public const string DTFRangePropertyName = "DTFRange";
		public const string CableTypePropertyName = "CableType";
		public const string OverrideChannelPropertyName = "OverrideChannel";
		public const string RangePropertyName = "Range";
		public const string NumPointsPropertyName = "NumPoints";
		public const string PowerSetpoint1PropertyName = "PowerSetpoint1";
		public const string PowerSetpoint2PropertyName = "PowerSetpoint2";
		public const string LimitResultsPropertyName = "LimitResults";
		public const string ProcessedDataPropertyName = "ProcessedData";
		public const string OutputDataPropertyName = "OutputData";
		public const string MemoryDataPropertyName = "MemoryData";
		public const string MemoryEnabledPropertyName = "MemoryEnabled";
		public const string DataIsSideLoadedPropertyName = "DataIsSideLoaded";
		public const string MemoryIsSideLoadedPropertyName = "MemoryIsSideLoaded";
		public const string TraceMathOptionsPropertyName = "TraceMathOptions";
		public const string TraceMathPropertyName = "TraceMath";
		public const string TraceMathWarningsPropertyName = "TraceMathWarnings";
		public const string IsLimitsVisiblePropertyName = "IsLimitsVisible";
		public const string IsSelectedPropertyName = "IsSelected";
		public const string IsLimitsPassingPropertyName = "IsLimitsPassing";
		public const string LimitWarningsPropertyName = "LimitWarnings";
		public const string ProgressPropertyName = "Progress";

		public event EventHandler<EventArgs<MarkerModel>> MarkerAdded;
		public event EventHandler<EventArgs<MarkerModel>> MarkerRemoved;
		/// <summary>
		/// Raised through FireUpdateSources whenever a setting that affects acquisition changes:
		/// group, pause, type, ports, high power, DTF settings, range or point count.
		/// </summary>
		public event EventHandler UpdateSources;
		public event EventHandler TagsChanged;

		/// <summary>
		/// Creates a trace with a fresh configuration id in group 0.
		/// </summary>
		public TraceModel(ChannelModel channel, MeasurementType type, Unit format, PortModel port1, PortModel port2)
			: this(channel, ConfigurationManager.NewId(), type, format, port1, port2, 0) {
		}

		/// <summary>
		/// Order matters here. The stages must exist before Type is assigned, because its setter
		/// rebuilds the pipeline. The series and Markers must exist before Type and Format are
		/// assigned, because those setters write the series' axis keys and loop over Markers.
		/// </summary>
		public TraceModel(ChannelModel channel, string id, MeasurementType type, Unit format, PortModel port1, PortModel port2, int group = 0) {
			Channel = channel;
			Id = id;
			Tags = new ObservableCollection<string>();
			Tags.CollectionChanged += OnTagsChanged;

			// Starts from the default velocity factor and DTF range held in the fields below.
			// Their setters keep these values in sync later.
			m_periodogramFunction = new PeriodogramFunction(DataType.RETURN_LOSS, DTFVelocityFactor) {
				Window = WindowFunction.RECTANGULAR,
				MaxDist_m = DTFRange_m
			};

			m_freqDomainCableLossFunction = new PowFunction(0.5, MeasurementType.CableLoss);
			m_timeDomainCableLossFunction = new CableLossFunction();
			m_singlePointTimeTraceFunction = new ValueOverTimeFunction(MAX_TIME_TRACE_POINTS);
			// VSWR is the only unit given a range for the format stage.
			m_formatFunction = new FormatFunction(new Dictionary<Unit, Range> { { Unit.VSWR, new Range(MIN_VSWR, MAX_VSWR) } });
			// Only Max/Min hold and Add/Subtract math are registered. The setup methods look these
			// up by key.
			m_holdFunctions = new Dictionary<TraceHoldFunction, HoldFunction>();
			m_holdFunctions[TraceHoldFunction.Max] = new MaxHoldFunction();
			m_holdFunctions[TraceHoldFunction.Min] = new MinHoldFunction();
			m_mathFunctions = new Dictionary<TraceMathOperation, BinaryOperator>();
			m_mathFunctions[TraceMathOperation.Add] = new AdditionFunction();
			m_mathFunctions[TraceMathOperation.Subtract] = new SubtractionFunction();

			// m_index is still 0 at this point. The Index setter recolours both series later.
			var color = OxyColor.Parse(AppResources.TraceColors[m_index]);

			m_series = new LineSeries {
				Decimator = (i, o) => TwoPointsPerPixelDecimator(i, o),
				Color = color
			};

			m_shadowSeries = new LineSeries {
				Decimator = (i, o) => TwoPointsPerPixelDecimator(i, o),
				Color = color,
				LineStyle = LineStyle.Dot
			};

			Maxima = new List<DataPoint>();
			Minima = new List<DataPoint>();
			Markers = new ReadOnlyCollection<MarkerModel>(m_markers);
			// Type is set before Format so the format is checked against this type's list. An
			// unlisted format leaves the type's first format in place.
			Type = type;
			Format = format;

			// Null ports are skipped because the port setters subscribe to the new port's Tags.
			if (port1 != null) {
				Port1 = port1;
			}

			if (port2 != null) {
				Port2 = port2;
			}

			Group = group;

			// A cal is only requested when the mode has calibration data. Later setters refresh
			// Cal only when it is already non-null.
			if (Channel.Mode.UserState.Calibration != null) {
				Cal = Channel.Mode.UserState.Calibration.GetCal(this);
			}

			// Initial chain with hold off: format → output → math.
			m_outputBuffer.Source = m_formatFunction;
			m_mathBuffer.Source = m_outputBuffer;
			// Output, memory and math all redraw through OnNextOutput. The sender tells it which
			// series to rebuild.
			m_inputBuffer.Next += OnNextInput;
			m_outputBuffer.Next += OnNextOutput;
			m_memoryBuffer.Next += OnNextOutput;
			m_mathBuffer.Next += OnNextOutput;
			// A processing error in the output chain stops the mode.
			m_outputBuffer.Error += OnOutputError;

			Channel.Mode.AppState.PropertyChanged += OnAppStatePropertyChanged;
			Channel.Mode.UserState.LimitPropertyChanged += OnLimitPropertyChanged;
			Channel.Mode.PropertyChanged += OnModePropertyChanged;
			Channel.PropertyChanged += OnChannelPropertyChanged;

			AppResources.MemoryManager.LowMemory += OnLowMemory;

			// The first option is kept at index 0 and is the fallback chosen when the current
			// operand trace is removed.
			m_traceMath = new MathModel(this);
			m_traceMathOptions = new List<MathModel>{ m_traceMath };
			TraceMathOptions = new ReadOnlyCollection<MathModel>(m_traceMathOptions);

			// Keeps TraceMathOptions in step as traces join or leave the channel.
			Channel.TraceAdded += OnTraceAdded;
			Channel.TraceRemoved += OnTraceRemoved;
		}

		/// <summary>
		/// Undoes the constructor's subscriptions. Detach unhooks the source and the input buffer,
		/// and Plot = null takes both series off the plot. Assigning an empty list to LimitWarnings
		/// removes the posted notifications through its setter.
		/// </summary>
		public void Dispose() {
			AppResources.MemoryManager.LowMemory -= OnLowMemory;

			if (PlotDecorator != null) {
				PlotDecorator.Dispose();
			}

			Detach();
			Plot = null;

			Channel.Mode.AppState.PropertyChanged -= OnAppStatePropertyChanged;
			Channel.Mode.UserState.LimitPropertyChanged -= OnLimitPropertyChanged;
			Channel.Mode.PropertyChanged -= OnModePropertyChanged;
			Channel.PropertyChanged -= OnChannelPropertyChanged;

			LimitWarnings = new List<Notification>();

			if (Channel.Mode.UserState.Calibration != null) {
				Channel.Mode.UserState.Calibration.ReleaseCal(Cal);
			}

			Channel.TraceAdded -= OnTraceAdded;
			Channel.TraceRemoved -= OnTraceRemoved;
		}

		public ChannelModel Channel { get; private set; }
		public string Id { get; private set; }

		#endregion

		#region Attributes

		/// <summary>
		/// Used to index AppResources.TraceColors, so the colour follows the trace's position.
		/// </summary>
		int m_index;

		/// <summary>
		/// A new index changes the name, the colour and the subplot, and the subplot in turn
		/// changes the Y axis key.
		/// </summary>
		public int Index {
			get { return m_index; }
			set {
				if (Set(IndexPropertyName, ref m_index, value)) {
					RaisePropertyChanged(NamePropertyName);
					RaisePropertyChanged(FullNamePropertyName);

					var color = OxyColor.Parse(AppResources.TraceColors[m_index]);
					m_series.Color = color;
					m_shadowSeries.Color = color;

					UpdateYAxis();
				}
			}
		}

		#region Visibility

		bool m_isVisible = true;

		/// <summary>
		/// The series change and redraw are dispatched to the main thread with no data update. This
		/// runs on every assignment, even when the value is unchanged.
		/// </summary>
		public bool IsVisible {
			get { return m_isVisible; }
			set {
				Set(IsVisiblePropertyName, ref m_isVisible, value);

				AppResources.MainThreadDispatcher.Invoke(() => {
					m_series.IsVisible = m_isVisible;
					m_shadowSeries.IsVisible = m_isVisible;
					m_plot.InvalidatePlot(updateData: false);
				});
			}
		}

		/// <summary>
		/// Starts at -1 so the first non-negative assignment always counts as a change. Negative
		/// values are ignored.
		/// </summary>
		int m_group = -1;

		public int Group {
			get { return m_group; }
			set {
				// The new group is taken from the mode before the old one is released. Reassigning
				// the current value does nothing.
				if (m_group != value && 0 <= value) {
					int old = m_group;
					m_group = value;

					var mode = Channel.Mode as ModeModel;

					if (mode != null) {
						mode.GetGroup(m_group);

						if (0 <= old) {
							mode.ReleaseGroup(old);
						}
					}

					RaisePropertyChanged(GroupPropertyName);
					FireUpdateSources();
				}
			}
		}

		bool m_isPaused;

		public bool IsPaused {
			get { return m_isPaused; }
			set {
				if (m_isPaused != value) {
					m_isPaused = value;
					RaisePropertyChanged(IsPausedPropertyName);
					FireUpdateSources();
				}
			}
		}

		#endregion

		#region Labeling

		/// <summary>
		/// One-based label, so index 0 gives "Tr1".
		/// </summary>
		public string Name {
			get { return string.Format("Tr{0}", Index + 1); } // Automatically generated name
		}

		public string FullName {
			get { return string.Format("{0} - {1}", Channel.FullName, Name); }
		}

		public ObservableCollection<string> Tags { get; private set; }

		/// <summary>
		/// Handles changes to this trace's own Tags and to both ports' Tags. Only the trace's own
		/// collection raises the Tags property, but TagsChanged fires for all of them.
		/// </summary>
		void OnTagsChanged(object sender, EventArgs e) {
			if (sender == Tags) {
				RaisePropertyChanged(TagsPropertyName);
			}

			var tagsChanged = TagsChanged;

			if (tagsChanged != null) {
				tagsChanged(this, EventArgs.Empty);
			}
		}

		#endregion

		#region Types

		/// <summary>
		/// Nullable so that the first assignment always counts as a change. Reading Type before it
		/// is set throws InvalidOperationException from the cast.
		/// </summary>
		MeasurementType? m_type;

		public MeasurementType Type {
			get { return (MeasurementType)m_type; }
			set {
				if (m_type != value) {
					m_type = value;
					// XAxis is updated first because the limit checks and pipeline setup below
					// read XAxisUnit.
					UpdateXAxis();

					var formats = Formats[value];

					// If format is not in list of formats, select the first available.
					if (!formats.Contains(Format)) {
						Format = formats.First();
					}

					ValidateLimitResults();
					// Cuts the old source feed. The next UpdateSources handling is expected to
					// attach a source for the new type through Attach.
					m_inputBuffer.Source = null;
					SetupSignalProcessingAndFormatPipeline();

					RaisePropertyChanged(TypePropertyName);
					// NumPoints is notified because DTF derives its point count instead of storing
					// it.
					RaisePropertyChanged(NumPointsPropertyName);

					if (Cal != null) {
						Cal = Channel.Mode.UserState.Calibration.GetCal(this);
					}

					FireUpdateSources();
					// Turning memory off clears the memory buffer, so a memory trace of the
					// previous type is not overlaid. This only happens if memory was on.
					MemoryEnabled = false;
				}
			}
		}

		#endregion

		#region Hold

		bool m_holdEnabled;

		public bool HoldEnabled {
			get { return m_holdEnabled; }
			set {
				if (Set(HoldEnabledPropertyName, ref m_holdEnabled, value)) {
					// Rebuilds the chain between the format stage and the output buffer.
					SetupTraceHoldPipeline();
				}
			}
		}

		TraceHoldFunction m_holdFunction;

		public TraceHoldFunction HoldFunction {
			get { return m_holdFunction; }
			set {
				// When hold is off, the chosen function is stored and only linked the next time
				// hold is enabled.
				if (Set(HoldFunctionPropertyName, ref m_holdFunction, value) && HoldEnabled) {
					SetupTraceHoldPipeline();
				}
			}
		}

		#endregion

		#region Format

		Unit m_format;

		public Unit Format {
			get { return m_format; }
			set {
				// Units not allowed for the current Type are silently ignored, with no
				// notification.
				if (!Formats[Type].Contains(value)) {
					return;
				}

				if (Set(FormatPropertyName, ref m_format, value)) {
					ValidateLimitResults();
					UpdateYAxis();

					// Markers take the new unit so their readouts match the Y axis.
					m_formatFunction.YUnit = m_format;

					foreach (var marker in Markers) {
						marker.Format = Format;
					}
				}
			}
		}

		#endregion

		#region X Axis

		XAxisType? m_xAxis;

		public XAxisType? XAxis {
			get { return m_xAxis; }
			set {
				// Markers, series axis keys, limit validity and the pipeline all depend on the
				// axis type. A time axis inserts the value-over-time stage.
				if (Set(XAxisPropertyName, ref m_xAxis, value)) {
					foreach (var marker in Markers) {
						marker.XAxis = XAxis;
						marker.XUnit = XAxisUnit;
					}

					var key = XAxis.ToString();
					m_series.XAxisKey = key;
					m_shadowSeries.XAxisKey = key;

					ValidateLimitResults();
					SetupSignalProcessingAndFormatPipeline();
				}
			}
		}

		#endregion

		#region Cal

		CalibrationModel.Cal m_cal;

		public CalibrationModel.Cal Cal {
			get { return m_cal; }
			// The previous cal is always released before the new one is stored, so each GetCal is
			// paired with one ReleaseCal.
			private set {
				if (m_cal != null) {
					Channel.Mode.UserState.Calibration.ReleaseCal(m_cal);
				}

				Set(CalPropertyName, ref m_cal, value);
			}
		}

		/// <summary>
		/// Age of the current calibration, recomputed on each input in OnNextInput. It is null when
		/// the trace is not calibrated or the cal has no date.
		/// </summary>
		public TimeSpan? Calibrated { get; private set; }

		#endregion

		#region Ports

		PortModel m_port1;

		/// <summary>
		/// The old port is unsubscribed and released before the new one is stored. The new value
		/// must not be null because its Tags are subscribed afterwards. OnTagsChanged runs at the
		/// end to announce any tag change the new port brings.
		/// </summary>
		public PortModel Port1 {
			get { return m_port1; }
			set {
				if (m_port1 != null) {
					m_port1.Tags.CollectionChanged -= OnTagsChanged;
					Channel.Mode.UserState.ReleasePort(m_port1);
				}

				if (Set(Port1PropertyName, ref m_port1, value)) {
					if (Cal != null) {
						Cal = Channel.Mode.UserState.Calibration.GetCal(this);
					}

					FireUpdateSources();
				}

				m_port1.Tags.CollectionChanged += OnTagsChanged;
				OnTagsChanged(this, EventArgs.Empty);
			}
		}

		PortModel m_port2;

		/// <summary>
		/// Same sequence as Port1, for the second port.
		/// </summary>
		public PortModel Port2 {
			get { return m_port2; }
			set {
				if (m_port2 != null) {
					m_port2.Tags.CollectionChanged -= OnTagsChanged;
					Channel.Mode.UserState.ReleasePort(m_port2);
				}

				if (Set(Port2PropertyName, ref m_port2, value)) {
					if (Cal != null) {
						Cal = Channel.Mode.UserState.Calibration.GetCal(this);
					}

					FireUpdateSources();
				}

				m_port2.Tags.CollectionChanged += OnTagsChanged;
				OnTagsChanged(this, EventArgs.Empty);
			}
		}

		#endregion

		#region High Power Mode

		bool m_highPowerMode;

		public bool HighPowerMode {
			get { return m_highPowerMode; }
			set {
				// Only changes acquisition settings, so nothing beyond UpdateSources is needed.
				if (Set(HighPowerModePropertyName, ref m_highPowerMode, value)) {
					FireUpdateSources();
				}
			}
		}

		#endregion

		#region DTF

		double m_dtfVelocityFactor = ChannelRange.DEFAULT_VELOCITY_FACTOR;

		public double DTFVelocityFactor {
			get { return m_dtfVelocityFactor; }
			set {
				// Clamped to the ChannelRange velocity factor limits.
				double finalValue = Math.Max(ChannelRange.MIN_VELOCITY_FACTOR, Math.Min(ChannelRange.MAX_VELOCITY_FACTOR, value));

				if (Set(DTFVelocityFactorPropertyName, ref m_dtfVelocityFactor, finalValue)) {
					// A hand-entered value no longer matches a cable specification, so the
					// selected cable is cleared.
					CableType = null;

					// For DTF, the point count depends on the velocity factor, so sources are
					// updated and the periodogram is rerun on its current input.
					if (MeasurementType.DTF == Type) {
						RaisePropertyChanged(NumPointsPropertyName);
						FireUpdateSources();

						m_periodogramFunction.VelocityFactor = m_dtfVelocityFactor;
						m_periodogramFunction.Process();
					}
				}
			}
		}

		double m_dtfCableLoss_dB_per_m;

		public double DTFCableLoss_dB_per_m {
			get { return m_dtfCableLoss_dB_per_m; }
			set {
				// Cable loss is clamped to 0..100 dB per metre.
				double finalValue = Math.Max(ChannelRange.MIN_CABLE_LOSS_dB_per_m, Math.Min(ChannelRange.MAX_CABLE_LOSS_dB_per_m, value));

				// Unlike the velocity factor, the loss does not change the point count. Only the
				// time-domain cable loss stage is rerun.
				if (Set(DTFCableLossPropertyName, ref m_dtfCableLoss_dB_per_m, finalValue)) {
					CableType = null;

					if (MeasurementType.DTF == Type) {
						m_timeDomainCableLossFunction.CableLoss_dB_per_m = finalValue;
						m_timeDomainCableLossFunction.Process();
					}
				}
			}
		}

		double m_dtfRange_m = ChannelRange.DEFAULT_DTF_RANGE_m;

		public double DTFRange_m {
			get { return m_dtfRange_m; }
			set {
				// Not clamped. For DTF it sets the periodogram's maximum distance, changes the
				// point count and moves the distance range that limits are checked against.
				if (Set(DTFRangePropertyName, ref m_dtfRange_m, value)) {
					if (MeasurementType.DTF == Type) {
						m_periodogramFunction.MaxDist_m = m_dtfRange_m;
						RaisePropertyChanged(NumPointsPropertyName);
						FireUpdateSources();
						UpdateLimitWarnings();
					}
				}
			}
		}

		CableSpecification m_cableSpecification = null;

		/// <summary>
		/// Null or empty clears the selection. A non-empty id must exist in CableSpecification.All,
		/// or First throws InvalidOperationException. The cable's velocity factor is applied, and
		/// when a range is set, so is its attenuation at the centre frequency. Field writes skip
		/// the property setters' clamping.
		/// </summary>
		public string CableType {
			get { return (m_cableSpecification == null) ? null : m_cableSpecification.Id; }
			set {
				if (string.IsNullOrEmpty(value)) {
					// Clear
					if (m_cableSpecification != null) {
						m_cableSpecification = null;
						RaisePropertyChanged(CableTypePropertyName);
					}
				} else if (m_cableSpecification == null || m_cableSpecification.Id != value) {
					// Set
					m_cableSpecification = CableSpecification.All.First(c => c.Id == value);
					// Values are written through Set on the fields, not the properties, so the
					// property setters do not clear CableType again; a DTF trace's stages take them
					// below, as those setters would.
					Set(DTFVelocityFactorPropertyName, ref m_dtfVelocityFactor, m_cableSpecification.VelocityFactor);

					// Attenuation is evaluated at the range's centre in kHz. For example,
					// 1,000,000 to 3,000,000 kHz gives 2,000,000.
					if (!Range.IsNullOrEmpty(m_range_kHz)) {
						double f = (m_range_kHz.Start + m_range_kHz.End) / 2d;
						double alpha = m_cableSpecification.CalculateAttenuation(f);
						Set(DTFCableLossPropertyName, ref m_dtfCableLoss_dB_per_m, alpha);
					}

					if (MeasurementType.DTF == Type) {
						RaisePropertyChanged(NumPointsPropertyName);
						FireUpdateSources();

						m_periodogramFunction.VelocityFactor = m_dtfVelocityFactor;
						m_periodogramFunction.Process();
						m_timeDomainCableLossFunction.CableLoss_dB_per_m = m_dtfCableLoss_dB_per_m;
						m_timeDomainCableLossFunction.Process();
					}

					RaisePropertyChanged(CableTypePropertyName);
				}
			}
		}

		/// <summary>
		/// Derives a frequency step in kHz from the velocity factor and DTF range, then counts the
		/// steps across the span, plus one. For example, factor 0.8 and range 80 m give 150 × 0.8 /
		/// 100 × 1000 = 1200. A 2,000,000 kHz span then gives ceil(1666.7) + 1 = 1668 points.
		/// </summary>
		int DTFNumPoints {
			get {
				double distSpacing_m = 150.0 * m_dtfVelocityFactor / (m_dtfRange_m + 20) * 1000.0;
				return (int)Math.Ceiling(Range_kHz.Span / distSpacing_m) + 1;
			}
		}

		/// <summary>
		/// The constructor sets the window to rectangular, and this class does not change it
		/// afterwards.
		/// </summary>
		public string DTFWindow { get { return m_periodogramFunction.Window.ToString(); } }

		#endregion

		#region Range

		bool m_overrideChannel;

		/// <summary>
		/// Only stored and notified here.
		/// </summary>
		public bool OverrideChannel {
			get { return m_overrideChannel; }
			set {
				Set(OverrideChannelPropertyName, ref m_overrideChannel, value);
			}
		}

		Range m_range_kHz;

		public Range Range_kHz {
			get { return m_range_kHz; }
			set {
				// Every change updates sources and limit warnings, because the frequency range is
				// what limits are checked against.
				if (Set(RangePropertyName, ref m_range_kHz, value)) {
					if (MeasurementType.DTF == Type) {
						// With a cable selected, the DTF cable loss follows the new centre
						// frequency.
						if (m_cableSpecification != null) {
							// Past the property setter, which would clear the chosen cable.
							double f = (m_range_kHz.Start + m_range_kHz.End) / 2d;
							Set(DTFCableLossPropertyName, ref m_dtfCableLoss_dB_per_m, m_cableSpecification.CalculateAttenuation(f));
							m_timeDomainCableLossFunction.CableLoss_dB_per_m = m_dtfCableLoss_dB_per_m;
							m_timeDomainCableLossFunction.Process();
						}

						RaisePropertyChanged(NumPointsPropertyName);
					}

					FireUpdateSources();
					UpdateLimitWarnings();
				}
			}
		}

		/// <summary>
		/// Merges the extents of whichever series are visible. When neither is visible, it falls
		/// back to the main series.
		/// </summary>
		public Range VisibleXDataRange {
			get {
				if (m_series.IsVisible && m_shadowSeries.IsVisible) {
					return new Range(Math.Min(m_series.MinX, m_shadowSeries.MinX), Math.Max(m_series.MaxX, m_shadowSeries.MaxX));
				} else if (m_shadowSeries.IsVisible) {
					return new Range(m_shadowSeries.MinX, m_shadowSeries.MaxX);
				} else {
					return new Range(m_series.MinX, m_series.MaxX);
				}
			}
		}

		/// <summary>
		/// Same visibility rule as VisibleXDataRange, applied to Y.
		/// </summary>
		public Range VisibleYDataRange {
			get {
				if (m_series.IsVisible && m_shadowSeries.IsVisible) {
					return new Range(Math.Min(m_series.MinY, m_shadowSeries.MinY), Math.Max(m_series.MaxY, m_shadowSeries.MaxY));
				} else if (m_shadowSeries.IsVisible) {
					return new Range(m_shadowSeries.MinY, m_shadowSeries.MaxY);
				} else {
					return new Range(m_series.MinY, m_series.MaxY);
				}
			}
		}

		#endregion

		#region Acquisition

		/// <summary>
		/// Size passed to the value-over-time stage in the constructor.
		/// </summary>
		const int MAX_TIME_TRACE_POINTS = 40000;

		int m_numPoints;

		/// <summary>
		/// DTF returns the derived count. The setter still clamps and stores a value for DTF, but
		/// the getter ignores it. A change can flip the axis to or from time, because one point in
		/// continuous mode means a time trace.
		/// </summary>
		public int NumPoints {
			get {
				return (MeasurementType.DTF == Type) ? DTFNumPoints : m_numPoints;
			}
			set {
				int trimmedValue = Math.Max(ChannelRange.MIN_NUM_POINTS, Math.Min(ChannelRange.MAX_NUM_POINTS, value));

				if (Set(NumPointsPropertyName, ref m_numPoints, trimmedValue)) {
					UpdateXAxis();
					FireUpdateSources();
				}
			}
		}

		double? m_powerSetpoint1_dBm;

		/// <summary>
		/// Forwarded to the decorator and used by limit conversions between units. A changed value
		/// needs PlotDecorator, which only exists once Plot has been assigned.
		/// </summary>
		public double? PowerSetpoint1_dBm {
			get { return m_powerSetpoint1_dBm; }
			set {
				if (Set(PowerSetpoint1PropertyName, ref m_powerSetpoint1_dBm, value)) {
					PlotDecorator.PowerSetpoint1_dBm = value;
				}
			}
		}

		double? m_powerSetpoint2_dBm;

		/// <summary>
		/// Same as PowerSetpoint1_dBm, for the second setpoint.
		/// </summary>
		public double? PowerSetpoint2_dBm {
			get { return m_powerSetpoint2_dBm; }
			set {
				if (Set(PowerSetpoint2PropertyName, ref m_powerSetpoint2_dBm, value)) {
					PlotDecorator.PowerSetpoint2_dBm = value;
				}
			}
		}

		List<LimitResult> m_limitResults = new List<LimitResult>();

		/// <summary>
		/// The old results are unbound from the decorator before being replaced. The new ones are
		/// then validated, evaluated against the current points and bound according to selection
		/// and visibility.
		/// </summary>
		public List<LimitResult> LimitResults {
			get { return m_limitResults; }
			set {
				UnbindAllLimits();
				m_limitResults = value;
				RaisePropertyChanged(LimitResultsPropertyName);
				ValidateLimitResults();
				UpdateLimitResults();
				UpdateLimitBindings();
			}
		}

		void BindAllLimits() {
			if (PlotDecorator == null) {
				return;
			}

			foreach (var limitResult in LimitResults) {
				PlotDecorator.BindLimitResult(limitResult);
			}
		}

		void UnbindAllLimits() {
			if (PlotDecorator == null) {
				return;
			}

			foreach (var limitResult in LimitResults) {
				PlotDecorator.UnbindLimitResult(limitResult);
			}
		}

		/// <summary>
		/// Limits are drawn only for a trace that is both selected and has limits visible.
		/// Otherwise they are unbound.
		/// </summary>
		void UpdateLimitBindings() {
			if (IsSelected && IsLimitsVisible) {
				BindAllLimits();
			} else {
				UnbindAllLimits();
			}
		}

		#endregion

		#region Data

		public TraceData ProcessedData {
			get {
				return m_processedBuffer.Value;
			}

			// Pushes data into the processed buffer, so it still passes through format, hold and
			// math. The side-loaded flag stays set until the next live input arrives.
			set {
				// Note: not for acquiring data
				DataIsSideLoaded = true;
				m_processedBuffer.OnNext(value);
			}
		}

		public TraceData OutputData {
			get {
				return m_outputBuffer.Value;
			}

			// Null clears the output. Only scalar data is accepted, and Type and Format are
			// switched to match it before it is pushed.
			set {
				DataIsSideLoaded = true;

				if (value == null) {
					m_outputBuffer.OnNext(null);
					return;
				}

				if (value.Scalar) {
					Type = value.Type;
					Format = value.YUnit.Value;
					// A change of type above clears the input, which marks the data live again.
					DataIsSideLoaded = true;
					m_outputBuffer.OnNext(value);
				} else {
					throw new InvalidOperationException("Cannot load a output buffer with complex data");
				}
			}
		}

		/// <summary>
		/// Data after trace math: what the main series shows and what PlotData exports.
		/// </summary>
		public TraceData DisplayData {
			get {
				return m_mathBuffer.Value;
			}
		}

		public TraceData MemoryData {
			get {
				return m_memoryBuffer.Value;
			}

			// Same sequence as OutputData. Type is set before the value is pushed, so the memory
			// clearing caused by a type change happens first. This does not enable memory, and the
			// shadow is only shown while MemoryEnabled is true.
			set {
				// This setter only ever sets the flag to true.
				MemoryIsSideLoaded = true;

				if (value == null) {
					m_memoryBuffer.OnNext(null);
					return;
				}

				if (value.Scalar) {
					Type = value.Type;
					Format = value.YUnit.Value;
					m_memoryBuffer.OnNext(value);
				} else {
					throw new InvalidOperationException("Cannot load a memory trace with complex data");
				}
			}
		}

		bool m_memoryEnabled;

		public bool MemoryEnabled {
			get { return m_memoryEnabled; }
			set {
				// The math chain is rebuilt first, because memory math only runs while memory is
				// on. Enabling memory then stores the current OutputData reference; disabling
				// pushes null.
				if (Set(MemoryEnabledPropertyName, ref m_memoryEnabled, value)) {
					SetupMathPipeline();

					if (m_memoryEnabled) {
						m_memoryBuffer.OnNext(OutputData);
					} else {
						m_memoryBuffer.OnNext(null);
					}

					UpdateTraceMathWarnings();
				}
			}
		}

		bool m_dataIsSideLoaded;

		public bool DataIsSideLoaded {
			get { return m_dataIsSideLoaded; }
			private set {
				// Set true by the side-load setters and false in OnNextInput.
				if (Set(DataIsSideLoadedPropertyName, ref m_dataIsSideLoaded, value)) {
					UpdateTraceMathWarnings();
				}
			}
		}

		bool m_memoryIsSideLoaded;

		public bool MemoryIsSideLoaded {
			get { return m_memoryIsSideLoaded; }
			private set {
				if (Set(MemoryIsSideLoadedPropertyName, ref m_memoryIsSideLoaded, value)) {
					UpdateTraceMathWarnings();
				}
			}
		}

		#endregion

		#region Trace Math

		/// <summary>
		/// Index 0 is the default option. OnTraceAdded appends one Add and one Subtract option per
		/// operand trace.
		/// </summary>
		List<MathModel> m_traceMathOptions;

		public ReadOnlyCollection<MathModel> TraceMathOptions { get; private set; }

		MathModel m_traceMath;

		public MathModel TraceMath {
			get { return m_traceMath; }
			set {
				// Relinks the math chain, refreshes the warnings, then redraws everything by
				// passing a null sender.
				if (Set(TraceMathPropertyName, ref m_traceMath, value)) {
					SetupMathPipeline();
					UpdateTraceMathWarnings();

					OnNextOutput(null, EventArgs.Empty);
				}
			}
		}

		/// <summary>
		/// Picks the first option marked IsNop.
		/// </summary>
		public void ClearTraceMath() {
			TraceMath = m_traceMathOptions.Find(t => t.IsNop);
		}

		/// <summary>
		/// Math runs only when it is not a no-op and, for memory math, only while memory is on;
		/// otherwise output feeds the display directly. The operand is the memory buffer or the
		/// other trace's processed buffer, which holds data before formatting. The operand's
		/// current value is re-pushed, then output's, so the math stage recomputes at once instead
		/// of waiting for new data.
		/// </summary>
		void SetupMathPipeline() {
			foreach (var fun in m_mathFunctions.Values) {
				fun.SourceA = null;
				fun.SourceB = null;
			}

			m_mathBuffer.Source = null;
			Buffer<TraceData> buffer = null;

			if (!TraceMath.IsNop && (!TraceMath.IsMemoryMath || MemoryEnabled)) {
				buffer = (TraceMath.IsMemoryMath) ? m_memoryBuffer : TraceMath.Operand.m_processedBuffer;
			}

			if (buffer == null) {
				m_mathBuffer.Source = m_outputBuffer;
			} else {
				var fun = m_mathFunctions[TraceMath.Operation];
				fun.SourceA = m_outputBuffer;
				fun.SourceB = buffer;

				m_mathBuffer.Source = fun;
				buffer.OnNext(buffer.Value);
			}

			m_outputBuffer.OnNext(m_outputBuffer.Value);
		}

		List<Notification> m_traceMathWarnings = new List<Notification>();

		/// <summary>
		/// UpdateTraceMathWarnings assigns a new list each time, so the old notifications are
		/// removed and the new ones posted as background notifications.
		/// </summary>
		public List<Notification> TraceMathWarnings {
			get { return m_traceMathWarnings; }
			set {
				var oldValue = m_traceMathWarnings;

				if (Set(() => TraceMathWarnings, ref m_traceMathWarnings, value)) {
					foreach (var notification in oldValue) {
						AppResources.NotificationManager.RemoveNotification(notification);
					}

					foreach (var notification in m_traceMathWarnings) {
						AppResources.NotificationManager.AddBackgroundNotification(notification);
					}
				}
			}
		}

		/// <summary>
		/// When the added trace is this one, it builds Add and Subtract options for every trace in
		/// Channel.Traces, without skipping itself. Otherwise it adds options for the new trace
		/// only. For example, a third trace joining adds two options to each existing trace.
		/// </summary>
		void OnTraceAdded(object sender, EventArgs<TraceModel> e) {
			if (e.Value == this) {
				foreach (var trace in Channel.Traces) {
					m_traceMathOptions.Add(new MathModel(this, TraceMathOperation.Add, trace));
					m_traceMathOptions.Add(new MathModel(this, TraceMathOperation.Subtract, trace));
				} 
			} else {
				m_traceMathOptions.Add(new MathModel(this, TraceMathOperation.Add, e.Value));
				m_traceMathOptions.Add(new MathModel(this, TraceMathOperation.Subtract, e.Value));
			}

			RaisePropertyChanged(TraceMathOptionsPropertyName);
		}

		void OnTraceRemoved(object sender, EventArgs<TraceModel> e) {
			if (e.Value == this) {
				// Resets to option 0 so the math chain drops any operand before the options are
				// disposed and the list is emptied.
				TraceMath = m_traceMathOptions[0];

				foreach (var t in m_traceMathOptions) {
					t.Dispose();
				}

				m_traceMathOptions.Clear();
			} else {
				if (TraceMath.Operand == e.Value) {
					TraceMath = m_traceMathOptions[0];
				}

				// Iterates backwards so RemoveAt does not shift entries that have not been visited
				// yet.
				for (int i = m_traceMathOptions.Count - 1; 0 <= i; --i) {
					if (m_traceMathOptions[i].Operand == e.Value) {
						m_traceMathOptions[i].Dispose();
						m_traceMathOptions.RemoveAt(i);
					}
				}

				RaisePropertyChanged(TraceMathOptionsPropertyName);
			}
		}

		/// <summary>
		/// PartialRange warns with the overlapping range formatted in the X unit. Nill warns that
		/// the math is invalid. Any other compatibility gives an empty list, which removes earlier
		/// warnings through the setter.
		/// </summary>
		public void UpdateTraceMathWarnings() {
			var newWarnings = new List<Notification>();

			switch (TraceMath.SourceCompatibility) {
				case BinarySourceCompatibility.PartialRange:
					newWarnings.Add(new Notification(
						NotificationType.ConfigurationWarning,
						Strings.T("Notification_TargetedConfigurationWarning", "Trace"),
						Strings.T("Notification_TraceMathPartialMatch_Message", TraceMath.Expression, XAxisUnit.ConvertAndFormat(TraceMath.CompatibleRange, XAxisUnit)))
					{ IsClearable = false }
					);
					break;

				case BinarySourceCompatibility.Nill:
					newWarnings.Add(new Notification(
						NotificationType.ConfigurationWarning,
						Strings.T("Notification_TargetedConfigurationWarning", "Trace"),
						Strings.T("Notification_TraceMathInvalid_Message", TraceMath.Expression))
					{ IsClearable = false }
					);
					break;
			}

			TraceMathWarnings = newWarnings;
		}

		#endregion

		#region Limits

		bool m_isLimitsVisible = true;

		public bool IsLimitsVisible {
			get { return m_isLimitsVisible; }
			set {
				// Showing or hiding limits only changes decorator bindings.
				if (Set(IsLimitsVisiblePropertyName, ref m_isLimitsVisible, value)) {
					UpdateLimitBindings();
				}
			}
		}

		bool m_isSelected;

		public bool IsSelected {
			get { return m_isSelected; }
			set {
				if (Set(IsSelectedPropertyName, ref m_isSelected, value)) {
					UpdateLimitBindings();
				}

				// Runs on every assignment of true, not only on change. Only the main series is
				// moved; the shadow keeps its place.
				if (IsSelected) {
					// Move this trace plot to the end of the collection;
					// it will be drawn last.
					m_plot.Series.Remove(m_series);
					m_plot.Series.Add(m_series);
				}
			}
		}

		bool? m_isLimitsPassing;

		/// <summary>
		/// True when all limits pass, false if any fails, null if any is undetermined and none
		/// fails.
		/// </summary>
		public bool? IsLimitsPassing {
			get { return m_isLimitsPassing; }
			private set { Set(ref m_isLimitsPassing, value, IsLimitsPassingPropertyName); }
		}

		/// <summary>
		/// Created anew each time Plot is assigned a plot. Draws axis units, limits and setpoint
		/// lines for this trace.
		/// </summary>
		public OxyPlotDecorator PlotDecorator { get; private set; }

		List<Notification> m_limitWarnings = new List<Notification>();

		/// <summary>
		/// Replacing the list removes the old notifications from the manager and posts the new
		/// ones.
		/// </summary>
		public List<Notification> LimitWarnings {
			get { return m_limitWarnings; }
			set {
				var oldValue = m_limitWarnings;

				if (Set(() => LimitWarnings, ref m_limitWarnings, value)) {
					foreach (var notification in oldValue) {
						AppResources.NotificationManager.RemoveNotification(notification);
					}

					foreach (var notification in m_limitWarnings) {
						AppResources.NotificationManager.AddBackgroundNotification(notification);
					}
				}
			}
		}

		#endregion

		#region Markers

		List<MarkerModel> m_markers = new List<MarkerModel>();

		public ReadOnlyCollection<MarkerModel> Markers { get; private set; }

		/// <summary>
		/// The marker takes the trace's current axis, unit and format. Its first Update runs under
		/// the series lock, because it reads the series points.
		/// </summary>
		public void AddMarker(MarkerModel marker) {
			m_markers.Add(marker);
			marker.XAxis = XAxis;
			marker.XUnit = XAxisUnit;
			marker.Format = Format;
			marker.PropertyChanged += OnMarkerPropertyChanged;

			lock (m_series) {
				marker.Update(this);
			}

			var markerAdded = MarkerAdded;

			if (markerAdded != null) {
				markerAdded(this, new EventArgs<MarkerModel>(marker));
			}
		}

		/// <summary>
		/// Throws ArgumentOutOfRangeException for an index outside m_markers.
		/// </summary>
		public void RemoveMarker(int index) {
			var marker = m_markers[index];
			m_markers.RemoveAt(index);
			marker.PropertyChanged -= OnMarkerPropertyChanged;

			var markerRemoved = MarkerRemoved;

			if (markerRemoved != null) {
				markerRemoved(this, new EventArgs<MarkerModel>(marker));
			}
		}

		#endregion

		#region Plotting

		public Source Source { get; private set; }

		/// <summary>
		/// Progress and Stopped handlers move only when the source object changes. The input link
		/// is set on every call, so the output buffer can change while the source stays the same.
		/// </summary>
		public void Attach(Source source, Buffer<TraceData> output) {
			if (Source != source) {
				if (Source != null) {
					Source.Progress -= OnSourceProgress;
					Source.Stopped -= OnSourceStopped;
				}

				Source = source;

				if (Source != null) {
					Source.Progress += OnSourceProgress;
					Source.Stopped += OnSourceStopped;
				}
			}

			m_inputBuffer.Source = output;
		}

		public void Detach() {
			Attach(null, null);
		}

		private void OnSourceProgress(object sender, ProgressEventArgs e) {
			Progress = e.Percentage;
		}

		/// <summary>
		/// Clearing Progress to null marks that no sweep is running.
		/// </summary>
		private void OnSourceStopped(object sender, ExceptionEventArgs e) {
			Progress = null;
		}

		double? m_progress;

		public double? Progress {
			get { return m_progress; }
			private set { Set(ProgressPropertyName, ref m_progress, value); }
		}

		/// <summary>
		/// Moves both series from the old plot to the new one and builds a decorator for the new
		/// plot. A null value leaves the existing decorator in place. The final call redraws
		/// everything with a null sender.
		/// </summary>
		public PlotModel Plot {
			get { return m_plot; }
			set {
				if (m_plot != null) {
					m_plot.Series.Remove(m_series);
					m_plot.Series.Remove(m_shadowSeries);
				}

				m_plot = value;

				if (m_plot != null) {
					m_plot.Series.Add(m_series);
					m_plot.Series.Add(m_shadowSeries);

					PlotDecorator = new OxyPlotDecorator(m_plot, XAxis.ToString(), YAxisKey);
					PlotDecorator.XDisplayUnit = XAxisUnit;
					PlotDecorator.YDisplayUnit = Format;
					PlotDecorator.DecimalPrecision = 2;
					PlotDecorator.NumberFormat = "0.00";
					PlotDecorator.RedrawDecorations();
					UpdateLimitBindings();

					OnNextOutput(null, EventArgs.Empty);
				}
			}
		}

		// This plot is a complete copy of the Plot and is suitable for printing or export.
		// The data and annotations are local copies, so this function can be expensive.
		// The two plots are entirely disconnected -- changes to one do not effect the other.
		public PlotModel PrintVersion {
			// Locks are taken in the same order as OnNextOutput, series first and then SyncRoot,
			// so the two paths cannot block each other in opposite order.
			get {
				var printable = new PlotModel();

				lock (m_series) {
					lock (m_plot.SyncRoot) {
						string xAxisKey = m_series.XAxisKey;
						string yAxisKey = m_series.YAxisKey;

						// Copy major axes.
						foreach (LinearAxis axis in m_plot.Axes) {
							// Copies only this trace's X and Y axes. The loop casts every plot
							// axis to LinearAxis.
							if (axis.Key == xAxisKey || axis.Key == yAxisKey) {
								var newAxis = new LinearAxis {
									Key = axis.Key,
									Title = axis.Title,
									Unit = axis.Unit,
									Position = axis.Position,
									Minimum = axis.Minimum,
									Maximum = axis.Maximum,
									MajorGridlineStyle = LineStyle.Solid,
									MinorGridlineStyle = LineStyle.None,
								};

								// Applies the on-screen zoom so the copy shows the same view.
								newAxis.Zoom(axis.ActualMinimum, axis.ActualMaximum);
								printable.Axes.Add(newAxis);
							}
						}

						// Duplicate the series.
						var series = new LineSeries { Color = OxyColor.Parse(AppResources.TraceColors[0]) };
						series.XAxisKey = m_series.XAxisKey;
						series.YAxisKey = m_series.YAxisKey;
						series.Points.AddRange(m_series.Points);
						printable.Series.Add(series);

						// Refreshes markers so the annotations cloned below show current values.
						foreach (var marker in Markers) {
							marker.Update(this);
						}

						// Duplicate the annotations.
						int dataAnnoYOffset = 1;

						foreach (var annotation in m_plot.Annotations) {
							if (annotation is MarkerIndicatorAnnotation) {
								var anno = annotation as MarkerIndicatorAnnotation;

								if (anno.TraceModel == this) {
									anno = anno.Clone();
									anno.Color = 0;
									// Marker indicators are inserted at the front. Data
									// annotations are appended with consecutive ChPos values
									// starting at 1.
									printable.Annotations.Insert(0, anno);
								}
							} else if (annotation is MarkerDataAnnotation) {
								var anno = annotation as MarkerDataAnnotation;

								if (anno.TraceModel == this) {
									anno = anno.Clone();
									anno.Color = 0;
									anno.ChPos = dataAnnoYOffset++;
									printable.Annotations.Add(anno);
								}
							}
						}

						// Update annotations.
						var plotDecorator = new OxyPlotDecorator(printable, m_series.XAxisKey, m_series.YAxisKey);
						plotDecorator.XDisplayUnit = PlotDecorator.XDisplayUnit;
						plotDecorator.YDisplayUnit = PlotDecorator.YDisplayUnit;
						plotDecorator.DecimalPrecision = PlotDecorator.DecimalPrecision;
						plotDecorator.NumberFormat = PlotDecorator.NumberFormat;
						plotDecorator.PowerSetpoint1_dBm = PlotDecorator.PowerSetpoint1_dBm;
						plotDecorator.PowerSetpoint2_dBm = PlotDecorator.PowerSetpoint2_dBm;

						foreach (var limitResult in LimitResults) {
							plotDecorator.BindLimitResult(limitResult);
						}

						foreach (var annotation in plotDecorator.GetAllAnnotations()) {
							if (annotation is LimitDataAnnotation) {
								printable.Annotations.Add((annotation as LimitDataAnnotation).Clone(printable));
							} else {
								printable.Annotations.Add(annotation.ShallowClone() as Annotation);
							}
						}

						foreach (var limitResult in LimitResults) {
							plotDecorator.UnbindLimitResult(limitResult);
						}
					}
				}

				return printable;
			}
		}

		/// <summary>
		/// Snapshot of display data, markers and the current axis zoom. An axis missing from the
		/// plot leaves that zoom null.
		/// </summary>
		public PlotData PlotData {
			get {
				var ans = new PlotData();
				Range xZoom = null, yZoom = null;
				var xAxis = m_plot.GetAxisOrDefault(XAxis.ToString(), null);
				var yAxis = m_plot.GetAxisOrDefault(YAxisKey, null);

				if (xAxis != null) {
					xZoom = new Range(xAxis.ActualMinimum, xAxis.ActualMaximum);
				}

				if (yAxis != null) {
					yZoom = new Range(yAxis.ActualMinimum, yAxis.ActualMaximum);
				}

				ans.Traces.Add(new Trace(DisplayData, m_markers.Unwrap()) { ZoomX = xZoom, ZoomY = yZoom } );
				return ans;
			}
		}

		/// <summary>
		/// The live list owned by the series. Readers elsewhere hold the series lock while using
		/// it.
		/// </summary>
		public List<DataPoint> Points {
			get { return m_series.Points; }
		}

		public List<DataPoint> Maxima { get; private set; }
		public List<DataPoint> Minima { get; private set; }

		/// <summary>
		/// Adds local extrema to the given lists; the caller clears them first. Fewer than two
		/// points adds nothing. Ends are compared with their one neighbour, and an equal pair
		/// counts as both. Interior points in a flat triple are skipped, but plateau edges count.
		/// For example, Y = [1,3,3,2] gives maxima at indexes 1 and 2 and minima at indexes 0 and
		/// 3.
		/// </summary>
		void FindMaximaMinima(List<DataPoint> source, List<DataPoint> maxima, List<DataPoint> minima) {
			if (1 >= source.Count) {
				return;
			}

			DataPoint t = default(DataPoint);
			DataPoint v = source[0];
			DataPoint w = source[1];

			if (v.Y > w.Y) {
				maxima.Add(v);
			}

			if (v.Y < w.Y) {
				minima.Add(v);
			}

			if (v.Y == w.Y) {
				maxima.Add(v);
				minima.Add(v);
			}

			if (3 <= source.Count) {
				for (int i = 1; i < source.Count - 1; ++i) {
					t = source[i - 1];
					v = source[i];
					w = source[i + 1];

					if (t.Y != v.Y || v.Y != w.Y) {
						if (t.Y <= v.Y && w.Y <= v.Y) {
							maxima.Add(v);
						}

						if (t.Y >= v.Y && w.Y >= v.Y) {
							minima.Add(v);
						}
					}
				}
			}

			t = source[source.Count - 2];
			v = source[source.Count - 1];

			if (v.Y > t.Y) {
				maxima.Add(v);
			}

			if (v.Y < t.Y) {
				minima.Add(v);
			}

			if (v.Y == t.Y) {
				maxima.Add(v);
				minima.Add(v);
			}
		}

		/// <summary>
		/// Runs on the main thread. The null check happens at that point, so a plot removed
		/// meanwhile is skipped.
		/// </summary>
		void InvalidatePlot(bool updateData) {
			AppResources.MainThreadDispatcher.Invoke(() => {
				if (m_plot != null) {
					m_plot.InvalidatePlot(updateData);
				}
			});
		}

		/// <summary>
		/// Live input updates the calibration age as UTC now minus the cal date and clears the
		/// side-loaded flag.
		/// </summary>
		void OnNextInput(object sender, EventArgs e) {
			if (Cal != null) {
				var time = Cal.Date;
				Calibrated = (Cal.Status == CalStatus.Calibrated && time.HasValue)
					? DateTime.UtcNow.Subtract(time.Value)
					: (TimeSpan?)null;
			}

			DataIsSideLoaded = false;
		}

		/// <summary>
		/// The sender chooses what to rebuild. Null rebuilds everything, the math buffer rebuilds
		/// the main series, and the memory buffer rebuilds the shadow. Any other sender only
		/// scrolls the axis, updates limits and redraws.
		/// </summary>
		void OnNextOutput(object sender, EventArgs e) {
			if (m_plot == null) {
				return;
			}

			lock (m_series) {
				lock (m_plot.SyncRoot) {
					#region Trace

					if ((sender == null) || sender == m_mathBuffer) {
						m_series.Points.Clear();
						var d = m_mathBuffer.Value;

						if (d != null) {
							m_series.Points.AddRange(d.Points.Select(p => new DataPoint(p.Key, p.Value.Real)));
						}
					}

					#endregion

					#region Shadow

					if ((sender == null) || sender == m_memoryBuffer) {
						m_shadowSeries.Points.Clear();
						var d = m_memoryBuffer.Value;

						if (d != null) {
							m_shadowSeries.Points.AddRange(d.Points.Select(p => new DataPoint(p.Key, p.Value.Real)));
						}

						// Hidden while memory math is active, because the memory then appears only
						// through the math result.
						m_shadowSeries.IsVisible = MemoryEnabled && !TraceMath.IsMemoryMath;
					}

					#endregion

					#region XAxis

					// Scroll the time axis if we are looking at the leading edge.
					if (XAxisType.Time == XAxis) {
						var axis = Plot.GetAxisOrDefault(XAxisType.Time.ToString(), null);

						if (axis != null) {
							// With no output, the zoom resets to the axis's configured minimum and
							// maximum.
							if (m_outputBuffer.Value == null) {
								axis.Zoom(axis.Minimum, axis.Maximum);
							}

							if (1 < m_series.Points.Count) {
								// Epsilon is the gap from the view's right edge to the
								// second-to-last point, capped at 5% of the span. For example, a 0
								// to 10 view with points at 9.8 and 10.1 gives epsilon 0.2 and a
								// new view of 0.3 to 10.3. No scroll happens when the earlier
								// point is already past the edge, such as after panning back.
								double xSpan = axis.ActualMaximum - axis.ActualMinimum;
								double epsilon = axis.ActualMaximum - m_series.Points[m_series.Points.Count - 2].X;
								epsilon = Math.Max(0, Math.Min(epsilon, xSpan * 0.05));

								if (m_series.Points.Last().X > axis.ActualMaximum - epsilon) {
									if (m_series.Points[m_series.Points.Count - 2].X <= axis.ActualMaximum) {
										double max = m_series.Points.Last().X + epsilon;
										axis.Zoom(max - xSpan, max);
									}
								}
							}
						}
					}

					#endregion
				}

				// Extrema and markers are refreshed only on a full redraw, at the end of a sweep,
				// or when the display is empty. Limits are updated on every call.
				if ((sender == null) || (sender == m_mathBuffer && (m_mathBuffer.Value == null || m_mathBuffer.Value.EndOfSweep))) {
					// Find maxima/minima
					Maxima.Clear();
					Minima.Clear();
					FindMaximaMinima(m_series.Points, Maxima, Minima);

					// Update markers.
					foreach (var m in Markers) {
						m.Update(this);
					}
				}

				// Update limits.
				UpdateLimitResults();
			}

			// Requested after both locks are released.
			InvalidatePlot(true);

			if ((sender == null) || sender == m_outputBuffer) {
				RaisePropertyChanged(OutputDataPropertyName);
			}

			if ((sender == null) || sender == m_memoryBuffer) {
				RaisePropertyChanged(MemoryDataPropertyName);
			}
		}

		/// <summary>
		/// Stops the mode and posts an error notification containing the exception text, if there
		/// is one.
		/// </summary>
		void OnOutputError(object sender, EventArgs<Exception> e) {
			var mode = Channel.Mode as ModeModel;

			if (mode != null) {
				mode.Stop();
			}

			AppResources.NotificationManager.AddNotification(new Notification(NotificationType.Error,
				"Error",
				"Error_SweepFailure",
				e.Value == null ? null : e.Value.ToString()
			));
		}

		public void UpdateLimitWarnings() {
			var warnings = new List<Notification>();

			// Returns before assigning when there is no range or the trace is not in the channel,
			// so earlier warnings stay posted.
			if (Range_kHz == null || -1 == Channel.Traces.IndexOf(this)) {
				return;
			}

			Range validRange = null;

			// Frequency limits are checked against Range_kHz in the display unit. Distance limits
			// are checked against 0 to DTFRange_m. A time axis has no valid range, because every
			// limit there gets a warning anyway.
			if (XAxis != null) {
				switch ((XAxisType)XAxis) {
					case XAxisType.Frequency:
						validRange = new Range(
							XAxisUnit.Convert(Range_kHz.Start, Unit.kHz),
							XAxisUnit.Convert(Range_kHz.End, Unit.kHz)
						);
						break;

					case XAxisType.Distance:
						validRange = new Range(
							0,
							XAxisUnit.Convert(DTFRange_m, Unit.m)
						);
						break;
				}
			}

			foreach (var limitResult in LimitResults) {
				if (XAxisType.Time == XAxis) {
					warnings.Add(new Notification(
						NotificationType.ConfigurationWarning,
						Strings.T("Notification_TargetedConfigurationWarning", FullName),
						Strings.T("Warning_LimitInvalidTimeTrace", limitResult.Definition.Label))
					{ IsClearable = false }
					);
				} else if (!limitResult.IsValid) {
					warnings.Add(new Notification(
						NotificationType.ConfigurationWarning,
						Strings.T("Notification_TargetedConfigurationWarning", FullName),
						Strings.T("Warning_LimitInvalid", limitResult.Definition.Label))
					{ IsClearable = false }
					);
				} else if (validRange != null &&
					(!validRange.Contains(XAxisUnit.Convert(limitResult.Definition.X1, limitResult.Definition.XUnit)) ||
					 !validRange.Contains(XAxisUnit.Convert(limitResult.Definition.X2, limitResult.Definition.XUnit)))) {
					warnings.Add(new Notification(
						NotificationType.ConfigurationWarning,
						Strings.T("Notification_TargetedConfigurationWarning", FullName),
						Strings.T("Warning_LimitBeyondXRange", limitResult.Definition.Label))
					{ IsClearable = false }
					);
				}
			}

			LimitWarnings = warnings;
		}

		private void ValidateLimitResult(LimitResult limitResult) {
			ValidateLimitResults(new List<LimitResult> { limitResult });
		}

		private void ValidateLimitResults() {
			ValidateLimitResults(LimitResults);
		}

		/// <summary>
		/// Pushes the current axis keys and units to the decorator first, so redraws use them. A
		/// limit is valid only when it matches the measurement type and both its own units and the
		/// trace's units are in the type's allowed lists. Warnings and decorations are refreshed
		/// afterwards.
		/// </summary>
		private void ValidateLimitResults(List<LimitResult> limitResults) {
			if (PlotDecorator != null) {
				PlotDecorator.XAxisKey = XAxis.ToString();
				PlotDecorator.YAxisKey = YAxisKey;
				PlotDecorator.XDisplayUnit = XAxisUnit;
				PlotDecorator.YDisplayUnit = Format;
			}

			var validXUnits = LimitViewModel.GenerateXUnits(Type);
			var validYUnits = LimitViewModel.GenerateYUnits(Type);

			foreach (var limitResult in limitResults) {
				var limit = limitResult.Definition;

				var limitXUnit = limit.XUnit;
				var limitYUnit = limit.YUnit;
				var xAxisUnit = XAxisUnit;
				var format = Format;

				// Is this limit suitable for the current trace configuration?
				bool limitIsValid =
					limit.IsValid &&
					Type == limit.MeasurementType &&
					validXUnits.Contains(limitXUnit) && validXUnits.Contains(xAxisUnit) &&
					validYUnits.Contains(limitYUnit) && validYUnits.Contains(format);

				// Dynamically pass or fail based on power setpoints
				if (limitIsValid && limitYUnit != format) {
					switch (limit.Type) {
						case LimitType.Minimum:
						case LimitType.Maximum:
							{
								double v = format.Convert(limit.Y1, limitYUnit, PowerSetpoint1_dBm, PowerSetpoint2_dBm);
								limitIsValid = !double.IsNaN(v) && !double.IsInfinity(v) && !(format == Unit.VSWR && (v < MIN_VSWR || MAX_VSWR < v));
								break;
							}

						case LimitType.Tolerance:
							{
								// Both band edges are converted. For example, Y1 = -10 with
								// tolerance 3 converts -7 and -13. They fail if either is NaN, if
								// both are infinite, or in VSWR if the lower edge is below 1.
								double v = format.Convert(limit.Y1 + Math.Abs(limit.Tolerance), limitYUnit, PowerSetpoint1_dBm, PowerSetpoint2_dBm);
								double u = format.Convert(limit.Y1 - Math.Abs(limit.Tolerance), limitYUnit, PowerSetpoint1_dBm, PowerSetpoint2_dBm);
								limitIsValid = !double.IsNaN(v) && !double.IsNaN(u)
									&& (!double.IsInfinity(v) || !double.IsInfinity(u))
									&& (format != Unit.VSWR || u >= 1);
								break;
							}

						case LimitType.Ripple:
							limitIsValid = (format != Unit.VSWR);
							break;
					}
				}

				limitResult.IsValid = limitIsValid;
			}

			UpdateLimitWarnings();

			if (PlotDecorator != null) {
				PlotDecorator.RedrawDecorations();
			}
		}

		/// <summary>
		/// Evaluates only valid results against the current points, under the series lock. Invalid
		/// results keep their previous state, then the overall pass state is recomputed.
		/// </summary>
		void UpdateLimitResults() {
			lock (m_series) {
				foreach (var limitResult in LimitResults) {
					if (limitResult.IsValid) {
						limitResult.Update(Points.Select(p => new PointD(p.X, p.Y)), XAxisUnit, Format, PowerSetpoint1_dBm, PowerSetpoint2_dBm);
					}
				}
			}

			UpdateIsLimitsPassing();
		}

		/// <summary>
		/// Single-result form of UpdateLimitResults, used when one limit definition changes.
		/// </summary>
		void UpdateLimitResult(LimitResult limitResult) {
			if (limitResult.IsValid) {
				lock (m_series) {
					limitResult.Update(Points.Select(p => new PointD(p.X, p.Y)), XAxisUnit, Format, PowerSetpoint1_dBm, PowerSetpoint2_dBm);
				}
			}

			UpdateIsLimitsPassing();
		}

		/// <summary>
		/// Any failure gives false and ends the loop. Otherwise any undetermined result gives null.
		/// No results gives true.
		/// </summary>
		void UpdateIsLimitsPassing() {
			bool? isLimitsPassing = true;

			foreach (var result in LimitResults) {
				if (false == result.IsPassing) {
					isLimitsPassing = false;
					break;
				} else if (result.IsPassing == null) {
					isLimitsPassing = null;
				}
			}

			IsLimitsPassing = isLimitsPassing;
		}

		void OnMarkerPropertyChanged(object sender, PropertyChangedEventArgs e) {
			var marker = (MarkerModel)sender;

			switch (e.PropertyName) {
				// A Y change re-reads the trace through Update(this). An X change calls
				// Update(null). Both only redraw, with no data update.
				case "YValue":
					lock (m_series) { marker.Update(this); }
					InvalidatePlot(updateData: false);
					break;

				case "XValue":
					lock (m_series) { marker.Update(null); }
					InvalidatePlot(updateData: false);
					break;

				case "IsVisible":
				case "Reference":
					InvalidatePlot(updateData: false);
					break;
			}
		}

		/// <summary>
		/// The delegate is copied to a local first, so an unsubscribe between the check and the
		/// call cannot leave it null.
		/// </summary>
		void FireUpdateSources() {
			var updateSources = UpdateSources;

			if (updateSources != null) {
				updateSources(this, EventArgs.Empty);
			}
		}

		void OnAppStatePropertyChanged(object sender, PropertyChangedEventArgs e) {
			string propertyName = e.PropertyName;

			// An empty property name means all properties changed. Otherwise only a unit change
			// for the current axis type matters.
			if (string.IsNullOrEmpty(propertyName) ||
				(propertyName == "FrequencyUnit" && XAxisType.Frequency == XAxis) ||
				(propertyName == "DistanceUnit" && XAxisType.Distance == XAxis) ||
				(propertyName == "TimeUnit" && XAxisType.Time == XAxis)) {
				m_formatFunction.XUnit = XAxisUnit;

				ValidateLimitResults();
				// Passing this as sender matches none of the buffers, so the series points are not
				// rebuilt. Only the axis scroll, limits and redraw run.
				OnNextOutput(this, EventArgs.Empty);
			}
		}

		void OnLimitPropertyChanged(object sender, PropertyChangedEventArgs e) {
			if (e.PropertyName != "Label") {
				// Results are matched to the changed definition by reference. A label change is
				// ignored.
				var limitResult = LimitResults.FirstOrDefault(r => r.Definition == sender);

				if (limitResult != null) {
					ValidateLimitResult(limitResult);
					UpdateLimitResult(limitResult);
				}
			}
		}

		void OnModePropertyChanged(object sender, PropertyChangedEventArgs e) {
			var propertyName = e.PropertyName;

			// A trigger change can switch continuous mode on or off, which can move a single-point
			// trace to or from the time axis. Sources are updated only if the axis actually
			// changed.
			if (string.IsNullOrEmpty(propertyName) || propertyName == "Trigger") {
				var oldXAxis = XAxis;
				UpdateXAxis();

				if (oldXAxis != XAxis) {
					FireUpdateSources();
				}
			}
		}

		void OnChannelPropertyChanged(object sender, PropertyChangedEventArgs e) {
			var propertyName = e.PropertyName;

			// The subplot count changes Subplot and therefore the Y axis key.
			if (string.IsNullOrEmpty(propertyName) || propertyName == "Subplots") {
				UpdateYAxis();
			}
		}

		void OnLowMemory(object sender, EventArgs e) {
			// Only time traces are trimmed. The value-over-time stage drops the first half of the
			// current output points (for example, 40000 leaves 20000), reprocesses, and a garbage
			// collection is forced.
			if (XAxisType.Time == XAxis) {
				if (OutputData == null) {
					return;
				}

				int trim = OutputData.Points.Count / 2;
				m_singlePointTimeTraceFunction.TrimStart(trim);
				m_singlePointTimeTraceFunction.Process();

				GC.Collect();
			}
		}

		#endregion

		#endregion
	}
}
