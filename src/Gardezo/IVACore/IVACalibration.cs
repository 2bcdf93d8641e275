using System;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.IO;
using Mirotix.Platform;
using Mirotix.Platform.Collections;
using Gardezo.IVACommon;
using NodaTime;
using Newtonsoft.Json.Linq;

namespace Gardezo.IVACore
{
	/// <summary>
	/// Provides a base implementation for factory and user calibrations
	/// </summary>
	[Serializable]
	public class BaseCalibration : ICalibrationData
	{
		#region - Enumerations
		/// <summary>
		/// Specifies the direction of a calibration transfer operation.
		/// </summary>
		public enum TransferMode
		{
			/// <summary>
			/// The transmission is a download from the instrument
			/// </summary>
			Load = 0,
			/// <summary>
			/// The transmission is an upload to the instrument
			/// </summary>
			Store = 1
		}
		#endregion
		#region - Constants
		private const UInt32 FILE_ID = 538186244;

        public const int CAL_VERSION_2 = 2;
        public const int CAL_VERSION_3 = 3;
        public const int CAL_VERSION_4 = 4;
        public const int MINIMUM_SUPPORTED = 2;
        public const int LATEST_VERSION = 5;

		public const double DEFAULT_TEMPERATURE = 28.0;
		internal const double RECEIVER_LOW_DEFAULT_COEFFICIENT_LOW = 50.0;
		internal const double RECEIVER_LOW_DEFAULT_COEFFICIENT_HIGH = 50.0;
		internal const double RECEIVER_HIGH_DEFAULT_COEFFICIENT_LOW = 65.0;
		internal const double RECEIVER_HIGH_DEFAULT_COEFFICIENT_HIGH = 65.0;
		internal const double RETURN_LOSS_DEFAULT_COEFFICIENT_LOW = -70.0;
		internal const double RETURN_LOSS_DEFAULT_COEFFICIENT_HIGH = -70.0;
		internal const double FORWARD_POWER_DEFAULT_COEFFICIENT_LOW = 60.5;
		internal const double FORWARD_POWER_DEFAULT_COEFFICIENT_HIGH = 60.5;
		#endregion
		#region - Member Variables
		private AbstractIVA m_iva = null;
		private DateTime m_dueDate;
		private DateTime m_calDate;
		private Dictionary<InstrumentState, RxData> m_rxData = null;
		private ReadOnlyDictionary<InstrumentState, RxData> m_rxPublic = null;
		private ReflectometerData m_rflData = null;
		#endregion
		#region - Properties
		/// <summary>
		/// Gets a value indicating whether the calibration has been successfully loaded from a file or loaded from instrument
		/// </summary>
		public Boolean Loaded { get; private set; }
		/// <summary>
		/// Gets or sets the date when the calibration was last performed
		/// </summary>
		[SuppressMessage("Microsoft.Design", "CA1065:DoNotRaiseExceptionsInUnexpectedLocations")] //NonProductionCode
		public DateTime CalDate
		{
			get
			{
				return m_calDate;
			}
			set
			{

                // Unspecified kinds are refused because ToUniversalTime would have to guess the
                // zone. The stored value is always UTC.
                if (value.Kind == DateTimeKind.Unspecified)
                    throw new ArgumentException("DateTime kind must be specified.", "value");
				m_calDate = value.ToUniversalTime();
			}
		}
		/// <summary>
		/// Gets or sets the date when the calibration is expected to be due
		/// </summary>
		[SuppressMessage("Microsoft.Design", "CA1065:DoNotRaiseExceptionsInUnexpectedLocations")] //NonProductionCode
		public DateTime DueDate
		{
			get
			{
				return m_dueDate;
			}
			set
			{
                if (value.Kind == DateTimeKind.Unspecified)
                    throw new ArgumentException("DateTime kind must be specified.", "value");
				m_dueDate = value.ToUniversalTime();
			}
		}
		/// <summary>
		/// Gets the collection of raw receiver calibration data
		/// </summary>
		[SuppressMessage("Microsoft.Design", "CA1006:DoNotNestGenericTypesInMemberSignatures")]
		public ReadOnlyDictionary<InstrumentState, RxData> RxData
		{
			get
			{
				return m_rxPublic;
			}
		}
		/// <summary>
		/// Gets or sets the raw reflectometer data
		/// </summary>
		public ReflectometerData ReflectometerData
		{
			get
			{
				return m_rflData;
			}
			set
			{
				m_rflData = value;
				FireCalibrationUpdated();
			}
		}
		#endregion
		#region - Events
		/// <summary>
		/// Defines the signature of the callback invoked when a calibration transfer completes
		/// </summary>
		/// <param name="sender">The object that fired the event</param>
		/// <param name="mode">Indicates the direction of the transfer operation</param>
		/// <param name="exception">An optional exception that was thrown and may have caused the error</param>
		public delegate void TransferCompleteEventHandler(Object sender, TransferMode mode, Exception exception);

