using System;
using System.ComponentModel;
using Mirotix.Platform.Units;

namespace Mirotix.Platform.Plots
{
	/// <summary>
	/// A marker on a plot, positioned by coordinate.
	/// This class implements <see cref="INotifyPropertyChanged"/>.
	/// </summary>
	public class Marker : INotifyPropertyChanged
	{
		private MarkerType m_type;
		private bool m_isVisible;
		private double m_x;
		private double m_y;
		private Marker m_reference;

		/// <summary>
		/// <see cref="INotifyPropertyChanged.PropertyChanged"/>
		/// </summary>
		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Constructs a <see cref="Marker"/>
		/// </summary>
		/// <param name="id">Unique ID for this marker</param>
		public Marker(string id)
		{
			Id = id;
			// New markers start as Value markers and visible, with X, Y at 0 and no reference.
			Type = MarkerType.Value;
			IsVisible = true;
		}

		/// <summary>
		/// Constructs a clone <see cref="Marker"/>
		/// </summary>
		/// <param name="marker">Marker to clone from</param>
		public Marker(Marker marker)
		{
			// The clone shares the same Reference instance rather than copying it. Subscribers to
			// PropertyChanged are not carried over.
			Id = marker.Id;
			Type = marker.Type;
			IsVisible = marker.IsVisible;
			X = marker.X;
			Y = marker.Y;
			Reference = marker.Reference;
		}

		/// <summary>
		/// Gets a unique ID of this marker
		/// </summary>
		public string Id
		{
			get;
			private set;
		}

		/// <summary>
		/// Gets or sets the <see cref="MarkerType"/> that should be displayed for this marker
		/// </summary>
		public MarkerType Type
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
		/// Gets or sets a value indicating whether this marker is visible.
		/// </summary>
		public bool IsVisible
		{
			get
			{
				return m_isVisible;
			}
			set
			{
				if (m_isVisible != value)
				{
					m_isVisible = value;
					FirePropertyChanged("IsVisible");
				}
			}
		}

		/// <summary>
		/// Gets or sets the X-coordinate of the marker.
		/// </summary>
		public double X
		{
			get
			{
				return m_x;
			}
			set
			{
				if (m_x != value)
				{
					m_x = value;
					FirePropertyChanged("X");
				}
			}
		}

		/// <summary>
		/// Gets or sets the Y-coordinate of the marker.
		/// </summary>
		public double Y
		{
			get
			{
				return m_y;
			}
			set
			{
				if (m_y != value)
				{
					m_y = value;
					FirePropertyChanged("Y");
				}
			}
		}

		/// <summary>
		/// Gets or sets the reference marker for this marker.  The <see cref="RelX"/> and <see cref="RelY"/> properties will:
		/// <list type="ul">
		///		<item>When the reference marker is set, reflect the value relative to the marker reference.</item>
		///		<item>When the reference marker is <i>null</i>, reflect the same values as <see cref="X"/> and <see cref="Y"/> respectively.</item>
		/// </list>
		/// </summary>
		public Marker Reference
		{
			get
			{
				return m_reference;
			}
			set
			{
				// Identity is compared, so assigning a different marker at the same coordinates
				// still raises the event.
				if (!ReferenceEquals(m_reference, value))
				{
					m_reference = value;
					FirePropertyChanged("Reference");
				}
			}
		}

		/// <summary>
		/// Gets a value indicating the relative X-coordinate of the marker against the <see cref="Reference"/>.
		/// </summary>
		public double RelX
		{
			// RelX and RelY never raise PropertyChanged themselves. Listeners must refresh them
			// when X, Y, Reference or the reference marker's own coordinates change.
			get
			{
				// Reference is read once, so the null check and the subtraction use the same
				// marker.
				var reference = Reference;
				// For example, X = 5 with a reference at X = 2 gives 3. With no reference, X is
				// returned unchanged.
				return reference == null ? X : X - reference.X;
			}
		}

		/// <summary>
		/// Gets a value indicating the relative Y-coordinate of the marker against the <see cref="Reference"/>.
		/// </summary>
		public double RelY
		{
			get
			{
				var reference = Reference;
				return reference == null ? Y : Y - reference.Y;
			}
		}

		/// <summary>
		/// Fires a <see cref="PropertyChanged"/> event
		/// </summary>
		/// <param name="propertyName">Name of the property that changed</param>
		private void FirePropertyChanged(string propertyName)
		{
			var handler = PropertyChanged;
			if (handler != null)
				handler(this, new PropertyChangedEventArgs(propertyName));
		}
	}
}
