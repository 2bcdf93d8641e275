using GalaSoft.MvvmLight;
using OxyPlot;
using OxyPlot.Axes;
using System;
using System.Collections.Generic;
using System.Linq;
using Mirotix.Platform.Plots;
using MarkerType = Mirotix.Platform.Plots.MarkerType;
using Mirotix.Platform.Units;

namespace IVAApp
{
	/// <summary>
	/// A display piece of marker information
	/// </summary>
	public class MarkerModel : ObservableObject
	{
		/// <summary>
		/// Create a new, empty marker model
		/// </summary>
		public MarkerModel()
			: this(ConfigurationManager.NewId())
		{
		}

		/// <summary>
		/// Create a new, empty marker model
		/// </summary>
		/// <param name="id"></param>
		public MarkerModel(string id)
			: this(new Marker(id))
		{
		}

		/// <summary>
		/// Create a new marker model from an existing marker
		/// </summary>
		/// <param name="marker"></param>
		public MarkerModel(Marker marker)
		{
			m_marker = marker;

			// Forwards every property change from the wrapped marker so that views bound to this
			// model refresh.
			this.m_marker.PropertyChanged += (s, e) =>
			{
				// if the type was changed to a local min or max
				// need to set x and y to a reasonable y value
				if (e.PropertyName == TypePropertyName)
				{
					// Resets the position when the type changes. LocalMax gets a low threshold of
					// -150 and LocalMin a high one of 30, so the extrema filters in Update let
					// nearly every extremum through.
					switch (m_marker.Type)
					{
						case MarkerType.LocalMax:
						case MarkerType.LocalMin:
							XValue = 0;
							YValue = m_marker.Type == MarkerType.LocalMax ? -150 : 30;
							break;
						default:
							XValue = YValue = 0;
							break;
					}
				}
				RaisePropertyChanged(e.PropertyName);
			};

			// Only X is copied. YValue comes from the local-extremum threshold below, or stays 0.
			m_xValue = marker.X;

			if (this.m_marker.Type == MarkerType.LocalMax)
			{
				this.m_yValue = -150;
			}

			if (this.m_marker.Type == MarkerType.LocalMin)
			{
				this.m_yValue = 30;
			}
		}

		/// <summary>
		/// Unique identifier of the marker
		/// </summary>
		public string Id
		{
			get { return m_marker.Id; }
		}

		public const string TypePropertyName = "Type";

		/// <summary>
		/// Type of the marker
		/// </summary>
		public MarkerType Type
		{
			get { return m_marker.Type; }
			set { m_marker.Type = value; }
		}

		public const string IsVisiblePropertyName = "IsVisible";

		/// <summary>
		/// Whether the marker should be visible on plots
		/// </summary>
		public bool IsVisible
		{
			get { return m_marker.IsVisible; }
			set { m_marker.IsVisible = value; }
		}

		public const string XPropertyName = "X";

		/// <summary>
		/// Current X value of the marker measured as the X value of the given axis
		/// </summary>
		public double X
		{
			get { return m_marker.X; }
		}

		public const string YPropertyName = "Y";

		/// <summary>
		/// Current Y value of the marker measured as the Y value of the associated reference
		/// </summary>
		public double Y
		{
			get { return m_marker.Y; }
		}

		public double RelX
		{
			get { return m_marker.RelX; }
		}

		public double RelY
		{
			get { return m_marker.RelY; }
		}

		internal String ReferenceID
		{
			get;
			set;
		}

		public const string ReferencePropertyName = "Reference";
		MarkerModel m_reference;

		/// <summary>
		/// Marker whose y position will be measured by this marker model
		/// </summary>
		public MarkerModel Reference
		{
			get { return m_reference; }
			set
			{
				if (m_reference != value)
				{
					m_reference = value;
					// Keeps the wrapped markers' reference chain the same as the models' chain.
					m_marker.Reference = value == null ? null : value.m_marker;
				}
			}
		}

		public const string XValuePropertyName = "XValue";
		double m_xValue;

		/// <summary>
		/// X value of the marker (only used when it is an absolute marker)
		/// </summary>
		public double XValue
		{
			get { return m_xValue; }
			set
			{
				// Only Absolute markers push the value to the marker; for the other types, XValue
				// is the target X that Update snaps to the nearest markable point.
				if (Set(XValuePropertyName, ref m_xValue, value))
				{
					if (Type == MarkerType.Absolute)
					{
						m_marker.X = m_xValue;
					}
				}
			}
		}