		/// <summary>
		/// Defines the signature of the <see cref="BaseCalibration.CalibrationUpdated"/> event
		/// </summary>
		/// <param name="sender">The object that fired the event</param>
		public delegate void CalibrationUpdatedHandler(BaseCalibration sender);

		/// <summary>
		/// Fires when the calibration data set is updated
		/// </summary>
		public event CalibrationUpdatedHandler CalibrationUpdated;
		#endregion
		#region - Constructors
		/// <summary>
		/// Initializes a new instance of the BaseCalibration class
		/// </summary>
		public BaseCalibration(AbstractIVA iva)
		{
			m_iva = iva;
			m_dueDate = DateTime.UtcNow;
			m_calDate = DateTime.UtcNow;
			m_rxData = new Dictionary<InstrumentState, RxData>();
			// Every instance starts with the same three receiver states, and SetRxCalibration only
			// replaces those existing keys. IsValid indexes all three, so removing one would make
			// it throw.
			m_rxData[InstrumentState.ReceiveLow] = new RxData(RECEIVER_LOW_DEFAULT_COEFFICIENT_LOW, RECEIVER_LOW_DEFAULT_COEFFICIENT_HIGH);
			m_rxData[InstrumentState.ReceiveHigh] = new RxData(RECEIVER_HIGH_DEFAULT_COEFFICIENT_LOW, RECEIVER_HIGH_DEFAULT_COEFFICIENT_HIGH);
			m_rxData[InstrumentState.ReturnLoss] = new RxData(RETURN_LOSS_DEFAULT_COEFFICIENT_LOW, RETURN_LOSS_DEFAULT_COEFFICIENT_HIGH);
			// The public view wraps m_rxData itself, so later changes to the dictionary show
			// through it.
			m_rxPublic = new ReadOnlyDictionary<InstrumentState, RxData>(m_rxData);
			m_rflData = new ReflectometerData();
			Loaded = false;
        }
		#endregion
		#region - Implementation
		/// <summary>
		/// Indicates whether the calibration is complete and can be stored
		/// A valid calibration must contain raw calibration coefficients for all
		/// measurement modes: Receive low, Receive High and Return Loss, as well as
		/// a valid Reflectometer calibration
		/// </summary>
		public Boolean IsValid
		{
			get
			{
				// All three receivers need at least two frequency columns at each injection side.
				return m_rxData[InstrumentState.ReceiveLow].IsValid &&
					m_rxData[InstrumentState.ReceiveHigh].IsValid &&
					m_rxData[InstrumentState.ReturnLoss].IsValid &&
					m_rflData.IsValid;
			}
		}

		/// <summary>
		/// Sets the raw receiver calibration coefficients for the specified calibration state
		/// </summary>
		/// <param name="state">Specifies the instrument state identifies the data to be set</param>
		/// <param name="data">Specifies the new raw calibration coefficients</param>
		public void SetRxCalibration(InstrumentState state, RxData data)
		{
			if (!m_rxData.ContainsKey(state))
			{
				throw new ArgumentException(String.Format("Unsupported receiver calibration - {0}", state));
			}
			m_rxData[state] = data;
			FireCalibrationUpdated();
		}

