using System;
using System.ComponentModel;
using Mirotix.Platform.Units;

namespace Mirotix.Platform.Plots
{
	/// <summary>
	/// Definition for a limit used in a plot
	/// </summary>
	public class Limit : System.ComponentModel.INotifyPropertyChanged
	{
		#region Members

		string m_label;
		double m_x1;
		double m_x2;
		double m_y1;
		double m_y2;
		double m_ripple;
		double m_tolerance;
		LimitType m_type;
		MeasurementType m_measurementType;
		Unit m_xUnit;
		Unit m_yUnit;

		#endregion // Members

		#region Constructors

		/// <summary>
		/// Constructs a <see cref="Limit"/>
		/// </summary>
		/// <param name="id">A unique ID for this limit</param>
		public Limit(string id)
		{
			Id = id;
		}

		#endregion // Constructors

		#region INotifyPropertyChanged Members

		/// <summary>
		/// <see cref="INotifyPropertyChanged.PropertyChanged"/>
		/// </summary>
		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

		#endregion // INotifyPropertyChanged Members

		#region Properties

		/// <summary>
		/// Gets a unique ID for this limit
		/// </summary>
		public string Id
		{
			get;
			private set;
		}

		/// <summary>
		/// Gets or sets a text label for this limit
		/// </summary>
		public string Label
		{
			get
			{
				return m_label;
			}
			set
			{
				if (m_label != value)
				{
					m_label = value;
					FirePropertyChanged("Label");
				}
			}
		}

		/// <summary>
		/// Gets a value indicating whether this limit is infininte along the X axis
		/// </summary>
		public bool IsInfiniteX
		{
			get
			{
				// One infinite bound is enough to make the whole limit span every X.
				// LimitResult.Update then ignores the other, finite bound.
				return Double.IsInfinity(X1) || Double.IsInfinity(X2);
			}
		}

		/// <summary>
		/// Gets or sets the left X-bound for this limit (inclusive).
		/// </summary>
		public double X1
		{
			get
			{
				return m_x1;
			}
			set
			{
				// Equal values raise no event. Because NaN never equals itself, assigning NaN
				// raises PropertyChanged on every set.
				if (m_x1 != value)
				{
					m_x1 = value;
					FirePropertyChanged("X1");
				}
			}
		}

		/// <summary>
		/// Gets or sets the right X-bound for this limit (inclusive).
		/// </summary>
		public double X2
		{
			get
			{
				return m_x2;
			}
			set
			{
				if (m_x2 != value)
				{
					m_x2 = value;
					FirePropertyChanged("X2");
				}
			}
		}

		/// <summary>
		/// Gets or sets the left Y-coordinate of this limit.  For <see cref="LimitType.Minimum"/>, <see cref="LimitType.Maximum"/> and <see cref="LimitType.Tolerance"/>,
		/// this indicates the left half of the flat line.  For <see cref="LimitType.Ripple"/>, this is ignored when testing the limit, however this value
		/// indicates the starting 'height' for plotting purposes.
		/// </summary>
		public double Y1
		{
			get
			{
				return m_y1;
			}
			set
			{
				if (m_y1 != value)
				{
					m_y1 = value;
					FirePropertyChanged("Y1");
				}
			}
		}

		/// <summary>
		/// Gets or sets the right Y-coordinate of this limit.  For <see cref="LimitType.Minimum"/>, <see cref="LimitType.Maximum"/> and <see cref="LimitType.Tolerance"/>,
		/// this indicates the right half of the flat line.  For <see cref="LimitType.Ripple"/>, this is ignored.
		/// </summary>
		public double Y2
		{
			get
			{
				return m_y2;
			}
			set
			{
				if (m_y2 != value)
				{
					m_y2 = value;
					FirePropertyChanged("Y2");
				}
			}
		}

		/// <summary>
		/// Gets or sets the ripple compared to the trace for this limit.  Applicable only to <see cref="LimitType.Ripple"/> limits, this value
		/// indicates the maximum ripple, or bumpyness, of the trace.  The ripple is determined by the maximum difference between the maximum and
		/// minimum values found in the trace.
		/// </summary>
		public double Ripple
		{
			get
			{
				return m_ripple;
			}
			set
			{
				if (m_ripple != value)
				{
					m_ripple = value;
					FirePropertyChanged("Ripple");
				}
			}
		}