		public const string YValuePropertyName = "YValue";
		double m_yValue;

		/// <summary>
		/// Y value of the marker (only used when it is an absolute marker)
		/// </summary>
		public double YValue
		{
			get { return m_yValue; }
			set
			{
				if (Set(YValuePropertyName, ref m_yValue, value))
				{
					if (Type == MarkerType.Absolute)
					{
						m_marker.Y = m_yValue;
					}
				}
			}
		}

		public const string XAxisPropertyName = "XAxis";
		XAxisType? m_xAxis;

		/// <summary>
		/// Which axis to interpret the x value in (and which axis to measure at absolute marker's x value)
		/// </summary>
		public XAxisType? XAxis
		{
			get { return m_xAxis; }
			set { Set(XAxisPropertyName, ref m_xAxis, value); }
		}

		/// <summary>
		/// X units
		/// </summary>
		public Unit XUnit { get; set; }

		/// <summary>
		/// Y units
		/// </summary>
		public Unit Format { get; set; }

		/// <summary>
		/// True only if m_markablePositions contains one or more data points.
		/// </summary>
		public bool IsValid
		{
			get
			{
				// Absolute markers are placed directly and need no trace data.
				if (MarkerType.Absolute == this.Type)
				{
					return true;
				}

				if (m_markablePositions == null)
				{
					return false;
				}

				return m_markablePositions.Count > 0;
			}
		}

		/// <summary>
		/// Update the marker with respect to a trace (if that trace is 
		/// needed to update the position of the marker)
		/// </summary>
		/// <param name="trace">Trace to grab data from</param>
		public void Update(TraceModel trace = null)
		{
			//recompute m_markablePositions
			if (trace != null)
			{
				switch (this.Type)
				{
					case MarkerType.Value:
						this.m_markablePositions = trace.Points;
						break;
					case MarkerType.Max:
						if (trace.Plot != null)
						{
							// Only points strictly inside the visible axis range count, so the
							// peak is the highest point on screen. If the axis is not found, xAxis
							// is null and this throws.
							Axis xAxis = trace.Plot.GetAxisOrDefault(trace.XAxis.ToString(), null);
							this.m_markablePositions = new List<DataPoint>();
							List<DataPoint> validPositions =
								trace.Points.Where(p => p.X > xAxis.ActualMinimum &&
															p.X < xAxis.ActualMaximum).ToList();
							if (validPositions.Count() > 0)
							{
								// On ties the later point wins, because the comparison is strict.
								this.m_markablePositions.Add(validPositions.Aggregate((i, j) => i.Y > j.Y ? i : j));
							}
						}
						break;
					case MarkerType.Min:
						if (trace.Plot != null)
						{
							Axis xAxis = trace.Plot.GetAxisOrDefault(trace.XAxis.ToString(), null);
							this.m_markablePositions = new List<DataPoint>();
							List<DataPoint> validPositions =
								trace.Points.Where(p => p.X > xAxis.ActualMinimum &&
															p.X < xAxis.ActualMaximum).ToList();
							if (validPositions.Count() > 0)
							{
								this.m_markablePositions.Add(validPositions.Aggregate((i, j) => i.Y < j.Y ? i : j));
							}
						}
						break;
					case MarkerType.LocalMax:
						// YValue acts as a threshold here: only maxima at or above it are kept.
						// For minima, only points at or below it are kept.
						m_markablePositions = trace.Maxima.Where(p => p.Y >= YValue).ToList();

						break;
					case MarkerType.LocalMin:
						m_markablePositions = trace.Minima.Where(p => p.Y <= YValue).ToList();
						break;
					default:
						// Leaves the marker unmoved, because the return skips the positioning
						// step.
						m_markablePositions = null;
						return;
				}
			}

			// position self at current XValue
			if (this.m_markablePositions != null)
			{
				DataPoint min = DataPoint.Undefined;
				foreach (var v in this.m_markablePositions)
				{
					// Stops at the first point that is no closer than the best so far. This picks
					// the nearest point only when the list runs in X order, with distance falling
					// and then rising. For XValue 5 and X values 1, 4, 7, it picks 4.
					if (min.IsDefined() && !(Math.Abs(XValue - v.X) < Math.Abs(XValue - min.X)))
					{
						break;
					}
					min = v;
				}
				if (min.IsDefined())
				{
					this.m_marker.X = min.X;
					this.m_marker.Y = min.Y;
				}
				else
				{
					// Runs only for the default type, when no position is available.
					if (Type == default(MarkerType))
					{
						// If the markable positions is empty, it's probably because a trace
						//  is being changed. Here we update the marker's position such that
						//  it tries to stay in the same spot.
						m_marker.X = XValue;
						// Never update Y, because that might screw things up if the marker
						// is a child of another Y-referencing marker.  Y should only be set
						// when it is parented by the axis.
					}
				}
			}

		}