		/// <summary>
		/// Given a known x value in the calibration points dataset, return the corresponding y value
		/// If the given x value is outside the range of calibration data used, the y value return will be calculated by extrapolation
		/// If the given x value is within the range of calibration points, the y value is linearly interpolated
		/// </summary>
		/// <param name="outProperty">The dependent variable</param>
		/// <param name="inProperty">The independent variable</param>
		/// <param name="inValue">The value of the independent variable</param>
		/// <param name="freq_kHz">Specifies the frequency</param>
		/// <param name="data">The collection of calibration points</param>
		/// <returns>The value of the dependent variable</returns>
		internal static Double? GetValueFromData(CalPoint.Property outProperty, CalPoint.Property inProperty, Double inValue, Double freq_kHz, SortedList<double, SerializableList<CalPoint>> data)
		{
			if (data == null || data.Count == 0)
			{
				return null;
			}
			if (data.ContainsKey(freq_kHz))
			{
				return GetValueFromPoints(outProperty, inProperty, inValue, data[freq_kHz]);
			}
			// The loop stops at Count - 1 at most, so upper is always a valid index from 1 up. A
			// frequency below the first key uses the first two columns, and one above the last key
			// uses the last two. In both cases the line through them is extended past the ends.
			// A single frequency column applies at every frequency.
			if (data.Count == 1)
			{
				return GetValueFromPoints(outProperty, inProperty, inValue, data.Values[0]);
			}
			int upper = 1;
			for (; upper < data.Count - 1; upper++)
			{
				if (data.Keys[upper] > freq_kHz)
				{
					break;
				}
			}
			Double Freq1 = data.Keys[upper - 1];
			Double Freq2 = data.Keys[upper];
			Double? DependentValueFreq1 = GetValueFromPoints(outProperty, inProperty, inValue, data.Values[upper - 1]);
			Double? DependentValueFreq2 = GetValueFromPoints(outProperty, inProperty, inValue, data.Values[upper]);

			if (DependentValueFreq1.HasValue == false || DependentValueFreq2.HasValue == false)
			{
				return null;
			}

			// Example: columns at 1000 and 2000 kHz giving 10 and 20 dBm put 1500 kHz at 15 dBm
			// and 2500 kHz at 25 dBm.
			return DependentValueFreq1.Value + ((DependentValueFreq2.Value - DependentValueFreq1.Value) / (Freq2 - Freq1)) * (freq_kHz - Freq1);
		}

		/// <summary>
		/// Extrapolate or Interpolate the point in the set of points based on input property and value
		/// </summary>
		/// <param name="points">The collection of calibration points</param>
		internal static Double? GetValueFromPoints(CalPoint.Property outProperty, CalPoint.Property inProperty, Double inValue, List<CalPoint> points)
		{
			if (points.Count == 0)
			{
				return null;
			}
			else if (points.Count == 1)
			{
				return points[0][outProperty];
			}
			Int32 index1, index2;
			// The direction is judged only from the first and last points, so the points must be
			// monotonic in inProperty for the search below to be meaningful.
			if (points[points.Count - 1][inProperty] < points[0][inProperty]) //Sort order is descending
			{
				// Outside the covered range, index1 is the nearer end and index2 the far end, so
				// the result extrapolates along the line joining the two extreme points, not along
				// the nearest segment.
				if (inValue >= points[0][inProperty])
				{
					index1 = 0;
					index2 = points.Count - 1;
				}
				else if (inValue <= points[points.Count - 1][inProperty])
				{
					index1 = points.Count - 1;
					index2 = 0;
				}
				else
				{
					Int32 upper = 1;
					for (; upper < points.Count; upper++)
					{
						if (inValue > points[upper][inProperty])
						{
							break;
						}
					}
					index1 = upper;
					index2 = upper - 1;
				}
			}
			else //Sort order is ascending
			{
				if (inValue <= points[0][inProperty])
				{
					index1 = 0;
					index2 = points.Count - 1;
				}
				else if (inValue >= points[points.Count - 1][inProperty])
				{
					index1 = points.Count - 1;
					index2 = 0;
				}
				else
				{
					Int32 upper = 1;
					for (; upper < points.Count; upper++)
					{
						if (inValue < points[upper][inProperty])
						{
							break;
						}
					}
					index1 = upper - 1;
					index2 = upper;
				}
			}
			Double inPropOffset = points[index2][inProperty] - points[index1][inProperty];
			// Equal input values at both ends would divide by zero, so the second point's output
			// is returned instead.
			if (inPropOffset == 0)
			{
				return points[index2][outProperty];
			}
			Double outVal1 = points[index1][outProperty];
			Double outVal2 = points[index2][outProperty];
			// Example: points (raw 100, 0 dBm) and (raw 200, 10 dBm) give 5 dBm for raw 150 and 15
			// dBm for raw 250.
			Double result = outVal1 + (outVal2 - outVal1) / inPropOffset * (inValue - points[index1][inProperty]);

			return result;
		}
		#region - Serialization
		/// <summary>
		/// Converts the calibration instance to an array of bytes in preparation for serialization to the instrument
		/// or to a file
		/// </summary>
		/// <returns>Returns the serialized data in the form of an array of bytes</returns>
		public Byte[] Serialize()
		{
			List<Byte> bytes = new List<byte>();
			bytes.AddRange(Serializer.Serialize(m_dueDate));
			bytes.AddRange(Serializer.Serialize(m_calDate));
			bytes.AddRange(Serializer.Serialize(m_rxData.Count));
			foreach (var key in m_rxData.Keys)
			{
				bytes.AddRange(Serializer.Serialize((Int32)key));
				bytes.AddRange(Serializer.Serialize(m_rxData[key]));
			}
			bytes.AddRange(Serializer.Serialize(m_rflData));
			return bytes.ToArray();
		}