		/// <summary>
		/// Gets or sets the tolerance compared to this limits absolute Y value.  Applicable only to <see cref="LimitType.Tolerance"/> limits, this value
		/// indicates the 'fuzziness' allowed around the flat line.  The tolerance is applied to the maximum and minimum values found in the trace using
		/// <see cref="Math.Max(double,double)"/> and <see cref="Math.Min(double,double)"/>.
		/// </summary>
		public double Tolerance
		{
			get
			{
				return m_tolerance;
			}
			set
			{
				if (m_tolerance != value)
				{
					m_tolerance = value;
					FirePropertyChanged("Tolerance");
				}
			}
		}

		/// <summary>
		/// Gets or sets the type of limit this object defines
		/// </summary>
		public LimitType Type
		{
			get
			{
				return m_type;
			}
			set
			{
				if (m_type != value)
				{
					m_type = value;
					FirePropertyChanged("Type");
				}
			}
		}

		/// <summary>
		/// Gets or sets a value indicating the type of measurement this limit is valid for
		/// </summary>
		public MeasurementType MeasurementType
		{
			get
			{
				return m_measurementType;
			}
			set
			{
				if (m_measurementType != value)
				{
					m_measurementType = value;
					FirePropertyChanged("MeasurementType");
				}
			}
		}

		/// <summary>
		/// Gets or sets the X unit for the <see cref="X1"/>, <see cref="X2"/> values.
		/// </summary>
		public Unit XUnit
		{
			get
			{
				return m_xUnit;
			}
			set
			{
				if (m_xUnit != value)
				{
					m_xUnit = value;
					FirePropertyChanged("XUnit");
				}
			}
		}

		/// <summary>
		/// Gets or sets the Y unit for <see cref="Y1"/>, <see cref="Y2"/>, <see cref="Ripple"/>, <see cref="Tolerance"/> values.
		/// </summary>
		public Unit YUnit
		{
			get
			{
				return m_yUnit;
			}
			set
			{
				if (m_yUnit != value)
				{
					m_yUnit = value;
					FirePropertyChanged("YUnit");
				}
			}
		}

		/// <summary>
		/// Gets a value indicating whether the values contained in this limits properties may be reliably sent to <see cref="Test(LimitResult, Unit, double?, double?)"/>.
		/// </summary>
		public bool IsValid
		{
			get
			{
				switch (Type)
				{
					case LimitType.Minimum:
					case LimitType.Maximum:
						// Test compares only against Y1, so a minimum or maximum must be a flat,
						// finite line with Y1 == Y2. With VSWR as the Y unit, Y1 must also be at
						// least 1.0.
						return !Double.IsNaN(Y1) && !Double.IsInfinity(Y1)
							&& !Double.IsNaN(Y2) && !Double.IsInfinity(Y2)
							&& Y1 == Y2 && (YUnit != Unit.VSWR || Y1 >= 1.0);

					case LimitType.Tolerance:
						return !Double.IsNaN(Y1) && !Double.IsInfinity(Y1)
							&& !Double.IsNaN(Y2) && !Double.IsInfinity(Y2)
							&& !Double.IsNaN(Tolerance) && !Double.IsInfinity(Tolerance)
							&& Y1 == Y2 && (YUnit != Unit.VSWR || Y1 >= 1.0);

					case LimitType.Ripple:
						// A ripple limit is judged only on the size of Ripple, so Y1, Y2 and
						// Tolerance are not checked.
						return !Double.IsNaN(Ripple) && !Double.IsInfinity(Ripple);

					default:
						// A LimitType not handled here throws rather than being reported as
						// invalid.
						throw new InvalidEnumArgumentException("Type", (int) Type, typeof(LimitType));
				}
			}
		}

		#endregion // Properties

		#region Methods

