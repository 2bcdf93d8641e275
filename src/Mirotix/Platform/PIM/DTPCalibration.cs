/*
 * Keeps calibration data for each sweep under an int key computed from that sweep's settings, and
 * loads it from or saves it to an XML file. GetKey links a DTPSweep to its entry, and every lookup
 * skips entries older than a number of hours the caller passes in. Write also deletes expired
 * entries from memory before it serialises, so the file holds only entries still valid when it was
 * written. Every access to the dictionary locks m_lock, except the assignment in Read, which runs
 * only from the constructor. DTPSweepCalibration.GetPoint interpolates offsets linearly between
 * stored points.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using Mirotix.Platform.Collections;
using Mirotix.Platform.Xml;

namespace Mirotix.Platform.PIM
{
    public class DTPCalibration
    {
        public const int LATEST_VERSION = 1;

        /// <summary>
        /// Combines product, fixed tx frequency, range endpoints, sweep ID, max distance, rx step
        /// and each tx power with a 17/23 multiply-add hash; overflow wraps in the default
        /// unchecked context. A null range or power dictionary is skipped, and powers are hashed in
        /// dictionary enumeration order. Two sweeps whose hashes are equal share one entry.
        /// </summary>
        public static int GetKey(DTPSweep s)
        {
            // A null sweep throws ArgumentNullException; a null Measurement or Product throws
            // NullReferenceException on the next line.
            if (s == null) { throw new ArgumentNullException(); }

            int hash = 17;
            hash = hash * 23 + s.Measurement.Product.GetHashCode();
            hash = hash * 23 + s.TxFixed_kHz.GetHashCode();
            if (s.TxRange_kHz != null)
            {
                hash = hash * 23 + s.TxRange_kHz.Start.GetHashCode();
                hash = hash * 23 + s.TxRange_kHz.End.GetHashCode();
            }
            if (s.RxRange_kHz != null)
            {
                hash = hash * 23 + s.RxRange_kHz.Start.GetHashCode();
                hash = hash * 23 + s.RxRange_kHz.End.GetHashCode();
            }                
            hash = hash * 23 + s.TxSweepID.GetHashCode();
            hash = hash * 23 + s.MaxDistance_m.GetHashCode();
            hash = hash * 23 + s.RxStep_kHz.GetHashCode();
            if (s.TxPower_dBm != null)
            {
                foreach (double tx in s.TxPower_dBm.Values)
                {
                    hash = hash * 23 + tx.GetHashCode();
                }
            }
            return hash;
        }

        /// <summary>
        /// Read sets this from the file, but Write always writes LATEST_VERSION whatever this field
        /// holds.
        /// </summary>
        public int Version = LATEST_VERSION;

        XmlSerializableDictionary<int, DTPSweepCalibration> m_sweepCals = new XmlSerializableDictionary<int, DTPSweepCalibration>();
        object m_lock = new object();

        public DTPCalibration() : this(null) { }
        /// <summary>
        /// A null or empty name gives an empty calibration; otherwise any load or parse failure in
        /// Read comes out of the constructor.
        /// </summary>
        public DTPCalibration(string fileName)
        {
            if (!string.IsNullOrEmpty(fileName))
            {
                Read(fileName);
            }
        }

        void Read(string fileName)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(fileName);
            XmlElement node = doc.DocumentElement;
            // If the Version element is missing, versionNode is null and the next line throws
            // NullReferenceException.
            XmlElement versionNode = (XmlElement)node.SelectSingleNode("Version");
            Version = Convert.ToInt32(versionNode.InnerText);
            // For any other version the dictionary stays empty while Version keeps the file's
            // value, so every lookup reports that calibration is required.
            if (Version != LATEST_VERSION) { return; }

            XmlElement sweepsNode = (XmlElement)node.SelectSingleNode("SweepCals");
            m_sweepCals = XmlUtilities.Deserialise<XmlSerializableDictionary<int, DTPSweepCalibration>>(sweepsNode);
        }

        public void Write(string fileName, double dtpCalDuration_hrs)
        {
            if (string.IsNullOrEmpty(fileName)) { throw new ArgumentException("File name must not be null or empty", "fileName"); }

            XmlDocument doc = new XmlDocument();
            doc.AppendChild(doc.CreateXmlDeclaration("1.0", null, null));

            //Create the root element
            XmlElement root = doc.CreateElement("DTPCalibration");
            doc.AppendChild(root);

            XmlElement versionNode = doc.CreateElement("Version");
            versionNode.InnerText = Convert.ToString(LATEST_VERSION);
            root.AppendChild(versionNode);
            
            XmlElement sweepsNode = doc.CreateElement("SweepCals");
            lock (m_lock)
            {
                // Keys are collected first because removing entries while enumerating Keys would
                // throw InvalidOperationException.
                List<int> removeKeys = new List<int>();
                foreach (int key in m_sweepCals.Keys)
                {
                    // Example: an entry dated 10:00 with a 2-hour duration is removed once UtcNow
                    // passes 12:00; at exactly 12:00 it is kept, matching the <= test in the
                    // lookups.
                    if (DateTime.UtcNow > m_sweepCals[key].Date.AddHours(dtpCalDuration_hrs))
                    {
                        removeKeys.Add(key);
                    }
                }
                foreach (int key in removeKeys)
                {
                    m_sweepCals.Remove(key);
                }
                // Serialising inside the lock stops an Add from changing the dictionary mid-write;
                // the file itself is written after the lock is released.
                XmlUtilities.Serialise<XmlSerializableDictionary<int, DTPSweepCalibration>>(m_sweepCals, sweepsNode);            
            }
            root.AppendChild(sweepsNode);

            // A null encoding makes XmlTextWriter write UTF-8; an existing file is overwritten.
            using (XmlTextWriter writer = new XmlTextWriter(fileName, null))
            {
                writer.Formatting = Formatting.Indented;
                doc.Save(writer);
            }
        }

        /// <summary>
        /// Replaces any entry with the same key, so calibrating a sweep again overwrites the old
        /// data.
        /// </summary>
        public void Add(DTPSweep s, DTPSweepCalibration cal)
        {
            lock (m_lock)
            {
                m_sweepCals[GetKey(s)] = cal;
            }
        }

        public bool CalibrationRequired(DTPSweep sweep, double dtpCalDuration_hrs)
        {
            return (GetSweepCalibration(sweep, dtpCalDuration_hrs) == null);
        }

        public DTPSweepCalibration GetSweepCalibration(DTPSweep sweep, double dtpCalDuration_hrs)
        {
            lock (m_lock)
            {
                DTPSweepCalibration sweepCal;
                // Expired entries count as absent here but stay in the dictionary; only Write
                // removes them.
                return ((m_sweepCals.TryGetValue(GetKey(sweep), out sweepCal)) && (DateTime.UtcNow <= sweepCal.Date.AddHours(dtpCalDuration_hrs)) ? sweepCal : null);
            }
        }

        public List<int> GetSweepCalibrationKeys(double dtpCalDuration_hrs)
        {
            lock (m_lock)
            {
                // ToList runs inside the lock, so the caller gets a snapshot that later Add or
                // Write calls leave unchanged.
                return (m_sweepCals.Where(pair => (DateTime.UtcNow <= pair.Value.Date.AddHours(dtpCalDuration_hrs))).Select(pair => pair.Key)).ToList<int>();
            }
        }

        /// <summary>
        /// The calibration of one sweep: the UTC time it was made, which drives expiry, and its
        /// points, which GetPoint searches as if they were sorted by ascending frequency.
        /// </summary>
        public class DTPSweepCalibration
        {
            public DateTime Date = DateTime.UtcNow;
            public List<Point> Data = new List<Point>();

            /// <summary>
            /// Finds the first point above frequency_kHz, searching from index 1 up to the last
            /// index, and interpolates between that point and the one before it. A frequency
            /// outside the data is extrapolated from the first two or the last two points. Example:
            /// 100 kHz at 1 dB and 200 kHz at 3 dB give 1 + 2/100 * 50 = 2 dB at 150 kHz. Fewer
            /// than two points throws ArgumentOutOfRangeException.
            /// </summary>
            public Point GetPoint(double frequency_kHz)
            {
                Point p = new Point();
                p.Frequency_kHz = frequency_kHz;

                // Locate the two closest sweep points.                
                int rightIndex = 0;                            // index of closest sweep point above frequency
                rightIndex = 1;
                for (; rightIndex < Data.Count - 1; rightIndex++)
                {
                    if (Data[rightIndex].Frequency_kHz > frequency_kHz)
                    {
                        break;
                    }
                }
                // Interpolate calibration points around this frequency
                int leftIndex = rightIndex - 1;
                int upIndex = rightIndex;
                double deltaFreq_kHz = Data[upIndex].Frequency_kHz - Data[leftIndex].Frequency_kHz;
                // Two points at the same frequency would divide by zero, so the upper point's
                // offsets are used unchanged.
                if (deltaFreq_kHz == 0.0)
                {
                    p.PowerOffset_dB = Data[upIndex].PowerOffset_dB;
                    p.PhaseOffset_deg = Data[upIndex].PhaseOffset_deg;
                }
                else
                {
                    double o = Data[leftIndex].PowerOffset_dB;
                    double r = Data[upIndex].PowerOffset_dB;
                    p.PowerOffset_dB = o + (r - o) / deltaFreq_kHz * (frequency_kHz - Data[leftIndex].Frequency_kHz);
                    o = Data[leftIndex].PhaseOffset_deg;
                    r = Data[upIndex].PhaseOffset_deg;
                    p.PhaseOffset_deg = o + (r - o) / deltaFreq_kHz * (frequency_kHz - Data[leftIndex].Frequency_kHz);
                }
                return p;
            }
        }

        public class Point
        {
            private double m_frequency_kHz;
            private double m_powerOffset_dB;
            private double m_phaseOffset_deg;

            public Point() { }

            [XmlAttribute]
            public double Frequency_kHz
            {
                get { return m_frequency_kHz; }
                set { m_frequency_kHz = value; }
            }

            [XmlAttribute]
            public double PowerOffset_dB
            {
                get { return m_powerOffset_dB; }
                set { m_powerOffset_dB = value; }
            }

            [XmlAttribute]
            public double PhaseOffset_deg
            {
                get { return m_phaseOffset_deg; }
                set { m_phaseOffset_deg = value; }
            }

            public override string ToString()
            {
                return string.Format("DTPCalibration.Point(Frequency_kHz:{0}, PowerOffset_dB:{1}, PhaseOffset_deg:{2})", Frequency_kHz, PowerOffset_dB, PhaseOffset_deg);
            }
        }
    }
}