		/// <summary>
		/// Populates this instance from an array of bytes returned by the instrument or read from
		/// a calibration file
		/// </summary>
		/// <param name="bytes">Specifies the serial data</param>
		/// <param name="index">Specifies the current location in the byte array</param>
		/// <param name="version">Specifies the version of the serialized data</param>
		public void Deserialize(Byte[] bytes, ref Int32 index, Int32 version)
		{
            m_dueDate = Serializer.Deserialize<DateTime>(bytes, ref index);
			m_calDate = Serializer.Deserialize<DateTime>(bytes, ref index);
			m_rxData.Clear();
			Int32 count = Serializer.Deserialize<Int32>(bytes, ref index);
			for (Int32 i = 0; i < count; i++)
			{
				InstrumentState thisState = (InstrumentState)Serializer.Deserialize<Int32>(bytes, ref index);
				// Records older than version 4 hold no per-frequency temperature tables, so the
				// receiver tables are reset to one flat coefficient at 0 kHz from the defaults for
				// that state. This replaces the 0.0 placeholder that RxData.Deserialize puts in
				// for versions 2 and 3. States other than the three listed keep whatever the
				// record held.
				m_rxData[thisState] = Serializer.Deserialize<RxData>(bytes, ref index, version);
                if (version < CAL_VERSION_4)
                {
                    switch (thisState)
                    {
                        case InstrumentState.ReceiveLow:
                            m_rxData[thisState].LowTemp.Clear();
                            m_rxData[thisState].LowTemp.Add(0.0, RECEIVER_LOW_DEFAULT_COEFFICIENT_LOW);
                            m_rxData[thisState].HighTemp.Clear();
                            m_rxData[thisState].HighTemp.Add(0.0, RECEIVER_LOW_DEFAULT_COEFFICIENT_HIGH);
                            break;
                        case InstrumentState.ReceiveHigh:
                            m_rxData[thisState].LowTemp.Clear();
                            m_rxData[thisState].LowTemp.Add(0.0, RECEIVER_HIGH_DEFAULT_COEFFICIENT_LOW);
                            m_rxData[thisState].HighTemp.Clear();
                            m_rxData[thisState].HighTemp.Add(0.0, RECEIVER_HIGH_DEFAULT_COEFFICIENT_HIGH);
                            break;
                        case InstrumentState.ReturnLoss:
                            m_rxData[thisState].LowTemp.Clear();
                            m_rxData[thisState].LowTemp.Add(0.0, RETURN_LOSS_DEFAULT_COEFFICIENT_LOW);
                            m_rxData[thisState].HighTemp.Clear();
                            m_rxData[thisState].HighTemp.Add(0.0, RETURN_LOSS_DEFAULT_COEFFICIENT_HIGH);
                            break;
                    }
                }
			}
			m_rflData = Serializer.Deserialize<ReflectometerData>(bytes, ref index, version);
            // Versions below 5 hold no forward power temperature coefficients, so the
            // reflectometer tables are reset to the single default coefficient.
            if (version < 5)
            {
                m_rflData.LowTemp.Clear();
                m_rflData.LowTemp.Add(0.0, FORWARD_POWER_DEFAULT_COEFFICIENT_LOW);
                m_rflData.HighTemp.Clear();
                m_rflData.HighTemp.Add(0.0, FORWARD_POWER_DEFAULT_COEFFICIENT_HIGH);
            }
			FireCalibrationUpdated();
		}
		#endregion
		#region - Interface Serialization
		/// <summary>
		/// Uploads the current calibration information to the connected instrument
		/// </summary>
		/// <param name="callback">Specifies a delegate of type <see cref="TransferCompleteEventHandler"/>
		/// that is called upon completion of the calibration transfer process</param>
		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
		public void Store(TransferCompleteEventHandler callback)
		{
			// Store checks IsConnected, while Load checks that the client is open.
			if (!m_iva.IsConnected)
			{
				throw new InvalidOperationException("IVA must be opened to save calibration.");
			}
			Exception exception = null;
			try
			{
				// Polling is stopped so the file transfer does not share the link with periodic
				// reads. The finally block restarts polling even when the transfer fails.
				m_iva.StopPolling();
				String filename = Path.Combine(IVAResources.CALIBRATION_PATH, m_iva.Identifier + ".iva");
				m_iva.WriteCalFile(Save(filename));
			}
			catch (Exception ex)
			{
				exception = ex;
			}
			finally
			{
				m_iva.StartPolling();
			}
			// Failures are passed to the callback. With no callback, an error from Store is
			// rethrown, as Load does.
			if (callback != null)
			{
				callback(this, TransferMode.Store, exception);
			}
			else if (exception != null)
			{
				throw exception;
			}
		}

