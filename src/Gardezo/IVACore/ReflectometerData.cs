/*
 * Stores six-port reflectometer constants per frequency, separately for low and high LO injection,
 * and turns four measured port powers into a reflection coefficient or forward power. AddPoint
 * stores constants at one frequency; lookups go through GetConstants, which interpolates between
 * stored frequencies and memoises each result per side. Serialize and Deserialize use one fixed
 * field order, with Deserialize skipping fields by version and then deciding whether forward power
 * is available.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Gardezo.IVACommon;
using Mirotix.Platform;
using Mirotix.Platform.Calibration;
using Mirotix.Platform.Collections;
using static Mirotix.Platform.Serializer;

namespace Gardezo.IVACore
{
	//ISerializable is used to identify the parent class's serialization methods
	[Serializable, Preserve(AllMembers = true)]
	public class ReflectometerData :ICalibrationData, ISerializable
	{
		/// <summary>
		/// Deserialize sets this to true when any stored constants have a nonzero Kpwr;
		/// GetForwardPower_dBm throws while it is false.
		/// </summary>
		public bool ForwardPowerAvailable { get; set; }

		DateTime m_calDate;
		public DateTime CalibrationDate { get { return m_calDate; } set { m_calDate = value; } }

		double m_calTemp=BaseCalibration.DEFAULT_TEMPERATURE;
		public double CalibrationTemperature { get { return m_calTemp; } set { m_calTemp = value; } }

		double m_fpTemp=BaseCalibration.DEFAULT_TEMPERATURE;
		public double ForwardPowerCalibrationTemperature { get { return m_fpTemp; } set { m_fpTemp = value; } }

		bool m_forwardPower; 

		/// <summary>
		/// Stored constants keyed by frequency in kHz, one sorted list per side; both side keys are
		/// present from construction.
		/// </summary>
		Dictionary<LOInjectionSide, SerializableSortedList<double, SixPortConstants>> m_data = new Dictionary<LOInjectionSide, SerializableSortedList<double, SixPortConstants>>()
		{
			{ LOInjectionSide.Low, new SerializableSortedList<double, SixPortConstants>() },
			{ LOInjectionSide.High, new SerializableSortedList<double, SixPortConstants>() },
		};

		/// <summary>
		/// Interpolated constants keyed by the exact requested frequency; entries stay until
		/// ClearCache or Clear, and AddPoint and Deserialize leave earlier results in place.
		/// </summary>
		Dictionary<LOInjectionSide,SortedList<double, SixPortConstants>> m_cache = new Dictionary<LOInjectionSide, SortedList<double, SixPortConstants>>()
		{
			{ LOInjectionSide.Low, new SortedList<double, SixPortConstants>() },
			{ LOInjectionSide.High, new SortedList<double, SixPortConstants>() },
		};

		public Dictionary<LOInjectionSide, SerializableSortedList<double, SixPortConstants>> Data
		{
			get
			{
				// A new dictionary is returned on each call, so adding or replacing a side in it
				// does not change m_data.
				return new Dictionary<LOInjectionSide, SerializableSortedList<double, SixPortConstants>>()
				{
					{ LOInjectionSide.Low, new SerializableSortedList<double, SixPortConstants>(m_data[LOInjectionSide.Low]) },
					{ LOInjectionSide.High, new SerializableSortedList<double, SixPortConstants>(m_data[LOInjectionSide.High]) },
				};
			}
		}

		SerializableSortedList<double,double> m_lowTemps;
		SerializableSortedList<double,double> m_highTemps;

		public SerializableSortedList<double,double> LowTemp { get { return m_lowTemps; } }
		public SerializableSortedList<double, double> HighTemp{ get { return m_highTemps; } }

		/// <summary>
		/// Serialize and Deserialize build a fresh queue from these for each list, and the caller's
		/// precision queue is not used.
		/// </summary>
		Precision[] m_precisions = new Precision[] { Precision.Unsigned_32bit_0DP, Precision.Single };
		Precision[] m_precisionsTemp = new Precision[] { Precision.Unsigned_32bit_0DP, Precision.Signed_16bit_2DP };

		public ReflectometerData()
		{
			// A new object starts with one entry at key 0 holding the default low and high
			// coefficients; Deserialize seeds 0 → 0 instead.
			m_lowTemps = new SerializableSortedList<double, double> ();
			m_lowTemps.Add (0, BaseCalibration.FORWARD_POWER_DEFAULT_COEFFICIENT_LOW);
			m_highTemps = new SerializableSortedList<double, double> ();
			m_highTemps.Add (0, BaseCalibration.FORWARD_POWER_DEFAULT_COEFFICIENT_HIGH);
		}

		public bool AddPoint(double frequency_kHz, Dictionary<FiveCalStandard, Tuple<SixPortMeasurement, ComplexNumber>> calibrationMeasurements, LOInjectionSide loInjectionSide)
		{
			SixPortConstants constants = SixPortUtilities.CalculateConstants(calibrationMeasurements);
			// NaN constants are rejected and nothing is stored; a point already at that frequency
			// is replaced only on success.
			if (SixPortConstants.IsNaN(constants))
			{
				return false;
			}
			m_data[loInjectionSide][frequency_kHz] = constants;
			return true;
		}

		public ComplexNumber GetReflectionCoefficient(double frequency_kHz, double[] powers_dBm, LOInjectionSide loInjectionSide)
		{
			SixPortMeasurement measurement = new SixPortMeasurement(powers_dBm[0], powers_dBm[1], powers_dBm[2], powers_dBm[3]);
			SixPortConstants constants = GetConstants(frequency_kHz, loInjectionSide);
			ComplexNumber reflectionCoefficient = SixPortUtilities.GetReflectionCoefficient(measurement, constants);
			return reflectionCoefficient;
		}

		public Tuple<ComplexNumber, SixPortConstants, SixPortUtilities.QCircle[]> GetReflectionCoefficientAndDiagnostics(double frequency_kHz, double[] powers_dBm, LOInjectionSide loInjectionSide)
		{
			SixPortMeasurement measurement = new SixPortMeasurement(powers_dBm[0], powers_dBm[1], powers_dBm[2], powers_dBm[3]);
			SixPortConstants constants = GetConstants(frequency_kHz, loInjectionSide);
			ComplexNumber reflectionCoefficient = SixPortUtilities.GetReflectionCoefficient(measurement, constants);
			SixPortUtilities.QCircle[] qcircles = SixPortUtilities.GetQCircles(measurement, constants);
			return new Tuple<ComplexNumber, SixPortConstants, SixPortUtilities.QCircle[]>(reflectionCoefficient, constants, qcircles);
		}

		public void Clear()
		{
			m_data[LOInjectionSide.Low].Clear();
			m_data[LOInjectionSide.High].Clear();
			ClearCache ();
		}

		public void ClearCache()
		{
			m_cache[LOInjectionSide.Low].Clear();
			m_cache[LOInjectionSide.High].Clear();
		}

		public bool IsValid { get { return m_data[LOInjectionSide.Low].Count > 0 && m_data[LOInjectionSide.High].Count > 0; } }

		public double GetForwardPower_dBm(double frequency_kHz, LOInjectionSide side, double[] powers_dBm)
		{
			if (ForwardPowerAvailable == false)
			{
				throw new InvalidDataException("Forward power calibration is not available.");
			}
			SixPortConstants constants = GetConstants(frequency_kHz, side);
			// A null result from interpolation becomes an error naming the frequency and side.
			if (constants == null) throw new InvalidDataException(string.Format("Cannot interpolate for {0} kHz on {1} side", frequency_kHz, side));
			ComplexNumber gamma = GetReflectionCoefficient(frequency_kHz, powers_dBm, side);

			double[] linear = new double[4];
			for (int i = 0; i < 4; i++)
			{
				// dBm to linear milliwatts: 0 dBm gives 1, 10 dBm gives 10, −3 dBm about 0.5.
				linear[i] = Math.Pow(10, powers_dBm[i] / 10);
			}

			// Port 3 is divided by its norm term alone, while ports 0 to 2 are also scaled by q.
			// With gamma 0 each term is Norm(1), so four 0 dBm powers, q of 1 and Kpwr 0.25 give
			// sum 4 and 10·log10(1) = 0 dBm.
			double denominator = ComplexMath.Norm(1.0 + constants.A[3] * gamma);
			double sum = linear[3] / denominator;
			for (int i = 0; i < 3; i++)
			{
				denominator = constants.q[i] * ComplexMath.Norm(1.0 + constants.A[i] * gamma);
				sum += linear[i] / denominator;
			}

			double pwr_dBm = 10.0 * Math.Log10(constants.Kpwr * sum);

			return pwr_dBm;
		}

		public SixPortConstants GetMeasuredConstants(double frequency_kHz, LOInjectionSide loInjectionSide)
		{
			SixPortConstants c = null;
			// Exact-frequency lookup with no interpolation; returns null for a frequency that was
			// never added.
			m_data[loInjectionSide].TryGetValue(frequency_kHz, out c);
			return c;
		}

		private SixPortConstants GetConstants(double frequency_kHz, LOInjectionSide loInjectionSide)
		{
			SixPortConstants constants = null;
			// Check cache
			if (m_cache[loInjectionSide].TryGetValue(frequency_kHz, out constants))
			{
				return constants;
			}
			// On a miss, the side's keys and values are handed over as new lists in sorted order
			// on every call.
			constants = SixPortUtilities.Interpolate(frequency_kHz,m_data[loInjectionSide].Keys.ToList(),m_data[loInjectionSide].Values.ToList());
			m_cache[loInjectionSide][frequency_kHz] = constants;
			// Past 100,000 entries a warning prints once per thousand, at 101,000, 102,000 and so
			// on; nothing is evicted.
			if (m_cache[loInjectionSide].Count > 100000 && m_cache[loInjectionSide].Count % 1000 == 0)
			{
				Console.WriteLine("[ReflectometerData] WARNING: CACHE SIZE EXCEEDING {0}. MUST CLEAR!!!",m_cache[loInjectionSide].Count);
			}
			return constants;
		}

		//Serializes all serializable members in the class order into byte[], using queue for precision
		public byte[] Serialize(Queue<Precision> precision)
		{
			List<byte> bytes = new List<byte>();
			bytes.AddRange(Serializer.Serialize(m_calDate)); //ensures still compatible with version 1 Uses render value
			bytes.AddRange(Serializer.Serialize(m_calTemp, Precision.Single));
			bytes.AddRange(Serializer.Serialize (m_fpTemp, Precision.Single));


			// This order matches what Deserialize reads for version 5: date, two temperatures, low
			// and high temperature lists, then low and high constants.
			bytes.AddRange (Serializer.Serialize (m_lowTemps,new Queue<Precision> (m_precisionsTemp)));
			bytes.AddRange (Serializer.Serialize (m_highTemps, new Queue<Precision> (m_precisionsTemp)));

			bytes.AddRange(Serializer.Serialize(m_data[LOInjectionSide.Low], new Queue<Precision>(m_precisions)));
			bytes.AddRange(Serializer.Serialize(m_data[LOInjectionSide.High], new Queue<Precision>(m_precisions)));

			return bytes.ToArray();
		}


		//Deserializes all serializable members in the class order from byte[], using queue for precision
		public void Deserialize(byte[] bytes, ref int index, Queue<Precision> precision, int version)
		{
			m_calDate=Serializer.Deserialize<DateTime>(bytes, ref index, 0);
			// Defaults come first so that versions lacking these fields end with default
			// temperatures and single 0 → 0 temperature lists.
			m_calTemp = BaseCalibration.DEFAULT_TEMPERATURE;
			m_fpTemp = BaseCalibration.DEFAULT_TEMPERATURE;
			m_lowTemps = new SerializableSortedList<double, double> ();
			m_lowTemps.Add (0, 0);
			m_highTemps = new SerializableSortedList<double, double> ();
			m_highTemps.Add (0, 0);
			// Temperatures are read from version 3 onward; the temperature lists only for version
			// 5.
			if(version>2)
			{
				m_calTemp=Serializer.Deserialize<double>(bytes, ref index, Precision.Single, 0); 
				m_fpTemp=Serializer.Deserialize<double>(bytes, ref index, Precision.Single, 0); 
			}
			if (version == 5) {
				m_lowTemps=Serializer.Deserialize<SerializableSortedList<double,double>>(bytes, ref index,new Queue<Precision> (m_precisionsTemp),0);
				m_highTemps=Serializer.Deserialize<SerializableSortedList<double,double>>(bytes, ref index,new Queue<Precision> (m_precisionsTemp),0);
			}

			m_data[LOInjectionSide.Low] = Serializer.Deserialize<SerializableSortedList<double, SixPortConstants>>(bytes, ref index, new Queue<Precision>(m_precisions), version);
			m_data[LOInjectionSide.High] = Serializer.Deserialize<SerializableSortedList<double, SixPortConstants>>(bytes, ref index, new Queue<Precision>(m_precisions), version);

			ForwardPowerAvailable = false;
			// Forward power counts as available if any constants on either side have a nonzero
			// Kpwr; the break only ends the scan of the current side.
			foreach(LOInjectionSide side in Enum.GetValues(typeof(LOInjectionSide)))
			{
				if (m_data.ContainsKey(side))
				{
					foreach (SixPortConstants constants in m_data[side].Values)
					{
						if (constants.Kpwr != 0)
						{
							ForwardPowerAvailable = true;
							break;
						}
					}
				}
			}
		}
	}
}