		/// <summary>
		/// Adjust the marker along an axis
		/// </summary>
		/// <param name="channel">Channel the adjustment is being made</param>
		/// <param name="trace">Trace measurement being made</param>
		/// <param name="amount">Adjustment amount</param>
		public void Adjust(ChannelModel channel, TraceModel trace, double amount)
		{
			var appState = AppResources.ConfigurationManager.AppState;

			// first have to see what kind of marker we've got...
			switch (Type)
			{
				case MarkerType.Value:
				case MarkerType.LocalMax:
				case MarkerType.LocalMin:
					{
						double minX;
						double maxX;

						switch (trace.XAxis)
						{
							case XAxisType.Distance:
								{
									minX = 0;
									maxX = Units.Convert(appState.DistanceUnit,
										trace.DTFRange_m, Unit.m);
									break;
								}
							case XAxisType.Frequency:
								{
									minX = Units.Convert(appState.FrequencyUnit,
										trace.Range_kHz.Start, Unit.kHz);
									maxX = Units.Convert(appState.FrequencyUnit,
										trace.Range_kHz.End, Unit.kHz);
									break;
								}
							case XAxisType.Time:
								{
									minX = 0;
									maxX = double.PositiveInfinity;
									break;
								}
							default:
								{
									throw new ArgumentOutOfRangeException(
										"Invalid XAxisType: {0}",
										trace.XAxis.ToString());
								}
						}

						Axis xAxis = trace.Plot.GetAxisOrDefault(trace.XAxis.ToString(), null);

						// One step is 1/200 of the visible span. For an axis from 0 to 1000,
						// amount 3 moves the marker by 15.
						double increment = (xAxis.ActualMaximum - xAxis.ActualMinimum) / 200.0;

						// Clamped to the trace's range, converted to display units. A time axis
						// has no upper limit.
						XValue = Math.Max(minX, Math.Min(XValue + (increment * amount), maxX));

						break;
					}
			}
		}

		Marker m_marker;
		List<DataPoint> m_markablePositions;
	}

	public static class MarkerModelExtensions
	{
		/// <summary>
		/// Unwraps a list of markers to enable state storage
		/// </summary>
		public static List<Marker> Unwrap(this IList<MarkerModel> markerModels)
		{
			// The references are saved as ids first and resolved after every copy exists, so a
			// marker can refer to one later in the list.
			var markers = new List<Marker>();
			var refs = new List<String>();
			foreach (var model in markerModels)
			{
				refs.Add(model.Reference == null ? null : model.Reference.Id);
				markers.Add(new Marker(model.Id)
				{
					Type = model.Type,
					IsVisible = model.IsVisible,
					X = model.X,
					Y = model.Y
				});
			}

			for (int i = 0; i < markers.Count; ++i)
			{
				if (!String.IsNullOrWhiteSpace(refs[i]))
				{
					// If the id is not in the list, Find returns null and the reference is
					// dropped.
					markers[i].Reference = markers.Find((m) => m.Id == refs[i]);
				}
			}

			return markers;
		}

		/// <summary>
		/// Wraps a list of markers to initialize models
		/// </summary>
		/// <returns></returns>
		public static List<MarkerModel> Wrap(this IList<Marker> markers)
		{
			var markerModels = new List<MarkerModel>();
			var refs = new List<String>();

			foreach (Marker marker in markers)
			{
				refs.Add(marker.Reference == null ? null : marker.Reference.Id);
				// Each marker is copied, so the models do not share the stored instances.
				markerModels.Add(new MarkerModel(new Marker(marker)));
			}

			for (int i = 0; i < markerModels.Count; ++i)
			{
				if (!String.IsNullOrWhiteSpace(refs[i]))
				{
					markerModels[i].Reference =
						markerModels.Find((m) => m.Id == refs[i]);
				}
			}

			return markerModels;
		}
	}
}