		/// <summary>
		/// Serializes the calibration instance to a file on the local file system
		/// </summary>
		/// <param name="fileName">Specifies the fully qualified path to the file name</param>
		/// <returns>Returns a <see cref="System.IO.FileInfo"/> instance representing the generated file</returns>
		public FileInfo Save(String fileName)
		{
			FileInfo file = new FileInfo(fileName);
			if (!file.Directory.Exists)
			{
				file.Directory.Create();
			}
			FileStream fs = file.Create();
			try
			{
				List<Byte> bytes = new List<byte>();
				bytes.AddRange(Serializer.Serialize(FILE_ID));
				// The version written is always 5, which equals LATEST_VERSION. Files therefore
				// always carry the newest layout no matter which version they were read from.
				bytes.AddRange(Serializer.Serialize(5));
                
                bytes.AddRange(Serialize());
				fs.Write(bytes.ToArray(), 0, bytes.Count);
				fs.Flush();
			}
			finally
			{
				fs.Close();
			}
			file.Refresh();
			return file;
		}

		/// <summary>
		/// Loads the calibration from a file on the local file system
		/// </summary>
		/// <param name="file">Specifies the file to load from</param>
		public void Open(FileInfo file)
		{
			if (file == null)
			{
                throw new ArgumentException("File must not be null", "file");
			}
			FileStream fs = file.OpenRead();
			Int32 index = 0;
			Byte[] buffer = new Byte[fs.Length];
			try
			{
				Int32 bufferSize = 32768;
				// Read can return fewer bytes than asked for, so the loop keeps reading until the
				// whole file is buffered.
				while (index < fs.Length)
				{
					if (bufferSize > fs.Length - index)
					{
						bufferSize = (Int32)(fs.Length - index);
					}
					index += fs.Read(buffer, index, bufferSize);
				}
			}
			finally
			{
				fs.Close();
			}
			index = 0;
            UInt32 id = Serializer.Deserialize<UInt32>(buffer, ref index);
            UInt32 dataVersion = Serializer.Deserialize<UInt32>(buffer, ref index);
            // Files outside 2 through LATEST_VERSION, or with a different id, are rejected before
            // any field is overwritten. A read that fails partway through Deserialize can still
            // leave this instance partly updated.
            if(dataVersion < MINIMUM_SUPPORTED || dataVersion > LATEST_VERSION || id != FILE_ID)
            {
                throw new InvalidDataException("Invalid calibration file format.");
            }

            Deserialize(buffer, ref index, (Int32)dataVersion); 
            Loaded = true;
		}

		/// <summary>
		/// Loads the calibration information from the connected instrument
		/// </summary>
		/// <param name="callback">Specifies an optional delegate of type <see cref="TransferCompleteEventHandler"/>
		/// that is called when the calibration loading operation completes</param>
		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
		public void Load(TransferCompleteEventHandler callback = null)
		{
			if (!m_iva.Client.IsOpen())
			{
				throw new InvalidOperationException("IVA must be connected to load calibration.");
			}
			Exception exception = null;
			try
			{
				m_iva.StopPolling();
				String filename = Path.Combine(IVAResources.CALIBRATION_PATH, m_iva.Identifier + ".iva");
				Console.WriteLine("[IVACore.Calibration.Factory] - Load() - filename: {0}", filename);
				Open(m_iva.ReadCalFile(filename));
			}
			catch (Exception ex)
			{
				exception = ex;
			}
			finally
			{
				m_iva.StartPolling();
			}
			if (callback != null)
			{
				callback(this, TransferMode.Load, exception);
			}
			else if (exception != null)
			{
				// Rethrowing with "throw exception" resets the stack trace to this point.
				throw exception;
			}
		}
		#endregion
		#endregion
		#region - Utils
		/// <summary>
		/// Fires the calibration updated event when the calibration changes.
		/// </summary>
		private void FireCalibrationUpdated()
		{
			if (CalibrationUpdated != null)
			{
				CalibrationUpdated(this);
			}
		}
        #endregion
    }

