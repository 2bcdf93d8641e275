/*
 * Holds one sweep section, or an accumulated sweep, from the instrument. It keeps a list of
 * frequencies in kHz and, at the same index, a row of raw ADC readings, a row of LO injection
 * sides and, once calibrated, a row of powers in dBm. Rows have four values in AllPorts mode and
 * one value otherwise. An instance is built from a protocol packet, Calibrate fills Powers_dBm
 * from the factory receiver tables, and Append merges later sections of the same iteration while
 * starting over when the next iteration arrives. Read loads the same layout from XML.
 */
namespace Gardezo.IVACore
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Xml.Linq;
    using Gardezo.IVACommon;
    using Mirotix.Platform;
    using Range = Mirotix.Platform.Range;
    using Mirotix.Platform.Collections;

    /// <summary>
    /// Derives from EventArgs so an instance can travel as event data; all data lists are public
    /// fields, so callers share them and can replace them.
    /// </summary>
    public class SweepData : EventArgs
    {
        #region Public Fields

        public string Identifier;
        public bool Complete;
        public uint SweepIteration;
        public ADCMode Mode;
        /// <summary>
        /// One array per frequency, parallel to RawADCValues; each entry is the injection side
        /// decoded from one packet bit.
        /// </summary>
        public List<LOInjectionSide[]> LOInjectionSide;
        public List<double> Frequencies_kHz;
        public List<double[]> RawADCValues;
        /// <summary>
        /// Empty until Calibrate succeeds; Calibrated compares its count with RawADCValues.
        /// </summary>
        public List<double[]> Powers_dBm;
        public uint SweepDataStart_ms;
        public uint SweepDataDuration_ms;
        public bool PollDataUpdated;
        /// <summary>
        /// The packet constructor leaves this null; Sweeper assigns it after decoding.
        /// </summary>
        public Range SweepRange_kHz;
        public InstrumentState InstrumentState;
        public double? RxTemperature;
        public bool OutOfSync;
        /// <summary>
        /// Length of the packet's Data array, which can exceed the number of values the packet
        /// actually uses.
        /// </summary>
        public int MaxDataSize;

        #endregion Public Fields

        #region Internal Constructors

        internal SweepData(string identifier)
        {
            this.Identifier = identifier;
            this.Complete = false;
            this.SweepIteration = 0;
            this.Mode = ADCMode.AllPorts;
            this.LOInjectionSide = new List<LOInjectionSide[]>();
            this.Frequencies_kHz = new List<double>();
            this.RawADCValues = new List<double[]>();
            this.Powers_dBm = new List<double[]>();
            this.SweepDataStart_ms = 0;
            this.SweepDataDuration_ms = 0;
            this.PollDataUpdated = false;
            this.SweepRange_kHz = null;
            this.OutOfSync = false;
            this.InstrumentState = InstrumentState.Idle;
            this.MaxDataSize = 0;
        }

        /// <summary>
        /// The new lists are separate, but the row arrays inside them are the same instances as in
        /// data, so editing a row changes both objects. A null data gives the same defaults as the
        /// single-argument constructor.
        /// </summary>
        internal SweepData(string identifier, SweepData data)
            : this(identifier)
        {
            if (data != null)
            {
                this.Complete = data.Complete;
                this.SweepIteration = data.SweepIteration;
                this.Mode = data.Mode;

                foreach (var x in data.Frequencies_kHz)
                {
                    this.Frequencies_kHz.Add(x);
                }
                foreach (var x in data.RawADCValues)
                {
                    this.RawADCValues.Add(x);
                }
                foreach (var x in data.Powers_dBm)
                {
                    this.Powers_dBm.Add(x);
                }
                foreach (var x in data.LOInjectionSide)
                {
                    this.LOInjectionSide.Add(x);
                }

                this.SweepDataStart_ms = data.SweepDataStart_ms;
                this.SweepDataDuration_ms = data.SweepDataDuration_ms;
                this.PollDataUpdated = data.PollDataUpdated;
                this.SweepRange_kHz = data.SweepRange_kHz;
                this.OutOfSync = data.OutOfSync;
                this.InstrumentState = data.InstrumentState;
                this.MaxDataSize = data.MaxDataSize;
            }
        }

        /// <summary>
        /// The packet range is divided by 1e3 to get kHz, and the frequency list built from it
        /// decides how many values are read from Data.
        /// </summary>
        internal SweepData(string identifier, ProtoMan.PortSweepData data)
            : this(identifier)
        {
            if (data != null)
            {
                var range = new Range(data.DataRange.Start / 1e3, data.DataRange.Stop / 1e3, data.DataRange.Step / 1e3);

                this.Complete = data.Complete;
                this.SweepIteration = data.SweepIteration;
                this.Mode = (ADCMode)data.Mode;
                this.SweepDataStart_ms = data.SweepDataStartTime_ms;
                this.SweepDataDuration_ms = data.SweepDataDuration_ms;
                this.PollDataUpdated = data.PollDataUpdated;
                this.OutOfSync = data.OutOfSync;
                this.InstrumentState = (InstrumentState)data.State;
                this.MaxDataSize = data.Data.Length;

                this.Frequencies_kHz = range.GetValues(range.Step, true, 3);

                // Counts raw values consumed and doubles as the bit position in InjectionSide, one
                // bit per value.
                int index = 0;
                if (this.Mode == ADCMode.AllPorts)
                {
                    foreach (var freq in this.Frequencies_kHz)
                    {
                        this.RawADCValues.Add(new double[] { (double)data.Data[index], (double)data.Data[index + 1], (double)data.Data[index + 2], (double)data.Data[index + 3] });

                        // Position index maps to byte index/8 and bit index%8, so index 12 gives
                        // byte 1, bit 4. In AllPorts index is a multiple of 4, so bitIndex is 0 or
                        // 4 and bits +0 to +3 stay in one byte; since + binds tighter than <<,
                        // each mask is 1 << (bitIndex + n), and a set bit becomes side 1, a clear
                        // bit side 0.
                        byte byteIndex = (byte)(index / 8);
                        byte bitIndex = (byte)(index - byteIndex * 8);
                        this.LOInjectionSide.Add(new LOInjectionSide[]
                        {
                            (LOInjectionSide)(((data.InjectionSide[byteIndex] & 1 << bitIndex + 0) > 0 ? 1 : 0)),
                            (LOInjectionSide)(((data.InjectionSide[byteIndex] & 1 << bitIndex + 1) > 0 ? 1 : 0)),
                            (LOInjectionSide)(((data.InjectionSide[byteIndex] & 1 << bitIndex + 2) > 0 ? 1 : 0)),
                            (LOInjectionSide)(((data.InjectionSide[byteIndex] & 1 << bitIndex + 3) > 0 ? 1 : 0)),
                        });

                        index += 4;
                    }
                }
                else
                {
                    foreach (var freq in this.Frequencies_kHz)
                    {
                        this.RawADCValues.Add(new double[] { (double)data.Data[index] });

                        // Same mapping with one bit per value: index 9 reads bit 1 of byte 1.
                        byte byteIndex = (byte)(index / 8);
                        byte bitIndex = (byte)(index - byteIndex * 8);
                        this.LOInjectionSide.Add(new LOInjectionSide[]
                        {
                            (LOInjectionSide)(((data.InjectionSide[byteIndex] & 1 << bitIndex) > 0 ? 1 : 0))
                        });

                        index++;
                    }
                }

                // index now equals the values consumed, e.g. 40 for 10 frequencies in AllPorts,
                // and must match the packet's own count. A Data or InjectionSide array too short
                // for the frequency list fails earlier with an index exception.
                if (index != (int)data.Length)
                {
                    throw new IVAException("Sweep data length mismatch");
                }
            }
        }

        #endregion Internal Constructors

        #region Internal Methods

        /// <summary>
        /// Appends one calibrated row per frequency, as wide as the mode's rows. Each value's table
        /// is chosen by its injection side: side 0 uses lowTemp, any other side highTemp. Rows are
        /// appended, not replaced, so the target list must start empty for Calibrated to hold.
        /// </summary>
        internal void InternalCalibrateWithTable(
            RxData rxData,
            SerializableSortedList<double, double> lowTemp,
            SerializableSortedList<double, double> highTemp,
            List<double[]> powers_dBm,
            double? rxTemp)
        {
            int index = 0;
            foreach (var freqValue in this.Frequencies_kHz)
            {
                if (this.Mode == ADCMode.AllPorts)
                {
                    powers_dBm.Add(new double[]
                    {
                        rxData.GetCalibratedPointWithTable(this.LOInjectionSide[index][0], (int)(this.LOInjectionSide[index][0]) == 0 ? lowTemp : highTemp, freqValue, this.RawADCValues[index][0], rxTemp),
                        rxData.GetCalibratedPointWithTable(this.LOInjectionSide[index][1], (int)(this.LOInjectionSide[index][1]) == 0 ? lowTemp : highTemp, freqValue, this.RawADCValues[index][1], rxTemp),
                        rxData.GetCalibratedPointWithTable(this.LOInjectionSide[index][2], (int)(this.LOInjectionSide[index][2]) == 0 ? lowTemp : highTemp, freqValue, this.RawADCValues[index][2], rxTemp),
                        rxData.GetCalibratedPointWithTable(this.LOInjectionSide[index][3], (int)(this.LOInjectionSide[index][3]) == 0 ? lowTemp : highTemp, freqValue, this.RawADCValues[index][3], rxTemp)
                    });
                }
                else
                {
                    powers_dBm.Add(new double[]
                    {
                        rxData.GetCalibratedPointWithTable(this.LOInjectionSide[index][0], (int)(this.LOInjectionSide[index][0]) == 0 ? lowTemp : highTemp, freqValue, this.RawADCValues[index][0], rxTemp)
                    });
                }
                index++;
            }
        }

        internal void Calibrate(AbstractIVA iva, double? rxTemp)
        {
            // Transmit and IFFilterAlignment sweeps use the ReturnLoss calibration; every other
            // state looks up its own entry.
            var state = this.InstrumentState == InstrumentState.Transmit ? InstrumentState.ReturnLoss : this.InstrumentState == InstrumentState.IFFilterAlignment ? InstrumentState.ReturnLoss : this.InstrumentState;

            // Each failed check below only logs and returns, leaving Powers_dBm and RxTemperature
            // unchanged.
            if (!iva.Calibration.Factory.RxData.ContainsKey(state))
            {
                Console.WriteLine("SweepData: No calibration available for instrument state {0}", state);
                return;
            }
            else if (!iva.Calibration.Factory.RxData[state].IsValid)
            {
                Console.WriteLine("SweepData: Invalid factory calibration for instrument state {0}", state);
                return;
            }
            else if (!rxTemp.HasValue)
            {
                Console.WriteLine("SweepData: No temperature compensation for instrument state {0}", state);
                return;
            }

            var rxData = iva.Calibration.Factory.RxData[state];
            this.InternalCalibrateWithTable(rxData, rxData.LowTemp, rxData.HighTemp, this.Powers_dBm, rxTemp);
            // Kept so CalibrateWithTable can later recalibrate at the same temperature.
            this.RxTemperature = rxTemp;
        }

        #endregion Internal Methods

        #region Public Methods

        /// <summary>
        /// Recalibrates the raw values against caller-supplied tables and returns a new list,
        /// leaving Powers_dBm untouched. Here only Transmit maps to ReturnLoss. It needs
        /// RxTemperature, which a successful Calibrate sets, and returns null when any check fails.
        /// </summary>
        public List<double[]> CalibrateWithTable(
            AbstractIVA iva,
            SerializableSortedList<double, double> low,
            SerializableSortedList<double, double> high)
        {
            var state = this.InstrumentState == InstrumentState.Transmit ? InstrumentState.ReturnLoss : this.InstrumentState;

            if (!iva.Calibration.Factory.RxData.ContainsKey(state))
            {
                Console.WriteLine("SweepData: No calibration available for instrument state {0}", state);
                return null;
            }
            else if (!iva.Calibration.Factory.RxData[state].IsValid)
            {
                Console.WriteLine("SweepData: Invalid factory calibration for instrument state {0}", state);
                return null;
            }
            else if (!this.RxTemperature.HasValue)
            {
                Console.WriteLine("SweepData: No temperature compensation for instrument state {0}", state);
                return null;
            }

            List<double[]> power = new List<double[]>();
            var rxData = iva.Calibration.Factory.RxData[state];
            this.InternalCalibrateWithTable(rxData, low, high, power, this.RxTemperature);

            return power;
        }

        /// <summary>
        /// Resets the iteration counter and empties the data lists, so an Append with iteration 1
        /// starts a fresh sweep; Mode, timing, range, state and OutOfSync keep their values.
        /// </summary>
        public void Clear()
        {
            this.SweepIteration = 0;
            this.LOInjectionSide.Clear();
            this.Frequencies_kHz.Clear();
            this.RawADCValues.Clear();
            this.Powers_dBm.Clear();
            this.Complete = false;
        }

        public int Count
        {
            get { return this.Frequencies_kHz.Count; }
        }

        /// <summary>
        /// An empty sweep counts as uncalibrated.
        /// </summary>
        public bool Calibrated
        {
            get { return this.RawADCValues.Count > 0 && this.RawADCValues.Count == this.Powers_dBm.Count; }
        }

        /// <summary>
        /// Holding iteration 3, data with iteration 4 clears the lists and moves to 4 before
        /// adding, data with 3 is added after what is held, and any other iteration throws. Scalar
        /// fields take data's values except OutOfSync, which is ORed, so one section out of sync
        /// marks the whole iteration until the next one resets it.
        /// </summary>
        public void Append(SweepData data)
        {
            if (data != null)
            {
                // The mode may only change while nothing is held or a new iteration discards what is
                // held, so rows of four values and rows of one value never mix.
                if (this.Mode != data.Mode)
                {
                    if (this.Count > 0 && data.SweepIteration != this.SweepIteration + 1)
                    {
                        throw new IVAException("Cannot merge sweep data with different ADC modes");
                    }
                    else
                    {
                        this.Mode = data.Mode;
                    }
                }

                if (data.SweepIteration == this.SweepIteration + 1)
                {
                    this.SweepIteration++;
                    this.Frequencies_kHz.Clear();
                    this.RawADCValues.Clear();
                    this.Powers_dBm.Clear();
                    this.LOInjectionSide.Clear();
                    this.OutOfSync = false;
                }
                else if (data.SweepIteration != this.SweepIteration)
                {
                    throw new InvalidDataException("Data appended out of sequence");
                }

                foreach (var x in data.Frequencies_kHz)
                {
                    this.Frequencies_kHz.Add(x);
                }
                foreach (var x in data.RawADCValues)
                {
                    this.RawADCValues.Add(x);
                }
                foreach (var x in data.Powers_dBm)
                {
                    this.Powers_dBm.Add(x);
                }
                foreach (var x in data.LOInjectionSide)
                {
                    this.LOInjectionSide.Add(x);
                }

                this.Complete = data.Complete;
                this.SweepDataStart_ms = data.SweepDataStart_ms;
                this.SweepDataDuration_ms = data.SweepDataDuration_ms;
                this.PollDataUpdated = data.PollDataUpdated;
                this.SweepRange_kHz = data.SweepRange_kHz;
                this.OutOfSync |= data.OutOfSync;
                this.InstrumentState = data.InstrumentState;
            }
        }

        /// <summary>
        /// FileMode.Open requires the file to exist; the stream is closed once parsing ends.
        /// </summary>
        public void Read(string fileName)
        {
            using (var stream = new FileStream(fileName, FileMode.Open))
            {
                this.Read(stream);
            }
        }

        /// <summary>
        /// Expects a SweepData root with optional ADCMode, SweepDataStart_ms and
        /// SweepDataDuration_ms elements and one Sample per frequency. Results are gathered in
        /// locals and assigned only after the whole document parses, so a parse error leaves this
        /// object unchanged. Injection sides and instrument state are not read.
        /// </summary>
        public void Read(Stream stream)
        {
            List<double> frequencies = new List<double>();
            List<double[]> adcValues = new List<double[]>();
            List<double[]> power = new List<double[]>();
            ADCMode mode = ADCMode.AllPorts;
            uint start = 0;
            uint duration = 0;

            var xml = XDocument.Load(stream);
            var sweepData = xml.Element("SweepData");

            var item = sweepData.Element("ADCMode");
            if (item != null)
            {
                // Enum.Parse expects a member name and throws on an unknown one; the mode is read
                // before any sample, so it fixes the row width wherever it sits in the document.
                mode = (ADCMode)Enum.Parse(typeof(ADCMode), item.Value);
            }

            item = sweepData.Element("SweepDataStart_ms");
            if (item != null)
            {
                start = Convert.ToUInt32(item.Value);
            }

            item = sweepData.Element("SweepDataDuration_ms");
            if (item != null)
            {
                duration = Convert.ToUInt32(item.Value);
            }

            foreach (var sample in sweepData.Elements("Sample"))
            {
                // Frequency_kHz is required in every Sample; doubles use the invariant culture, so
                // '.' is the decimal separator.
                frequencies.Add(Convert.ToDouble(sample.Element("Frequency_kHz").Value, CultureInfo.InvariantCulture));

                item = sample.Element("RawADCValues");
                if (item != null)
                {
                    var values = item.Elements("double");
                    // Missing values stay 0, while more values than the row width throw an index
                    // exception. A Sample without this element adds no row, so this list can be
                    // shorter than the frequency list.
                    double[] points = new double[mode == ADCMode.AllPorts ? 4 : 1];
                    int index = 0;
                    foreach (var value in values)
                    {
                        points[index] = Convert.ToDouble(value.Value, CultureInfo.InvariantCulture);
                        index++;
                    }
                    adcValues.Add(points);
                }

                item = sample.Element("Powers_dBm");
                if (item != null)
                {
                    var values = item.Elements("double");
                    double[] points = new double[mode == ADCMode.AllPorts ? 4 : 1];
                    int index = 0;
                    foreach (var value in values)
                    {
                        points[index] = Convert.ToDouble(value.Value, CultureInfo.InvariantCulture);
                        index++;
                    }
                    power.Add(points);
                }
            }

            // A loaded sweep counts as complete and as iteration 0.
            this.Complete = true;
            this.SweepIteration = 0;
            this.Mode = mode;
            this.Frequencies_kHz = frequencies;
            this.RawADCValues = adcValues;
            this.Powers_dBm = power;
            this.SweepDataStart_ms = start;
            this.SweepDataDuration_ms = duration;
        }

        #endregion Public Methods
    }
}