		/// <summary>
		/// Tests a <see cref="LimitResult"/> with this limit.
		/// </summary>
		/// <param name="currentResult">Result containing a populated <see cref="LimitResult.Maximum"/>, <see cref="LimitResult.Minimum"/> and <see cref="LimitResult.Average"/> values.</param>
		/// <param name="resultYUnit">Y unit of the <paramref name="currentResult"/></param>
		/// <param name="p1_dBm">When Y unit is dBm RX1 power is this value</param>
		/// <param name="p2_dBm">When Y unit is dBm RX2 power is this value</param>
		/// <returns>True if the limit passes, false if the limit fails, null if the currentResult does not currently have the properties populated that are required to test the limit (ie. Maximum/Minimum/Average values are not yet populated</returns>
		public bool? Test(LimitResult currentResult, Unit resultYUnit, double? p1_dBm, double? p2_dBm)
		{
			// Callers should check IsValid first, because an invalid limit throws here instead of
			// returning null.
			if (!IsValid)
				throw new InvalidOperationException("An invalid limit cannot be tested");

			switch (Type)
			{
				case LimitType.Maximum:
					if (!currentResult.Maximum.HasValue)
						return null;
					// The trace value is converted from resultYUnit to YUnit before it is compared
					// with Y1. A maximum exactly equal to Y1 passes.
					return UnitExtensions.Convert(YUnit, currentResult.Maximum.Value.Y, resultYUnit, p1_dBm, p2_dBm) <= Y1;

				case LimitType.Minimum:
					if (!currentResult.Minimum.HasValue)
						return null;
					// A minimum exactly equal to Y1 passes.
					return UnitExtensions.Convert(YUnit, currentResult.Minimum.Value.Y, resultYUnit, p1_dBm, p2_dBm) >= Y1;

				case LimitType.Tolerance:
				{
					if (!currentResult.Maximum.HasValue || !currentResult.Minimum.HasValue)
						return null;

					// As in the minimum and maximum cases, the RX powers are passed to the
					// conversion here.
					double maximum = UnitExtensions.Convert(YUnit, currentResult.Maximum.Value.Y, resultYUnit, p1_dBm, p2_dBm);
					double minimum = UnitExtensions.Convert(YUnit, currentResult.Minimum.Value.Y, resultYUnit, p1_dBm, p2_dBm);

					// Math.Abs makes a negative Tolerance give the same band. For example, Y1 = 10
					// with Tolerance = -2 gives 8..12, so a trace from 9 to 11.5 passes.
					double max = Y1 + Math.Abs(Tolerance);
					double min = Y1 - Math.Abs(Tolerance);

					// Math.Max and Math.Min keep the test correct even if the unit conversion
					// reverses the order of the two values.
					return (Math.Max(maximum, minimum) <= max) && (Math.Min(maximum, minimum) >= min);
				}

				case LimitType.Ripple:
				{
					if (!currentResult.Maximum.HasValue || !currentResult.Minimum.HasValue)
						return null;

					double maximum = UnitExtensions.Convert(YUnit, currentResult.Maximum.Value.Y, resultYUnit, p1_dBm, p2_dBm);
					double minimum = UnitExtensions.Convert(YUnit, currentResult.Minimum.Value.Y, resultYUnit, p1_dBm, p2_dBm);

					// The comparison is strict, so a peak-to-peak span equal to Ripple fails. For
					// example, max 3 and min 1 with Ripple 2 gives 2 < 2, which is false.
					return Math.Abs(maximum - minimum) < Math.Abs(Ripple);
				}

				default:
					throw new InvalidEnumArgumentException("Type", (int)Type, typeof(LimitType));
			}
		}

		/// <summary>
		/// Fires a <see cref="INotifyPropertyChanged.PropertyChanged"/> event
		/// </summary>
		/// <param name="propertyName">Name of the property that changed</param>
		private void FirePropertyChanged(string propertyName)
		{
			// Copying the handler to a local means an unsubscribe between the null check and the
			// call cannot cause a null dereference.
			var handler = PropertyChanged;
			if (handler != null)
				handler(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
		}

		#endregion // Methods
	}
}