	/// <summary>
	/// Provides a base implementation for raw data calibrations
	/// </summary>
	[Serializable]
    [Preserve(AllMembers = true)]
	public class RxData : ICalibrationData, Serializer.ISerializable
	{
		#region - Member variables
		private Double m_calTemp;
		private DateTime m_calDate = new DateTime();
		private SerializableSortedList<Double, Double> m_lowTemps = null;
		private SerializableSortedList<Double, Double> m_highTemps = null;
		private SerializableSortedList<Double, SerializableList<CalPoint>> m_lowData = null;
		private SerializableSortedList<Double, SerializableList<CalPoint>> m_highData = null;
		#endregion
		#region - Properties
		/// <summary>
		/// Gets or sets the temperature at the time of calibration in degrees C
		/// </summary>
		public Double CalibrationTemperature
		{
			get
			{
				return m_calTemp;
			}
			set
			{
				m_calTemp = value;
			}
		}

		/// <summary>
		/// Gets or sets the date when calibration was performed
		/// </summary>
		public DateTime CalibrationDate
		{
			get
			{
				return m_calDate;
			}
			set
			{
				m_calDate = value;
			}
		}

		/// <summary>
		/// Precisions used to serialize the temperature coefficient tables
		/// 
		/// Serialized in order
		/// 	SerializableSortedList<Double, Double> m_lowTemps;
		/// 	SerializableSortedList<Double, Double> m_highTemps;
		/// </summary>
		private Serializer.Precision[] m_precisions = 
		{ 
			Serializer.Precision.Unsigned_32bit_0DP, // Frequency
			Serializer.Precision.Signed_16bit_2DP // Coefficient
		};
		#endregion
		#region - Constructors
		/// <summary>
		/// Initializes a new instance of the RxData class
		/// </summary>
		public RxData(Double lowTemp, Double highTemp)
		{
			m_calTemp = IVACore.BaseCalibration.DEFAULT_TEMPERATURE;
			m_lowTemps = new SerializableSortedList<Double, Double>();
			m_lowTemps.Add(0.0, lowTemp);
			m_lowData = new SerializableSortedList<Double, SerializableList<CalPoint>>();
			m_highTemps = new SerializableSortedList<Double, Double>();
			m_highTemps.Add(0.0, highTemp);
			m_highData = new SerializableSortedList<Double, SerializableList<CalPoint>>();
		}
		public RxData() : this(0.0, 0.0) { }
		#endregion
		#region - Implementation
		#region - Temperature Compensation Limitation
		/// <summary>
		/// Gets a copy of the low side injection calibration points
		/// </summary>
		public SerializableSortedList<Double, SerializableList<CalPoint>> LowData
		{
			get
			{
				// A new list is returned each time, but the CalPoint lists inside are the same
				// instances as those stored here.
				return new SerializableSortedList<Double, SerializableList<CalPoint>>(m_lowData);
			}
		}
		/// <summary>
		/// Gets the low temperature calibration coefficients
		/// </summary>
		/// <remarks>The low temperature data is indicative of the temperature compensation 
		/// coefficient for data collected in the low frequency range</remarks>
		public SerializableSortedList<Double, Double> LowTemp
		{
			get
			{
				// Unlike LowData, this returns the live table. Deserialize in BaseCalibration
				// clears and refills it in place.
				return m_lowTemps;
			}
		}
		/// <summary>
		/// Gets a copy of the high side injection calibration points
		/// </summary>
		public SerializableSortedList<Double, SerializableList<CalPoint>> HighData
		{
			get
			{
				return new SerializableSortedList<Double, SerializableList<CalPoint>>(m_highData);
			}
		}
		/// <summary>
		/// Gets the high temperature calibration coefficients
		/// </summary>
		/// <remarks>The high temperature data is indicative of the temperature compensation 
		/// coefficient for data collected in the high frequency range</remarks>
		public SerializableSortedList<Double, Double> HighTemp
		{
			get
			{
				return m_highTemps;
			}
		}
		#endregion
		/// <summary>
		/// Indicates whether the raw data calibration data is complete
		/// </summary>
		public Boolean IsValid
		{
			get
			{
				// Two frequency columns per side are the minimum for interpolating across
				// frequency.
				return m_lowData.Count >= 2 && m_highData.Count >= 2;
			}
		}

