using System;
using Mirotix.Platform;
using static Mirotix.Platform.Serializer;
using System.Linq;
using System.Collections.Generic;

namespace Gardezo.IVACore
{
	/// <summary>
	/// The <typeparamref name="CalPoint"/> class stores a calibration point
	/// for a power or magnitude measurement.
	/// </summary>
	[Serializable,Preserve(AllMembers = true)]
	public class CalPoint : ISerializable
	{ 
		/// <summary>
		/// Sized from the Property enum, so the enum values double as array indices.
		/// </summary>
		internal double[] m_values = new double[Enum.GetValues(typeof(Property)).Length];

		public enum Property { Raw, Power_dBm };

		/// <summary>
		/// The value of one property, as the interpolation in IVACalibration reads it.
		/// </summary>
		public double this[Property property]
		{
			get { return m_values[(int)property]; }
		}

		public CalPoint(double raw, double power_dBm)
		{
			Raw = raw;
			Power_dBm = power_dBm;
		}

		public CalPoint()
		{ }

		/// <summary>
		/// Provides access to the raw value at the calibration point.
		/// </summary>
		public double Raw						
		{
			get { return m_values[(int)Property.Raw]; }
			set { m_values[(int)Property.Raw] = value; }
		}

		/// <summary>
		/// Provides access to the engineering value (power_dBm) at the calibration point.
		/// </summary>
		public double Power_dBm			 
		{
			get { return m_values[(int)Property.Power_dBm]; }
			set { m_values[(int)Property.Power_dBm] = value; }
		}

		//Serializes all serializable members in the class order into byte[], using queue for precision
		public byte[] Serialize(Queue<Precision> precision)
		{
			List<byte> bytes = new List<byte>();

			// Raw is written as an unsigned 32-bit whole number, so fractions and negative values
			// do not survive a round trip.
			bytes.AddRange(Serializer.Serialize(Raw, Precision.Unsigned_32bit_0DP));
			bytes.AddRange(Serializer.Serialize(Power_dBm, Precision.Single));

			return bytes.ToArray();
		}

		//Deserializes all serializable members in the class order from byte[], using queue for precision
		public void Deserialize(byte[] bytes, ref int index, Queue<Precision> precision, int version)
		{
			// The read order and precisions must mirror Serialize exactly; the precision queue
			// parameter is ignored.
			Raw = Serializer.Deserialize<double>(bytes, ref index, Precision.Unsigned_32bit_0DP, 0);
			Power_dBm = Serializer.Deserialize<double>(bytes, ref index, Precision.Single, 0);
		}
	}
}
