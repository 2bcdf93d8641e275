/*
 * Holds reference-plane calibration constants per LO injection side, keyed by frequency, and uses
 * them to correct raw reflection measurements. Points come from AddPoint during calibration or
 * from Read; every correction goes through GetConstants, which interpolates between stored points
 * and keeps the result in a per-side cache. Validate derives Status from the calibration date, the
 * stored temperature and the current time and temperature, raising StatusChanged only when the
 * status changes. Write and Read store the constants, date and temperature as versioned XML.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.IO;
using System.Globalization;
using Mirotix.Platform;
using Mirotix.Platform.Calibration;
using Gardezo.IVACommon;

namespace Gardezo.IVACore
{
    public class ReferencePlaneData : ICalibrationData
    {
        /// <summary>
        /// Sorted by frequency, so interpolation and the written file see ascending frequencies.
        /// </summary>
        private Dictionary<LOInjectionSide,SortedList<double, RefCalConstants>> m_data;
        /// <summary>
        /// Holds every frequency queried so far; entries are removed only by ClearCache, which
        /// Clear also calls.
        /// </summary>
        private Dictionary<LOInjectionSide,SortedList<double, RefCalConstants>> m_cache; // for fast lookups

        public event EventHandler<ChangeEventArgs<CalStatus>> StatusChanged;

        private const int Version = 1;
        /// <summary>
        /// Allowed drift from Temperature, in the same units, before the calibration becomes
        /// TempInvalid.
        /// </summary>
        public const int TEMP_TOLERANCE = 8;
        /// <summary>
        /// Tighter band a TempInvalid calibration must return within before it counts as valid
        /// again.
        /// </summary>
        public const int TEMP_HYSTERESIS = 6;
        public const int TIME_INVALID = 12; // hours
        /// <summary>
        /// Thirty-six hours.
        /// </summary>
        public const int TIME_EXPIRED = 3 * TIME_INVALID; // hours

        public ReferencePlaneData()
        {
            Status = CalStatus.NotCalibrated;
            m_data = new Dictionary<LOInjectionSide, SortedList<double, RefCalConstants>>()
            {
                { LOInjectionSide.Low, new SortedList<double, RefCalConstants>()}, 
                { LOInjectionSide.High, new SortedList<double, RefCalConstants>()}
            };

            m_cache = new Dictionary<LOInjectionSide, SortedList<double, RefCalConstants>>()
            {
                { LOInjectionSide.Low, new SortedList<double, RefCalConstants>()},
                { LOInjectionSide.High, new SortedList<double, RefCalConstants>()}
            };
        }

        /// <summary>
        /// SortedList.Add throws if this side already has a point at this frequency.
        /// </summary>
        public void AddPoint(double frequency_kHz, Dictionary<OSLStandard, ComplexNumber> rhoStd, Dictionary<OSLStandard, ComplexNumber> rhom, LOInjectionSide loInjectionSide)
        {
            m_data[loInjectionSide].Add(frequency_kHz, RefCalUtilities.CalculateConstants(rhoStd, rhom));
        }

        public ComplexNumber GetReflectionCoefficient(double frequency_kHz, ComplexNumber measurement, LOInjectionSide loInjectionSide)
        {
            var constants = GetConstants(frequency_kHz, loInjectionSide);
            return RefCalUtilities.GetReflectionCoefficient(constants, measurement);
        }

        /// <summary>
        /// Tupple.Item1 is the calibration constants used to correct the measurement.
        /// Tupple.Item2 is the corrected reflection coefficient.
        /// </summary>
        public Tuple<RefCalConstants, ComplexNumber> GetReflectionCoefficientAndDiagnostics(double frequency_kHz, ComplexNumber measurement, LOInjectionSide loInjectionSide)
        {
            var constants = GetConstants(frequency_kHz, loInjectionSide);
            var rc = RefCalUtilities.GetReflectionCoefficient(constants, measurement);
            return new Tuple<RefCalConstants, ComplexNumber>(constants, rc);
        }

        public void Clear()
        {
            m_data[LOInjectionSide.Low].Clear();
            m_data[LOInjectionSide.High].Clear();
            CalDate = null;
            ClearCache();
            Validate(DateTime.UtcNow, Temperature);
        }

        public void ClearCache()
        {
            m_cache[LOInjectionSide.Low].Clear();
            m_cache[LOInjectionSide.High].Clear();
        }

        /// <summary>
        /// The cache matches exact frequencies only; on a miss, all stored points are copied into
        /// lists and passed to the interpolation.
        /// </summary>
        private RefCalConstants GetConstants(double frequency_kHz, LOInjectionSide loInjectionSide)
        {
            // First lets check to see if we've already calculated the constants for this frequency.
            // If we have, just grab them from the cache.
            RefCalConstants result;
            if (m_cache[loInjectionSide].TryGetValue(frequency_kHz, out result))
            {
                return result;
            }

            // Otherwise, lets calculate them. This is expensive - hence caching...
            result = RefCalUtilities.Interpolate(frequency_kHz, 
                m_data[loInjectionSide].Keys.ToList(),
                m_data[loInjectionSide].Values.ToList());

            //...and then adding it to the cache.
            m_cache[loInjectionSide][frequency_kHz] = result;
            // Warns once every 1000 entries after the cache passes 100000.
            if (m_cache[loInjectionSide].Count > 100000 && m_cache[loInjectionSide].Count % 1000 == 0) 
                Console.WriteLine("[ReferencePlaneData] WARNING: CACHE SIZE EXCEEDING {0}. MUST CLEAR!!!", m_cache[loInjectionSide].Count);
            return result;
        }

        public DateTime? CalDate { get; set; }

        public int Temperature { get; set; }

        public CalStatus Status { get; internal set; }

        /// <summary>
        /// Checks run in order, so missing data outranks age and age outranks temperature. Example
        /// with Temperature 30: a reading above 38 or below 22 gives TempInvalid, and once
        /// TempInvalid it stays so until the reading is back within 24 to 36. A time 13 hours after
        /// CalDate gives TimeInvalid, and 37 hours gives Expired.
        /// </summary>
        public void Validate(DateTime time, double temperature)
        {
            var prevStatus = Status;
            if (CalDate.HasValue == false || m_data[LOInjectionSide.Low].Count == 0 || m_data[LOInjectionSide.High].Count == 0)
                Status = CalStatus.NotCalibrated;
            else if (time > CalDate.Value.AddHours(TIME_EXPIRED))
                Status = CalStatus.Expired;
            else if (time > CalDate.Value.AddHours(TIME_INVALID))
                Status = CalStatus.TimeInvalid;
            else if (temperature > Temperature + TEMP_TOLERANCE || temperature < Temperature - TEMP_TOLERANCE || 
                    (Status == CalStatus.TempInvalid && 
                    (temperature > Temperature + TEMP_HYSTERESIS || temperature < Temperature - TEMP_HYSTERESIS)))
                Status = CalStatus.TempInvalid;
            else
                Status = CalStatus.Calibrated;
            if (Status != prevStatus)
                FireStatusChanged(prevStatus, Status);
        }

        private void FireStatusChanged(CalStatus from, CalStatus to)
        {
            var handler = StatusChanged;
            if (handler != null)
                handler(this, new ChangeEventArgs<CalStatus>(from, to));
        }

        /// <summary>
        /// TimeInvalid and TempInvalid still count as valid; only missing or expired calibrations
        /// do not.
        /// </summary>
        public bool IsValid
        {
            get { return Status != CalStatus.NotCalibrated && Status != CalStatus.Expired; }
        }

        /// <summary>
        /// A file with another version is ignored and the current data stays untouched; a missing
        /// temperature defaults to 28. Each child element name must parse as an LOInjectionSide,
        /// and a repeated frequency overwrites the earlier point.
        /// </summary>
        public void Read(string fileName)
        {
            XElement root = XDocument.Load(fileName).Element("ReferencePlaneData");
            var version = int.Parse(root.Attribute("version").Value);
            if (version != Version) return;
            // Parsed with the invariant culture, then converted to UTC to match the times Validate
            // compares against.
            CalDate = DateTime.Parse(root.Attribute("calDate").Value, CultureInfo.InvariantCulture).ToUniversalTime();
            var temperatureAttribute = root.Attribute("temperature");
            Temperature = temperatureAttribute != null ? Convert.ToInt32(temperatureAttribute.Value) : 28;
            
            foreach (var child in root.Elements())
            {
                var side = (LOInjectionSide)Enum.Parse(typeof(LOInjectionSide), child.Name.ToString(), false);
                foreach (var point in child.Elements())
                {
                    var freq_kHz = double.Parse(point.Attribute("freq_kHz").Value, CultureInfo.InvariantCulture);
                    var a = Mirotix.Platform.ComplexNumber.Parse(point.Attribute("a").Value);
                    var b = Mirotix.Platform.ComplexNumber.Parse(point.Attribute("b").Value);
                    var c = Mirotix.Platform.ComplexNumber.Parse(point.Attribute("c").Value);
                    m_data[side][freq_kHz] = new RefCalConstants(a, b, c);
                }
            }
        }

        /// <summary>
        /// Creates the directory when needed; when CalDate is unset, the current UTC time is
        /// written instead.
        /// </summary>
        public void Write(string fileName)
        {
            var directory = Path.GetDirectoryName(fileName);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            new XDocument(new XDeclaration("1.0", "utf-8", "yes"),
                new XElement("ReferencePlaneData",
                    new XAttribute("version", Version),
                    new XAttribute("calDate", CalDate != null ? CalDate.Value.ToString("u") : DateTime.UtcNow.ToString("u")),
                    new XAttribute("temperature",Temperature),
                    m_data.Select(p1 => new XElement(p1.Key.ToString(),
                        p1.Value.Select(p2 => new XElement("Point",
                            new XAttribute("freq_kHz", p2.Key.ToString(CultureInfo.InvariantCulture)),
                            new XAttribute("a", p2.Value.A),
                            new XAttribute("b", p2.Value.B),
                            new XAttribute("c", p2.Value.C))))))).Save(fileName);
        }
    }
}