		/// <summary>
		/// Adds a calibration point to the specified injection configuration
		/// </summary>
		/// <param name="injection">Specifies the injection configuration for which to add points</param>
		/// <param name="frequency_kHz">Specifies the frequency of the calibration point in kHz</param>
		/// <param name="power_dBm">Specifies the power reading in dBm at the measured frequency</param>
		/// <param name="raw">Specifies the raw ADC value</param>
		public void AddPoint(LOInjectionSide injection, Double frequency_kHz, Double power_dBm, Double raw)
		{
			SerializableSortedList<Double, SerializableList<CalPoint>> dictionary = null;
			switch (injection)
			{
				case LOInjectionSide.Low:
					dictionary = m_lowData;
					break;
				case LOInjectionSide.High:
					dictionary = m_highData;
					break;
			}
			if (dictionary == null)
			{
				Console.WriteLine("RxData: Attempting to add point with incorrect properties.");
				return;
			}
			if (!dictionary.ContainsKey(frequency_kHz))
			{
				dictionary[frequency_kHz] = new SerializableList<CalPoint>();
			}
			// Points are appended in arrival order. They are not sorted, so the interpolation
			// direction test depends on the caller adding them with raw values rising or falling
			// steadily.
			dictionary[frequency_kHz].Add(new CalPoint(raw, power_dBm));
		}

		/// <summary>
		/// Compensation shifts the raw reading linearly with the temperature offset from the
		/// calibration temperature. Example: coefficient 50, cal temp 28 and board temp 30 turn raw
		/// 1000 into 1100. With no temperature or no table, raw is returned unchanged.
		/// </summary>
		private Double TemperatureCompensation(SerializableSortedList<Double, Double> table, Double frequency_kHz, Double raw, Double? temperature)
		{
			if (temperature.HasValue == false || table == null)
			{
				return raw;
			}
			Double value = 0.0;
			// A single entry applies at every frequency; the 0 kHz key written by the defaults
			// relies on this.
			if (table.Count == 1)
			{
				value = table.First().Value;
			}
			else if (table.ContainsKey(frequency_kHz))
			{
				value = table[frequency_kHz];
			}
			else //Interpolate
			{
				Int32 upper = 1;
				// The search bounds match GetValueFromData, so frequencies outside the table
				// extend the line through the end pair.
				for(; upper < table.Count - 1;upper++)
				{
					if(table.Keys[upper] > frequency_kHz)
					{
						break;
					}
				}
				Double freq_1 = table.Keys[upper - 1];
				Double freq_2 = table.Keys[upper];
				Double coeff_1 = table[freq_1];
				Double coeff_2 = table[freq_2];
				value = coeff_1 + ((coeff_2 - coeff_1) / (freq_2 - freq_1)) * (frequency_kHz - freq_1);
			}
			return raw + value * (temperature.Value - m_calTemp);
		}

		/// <summary>
		/// Returns the calibrated value of the specified raw value in the specified mode
		/// </summary>
		/// <param name="injection">Indicates the mode and LO injection state from which the raw value originated</param>
		/// <param name="frequency_kHz">Specifies the frequency at which the value was measured</param>
		/// <param name="raw">Specifies the raw value to be calibrated</param>
		/// <param name="temperature">Specifies the detected circuit board temperature</param>
		/// <returns>Returns the calibrated power measurement</returns>
		public Double GetCalibratedPoint(LOInjectionSide injection, Double frequency_kHz, Double raw, Double? temperature)
		{
			Double? value = null;
			switch (injection)
			{
				case LOInjectionSide.Low:
					raw = TemperatureCompensation(LowTemp, frequency_kHz, raw, temperature);
					value = BaseCalibration.GetValueFromData(CalPoint.Property.Power_dBm, CalPoint.Property.Raw, raw, frequency_kHz, m_lowData);
					break;
				case LOInjectionSide.High:
					raw = TemperatureCompensation(HighTemp, frequency_kHz, raw, temperature);
					value = BaseCalibration.GetValueFromData(CalPoint.Property.Power_dBm, CalPoint.Property.Raw, raw, frequency_kHz, m_highData);
					break;
			}
			// A missing calibration, or an injection side not handled here, gives 0.0 instead of
			// null, so callers cannot tell it apart from a real 0 dBm.
			return value.HasValue ? value.Value : 0.0;
		}

