using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Mirotix.Platform.Units;

namespace Mirotix.Platform.Plots
{
	/// <summary>
	/// Encapsulates results within a limit.  This class <b>DOES</b> implement <see cref="INotifyPropertyChanged"/>
	/// </summary>
	public class LimitResult : INotifyPropertyChanged
	{
		#region Fields

		private PointD? m_maximum;
		private PointD? m_minimum;
		private double? m_average;
		private bool? m_isPassing;
		private bool m_isValid;

		#endregion // Fields

		#region Constructors

		/// <summary>
		/// Constructs a <see cref="LimitResult"/> object
		/// </summary>
		/// <param name="limit">Limit definition</param>
		public LimitResult(Limit limit)
		{
			Definition = limit;
			// A result starts valid so that the first Update is processed.
			IsValid = true;
		}

		#endregion // Constructors

		#region INotifyPropertyChanged Members

		public event PropertyChangedEventHandler PropertyChanged;

		#endregion // INotifyPropertyChanged Members

		#region Properties

		/// <summary>
		/// Gets the definition of this limit
		/// </summary>
		public Limit Definition
		{
			get;
			private set;
		}

		/// <summary>
		/// Gets a value indicating the coordinates of the maximum value found within this limit
		/// </summary>
		public PointD? Maximum
		{
			get
			{
				return m_maximum;
			}
			private set
			{
				if (m_maximum != value)
				{
					m_maximum = value;
					FirePropertyChanged("Maximum");
				}
			}
		}

		/// <summary>
		/// Gets a value indicating the coordinates of the minimum value found within this limit
		/// </summary>
		public PointD? Minimum
		{
			get
			{
				return m_minimum;
			}
			private set
			{
				if (m_minimum != value)
				{
					m_minimum = value;
					FirePropertyChanged("Minimum");
				}
			}
		}

		/// <summary>
		/// Gets a value indicating the average value found within this limit
		/// </summary>
		public double? Average
		{
			get
			{
				return m_average;
			}
			private set
			{
				if (m_average != value)
				{
					m_average = value;
					FirePropertyChanged("Average");
				}
			}
		}

		/// <summary>
		/// Gets a value indicating whether this result passes with the limit.
		/// </summary>
		public bool? IsPassing
		{
			get
			{
				return m_isPassing;
			}
			private set
			{
				if (m_isPassing != value)
				{
					m_isPassing = value;
					FirePropertyChanged("IsPassing");
				}
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether this result instance is valid (when it is invalid, it is reported as not passing and is no longer updated);
		/// </summary>
		public bool IsValid
		{
			get
			{
				return m_isValid;
			}
			set
			{
				if (m_isValid != value)
				{
					m_isValid = value;
					// Invalidating a result forces IsPassing to false. Setting IsValid back to
					// true does not restore IsPassing until the next Update.
					if (!value)
						IsPassing = false;

					FirePropertyChanged("IsValid");
				}
			}
		}

		#endregion // Properties

		#region Methods

		/// <summary>
		/// Updates this result instance from the provided PointD trace points
		/// </summary>
		/// <param name="points">Trace points</param>
		/// <param name="xUnit">X unit of the sweep</param>
		/// <param name="yUnit">Y unit of the sweep</param>
		/// <param name="p1_dBm">When Y unit is dBm RX1 power is this value</param>
		/// <param name="p2_dBm">When Y unit is dBm RX2 power is this value</param>
		public void Update(IEnumerable<PointD> points, Unit xUnit, Unit yUnit, double? p1_dBm, double? p2_dBm)
		{
			// Invalid results are frozen: Maximum, Minimum, Average and IsPassing keep their last
			// values.
			if (!IsValid)
				return;

			PointD? maximum = null;
			PointD? minimum = null;

			double sum = 0.0;
			int count = 0;
			bool leftEdge = false;
			bool rightEdge = false;
			double start;
			double end;

			if (Definition.IsInfiniteX)
			{
				start = Double.NegativeInfinity;
				end = Double.PositiveInfinity;
			}
			else
			{
				// The limit's X bounds are converted into the sweep's X unit, so they can be
				// compared directly with point.X.
				start = UnitExtensions.Convert(xUnit, Definition.X1, Definition.XUnit);
				end = UnitExtensions.Convert(xUnit, Definition.X2, Definition.XUnit);
			}

			foreach (PointD point in points)
			{
				double x = point.X;
				double y = point.Y;

				// Both bounds are inclusive. Because y > max and y < min are strict, the first
				// point of several equal extremes is kept.
				if (x >= start && x <= end)
				{
					// maximum calculation
					if (maximum == null || y > maximum.Value.Y)
						maximum = new PointD(x, y);

					// minimum calculation
					if (minimum == null || y < minimum.Value.Y)
						minimum = new PointD(x, y);

					sum += y;
					count++;
				}

				// The edges record whether the trace reached at or before start and at or beyond
				// end. The break relies on ascending X, so any later points are never read.
				leftEdge = leftEdge || x <= start;
				if (x >= end)	// Assume points are in ascending order
				{
					rightEdge = true;
					break;
				}
			}

			this.Maximum = maximum;
			this.Minimum = minimum;
			// With no points in range, Average is null, and Maximum and Minimum stay null. Test
			// then returns null.
			this.Average = count > 0 ? (double?) (sum / count) : null;

			if (Definition.IsInfiniteX)
			{
				// An infinite range has no edges to reach, so the test result is used as is.
				this.IsPassing = Definition.Test(this, yUnit, p1_dBm, p2_dBm);
				return;
			}

			bool? isPassing = Definition.Test(this, yUnit, p1_dBm, p2_dBm);
			// A pass becomes null (undetermined) unless the trace reached both edges, because
			// unseen points could still fail. A failure always stands. For example, with a limit
			// of 1..5 and a trace ending at 3, a pass becomes null.
			this.IsPassing = (isPassing == true && (!leftEdge || !rightEdge)) ? null : isPassing;
		}

		/// <summary>
		/// Fires a <see cref="INotifyPropertyChanged.PropertyChanged"/> event
		/// </summary>
		/// <param name="propertyName">Name of the property that changed</param>
		private void FirePropertyChanged(string propertyName)
		{
			var handler = PropertyChanged;
			if (handler != null)
				handler(this, new PropertyChangedEventArgs(propertyName));
		}

		#endregion // Methods
	}
}