		/// <summary>
		/// Same as GetCalibratedPoint, except the caller supplies the temperature table to use. The
		/// table is applied for both injection sides.
		/// </summary>
		public Double GetCalibratedPointWithTable(LOInjectionSide injection, SerializableSortedList<Double, Double> table, Double frequency_kHz, Double raw, Double? temperature)
		{
			Double? value = null;
			raw = TemperatureCompensation(table, frequency_kHz, raw, temperature);
			switch (injection)
			{
				case LOInjectionSide.Low:
					value = BaseCalibration.GetValueFromData(CalPoint.Property.Power_dBm, CalPoint.Property.Raw, raw, frequency_kHz, m_lowData);
					break;
				case LOInjectionSide.High:
					value = BaseCalibration.GetValueFromData(CalPoint.Property.Power_dBm, CalPoint.Property.Raw, raw, frequency_kHz, m_highData);
					break;
			}
			return value.HasValue ? value.Value : 0.0;
		}

		#region - Serialization
		/// <summary>
		/// The precision argument is ignored. Field order must match Deserialize, and the
		/// temperature tables are always written, so output is always the version 4 and later
		/// layout.
		/// </summary>
		public Byte[] Serialize(Queue<Serializer.Precision> precision)
		{
			List<Byte> bytes = new List<Byte>();
			bytes.AddRange(Serializer.Serialize(m_calDate));
			bytes.AddRange(Serializer.Serialize(m_calTemp, Serializer.Precision.Signed_16bit_2DP));
			// Each call gets a fresh queue because serializing the list takes items out of it.
			bytes.AddRange(Serializer.Serialize(m_lowTemps, new Queue<Serializer.Precision>(m_precisions)));
			bytes.AddRange(Serializer.Serialize(m_highTemps, new Queue<Serializer.Precision>(m_precisions)));
			bytes.AddRange(Serializer.Serialize(m_lowData, Serializer.Precision.Unsigned_32bit_2DP));
			bytes.AddRange(Serializer.Serialize(m_highData, Serializer.Precision.Unsigned_32bit_2DP));
			return bytes.ToArray();
		}
		public void Deserialize(Byte[] bytes, ref Int32 index, Queue<Serializer.Precision> precision, Int32 version)
		{
			m_calDate = Serializer.Deserialize<DateTime>(bytes, ref index);
			// Version 2 holds no calibration temperature or tables, so the default temperature and
			// zero coefficients are used.
			if (version == BaseCalibration.CAL_VERSION_2)
			{
				m_calTemp = BaseCalibration.DEFAULT_TEMPERATURE;
				m_lowTemps.Clear();
				m_lowTemps.Add(0.0, 0.0);
				m_highTemps.Clear();
				m_highTemps.Add(0.0, 0.0);
			}
			else if (version == BaseCalibration.CAL_VERSION_3)
			{
				m_calTemp = Serializer.Deserialize<Double>(bytes, ref index, Serializer.Precision.Signed_16bit_2DP);
				m_lowTemps.Clear();
				m_lowTemps.Add(0.0, 0.0);
				m_highTemps.Clear();
				m_highTemps.Add(0.0, 0.0);
			}
            else if(version >= BaseCalibration.CAL_VERSION_4 &&
                    version <= BaseCalibration.LATEST_VERSION)
			{
				m_calTemp = Serializer.Deserialize<Double>(bytes, ref index, Serializer.Precision.Signed_16bit_2DP);
				m_lowTemps = Serializer.Deserialize<SerializableSortedList<Double, Double>>(bytes, ref index, new Queue<Serializer.Precision>(m_precisions));
				m_highTemps = Serializer.Deserialize<SerializableSortedList<Double, Double>>(bytes, ref index, new Queue<Serializer.Precision>(m_precisions));
			}
			// Calibration points are read with two-decimal precision for all versions, which
			// matches how Serialize writes them.
			m_lowData = Serializer.Deserialize<SerializableSortedList<Double, SerializableList<CalPoint>>>(bytes, ref index, Serializer.Precision.Unsigned_32bit_2DP);
			m_highData = Serializer.Deserialize<SerializableSortedList<Double, SerializableList<CalPoint>>>(bytes, ref index, Serializer.Precision.Unsigned_32bit_2DP);
		}
		#endregion
		#endregion
	}
}
