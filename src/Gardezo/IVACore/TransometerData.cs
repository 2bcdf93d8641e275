/*
 * Stores transometer calibration for each receiver, keyed by receiver identifier, and loads and
 * saves it as versioned XML. A Receiver holds frequency-to-loss points, interpolates between them,
 * and counts as Calibrated once Validate finds at least one point. GetOrAddReceiver creates
 * entries on demand and raises ReceiversChanged when it does. Read accepts a file only when its
 * version attribute equals Version.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using System.IO;

using Mirotix.Platform;
using Gardezo.IVACommon;

namespace Gardezo.IVACore
{
    /// <summary>
    /// Transometer calibration data.
    /// </summary>
    public class TransometerData
    {
        /// <summary>
        /// Written by Write; Read ignores any file with a different value.
        /// </summary>
        private const int Version = 1;

        private Dictionary<string, Receiver> receivers = new Dictionary<string, Receiver>();

        public class Receiver
        {
            public Receiver()
            {
                Status = CalStatus.NotCalibrated;
                Points = new SortedList<double, double>();
            }

            public DateTime CalDate { get; set; }
            public int TxCalTemperature { get; set; }
            public int RxCalTemperature { get; set; }
            public SortedList<double, double> Points { get; set; }
            public float IFFilterOffset_kHz { get; set; }
            public float Drift_ms_min { get; set; }

            public event EventHandler<ChangeEventArgs<CalStatus>> StatusChanged;
            public CalStatus Status { get; private set; }
            /// <summary>
            /// Status changes only here, so code that changes Points must call Validate.
            /// StatusChanged fires only on an actual transition.
            /// </summary>
            public void Validate()
            {
                CalStatus oldStatus = Status;
                Status = Points.Count > 0 ? CalStatus.Calibrated : CalStatus.NotCalibrated;

                if (Status != oldStatus)
                {
                    FireStatusChanged(oldStatus, Status);
                }
            }

            public bool IsValid { get { return Status == CalStatus.Calibrated; } }

            /// <summary>
            /// Interpolates the stored loss at any frequency from the sorted point keys and values.
            /// </summary>
            public double GetPoint(double frequency_kHz)
            {
                return ComplexMath.Interpolate(frequency_kHz, Points.Keys, Points.Values);
            }

            private void FireStatusChanged(CalStatus from, CalStatus to)
            {
                var handler = StatusChanged;
                if (handler != null)
                {
                    handler(this, new ChangeEventArgs<CalStatus>(from, to));
                }
            }
        }

        public event EventHandler ReceiversChanged;

        public TransometerData()
        {
        }

        /// <summary>
        /// Returns a copy of the keys, so callers can change the dictionary while iterating the
        /// list.
        /// </summary>
        public List<string> ReceiverList { get { return receivers.Keys.ToList(); } }

        #region Load/Save/List
        /// <summary>
        /// The event fires only when a new, uncalibrated entry is created; existing entries are
        /// returned unchanged.
        /// </summary>
        public Receiver GetOrAddReceiver(string identifier)
        {
            Receiver receiver = null;
            if (!receivers.TryGetValue(identifier, out receiver))
            {
                // IVA not in table
                receiver = new Receiver();
                receivers[identifier] = receiver;
                FireReceiversChanged();
            }
            return receiver;
        }

        public void RemoveReceiver(string identifier)
        {
            receivers.Remove(identifier);
            // ReceiversChanged is raised even when the identifier was not present.
            FireReceiversChanged();
        }

        /// <summary>
        /// A different version returns without changing anything. A matching file replaces
        /// receivers with the same identifier, keeps the others, and raises no ReceiversChanged.
        /// Only drift_ms_min is optional (defaulting to 0); the other attributes must be present.
        /// </summary>
        public void Read(string fileName)
        {
            XElement root = XDocument.Load(fileName).Element("TransometerData");
            int ver = int.Parse(root.Attribute("version").Value);

            if (ver != Version)
            {
                return;
            }

            foreach (XElement receiverElement in root.Elements())
            {
                Receiver receiver = new Receiver();
                // The element name is the receiver identifier, so Write needs identifiers that are
                // valid XML names.
                string identifier = receiverElement.Name.ToString();

                // Parsed with the invariant culture and stored as UTC.
                receiver.CalDate = DateTime.Parse(receiverElement.Attribute("calDate").Value, CultureInfo.InvariantCulture).ToUniversalTime();
                receiver.TxCalTemperature = Convert.ToInt32(receiverElement.Attribute("txCalTemperature").Value, CultureInfo.InvariantCulture);
                receiver.RxCalTemperature = Convert.ToInt32(receiverElement.Attribute("rxCalTemperature").Value, CultureInfo.InvariantCulture);
                receiver.IFFilterOffset_kHz = Convert.ToSingle(receiverElement.Attribute("ifFilterOffset_kHz").Value, CultureInfo.InvariantCulture);
                receiver.Drift_ms_min = receiverElement.Attribute("drift_ms_min") == null ? 0 : Convert.ToSingle(receiverElement.Attribute("drift_ms_min").Value, CultureInfo.InvariantCulture);

                receiver.Points = new SortedList<double, double>();
                foreach (XElement point in receiverElement.Elements())
                {
                    double frequency_kHz = double.Parse(point.Attribute("freq_kHz").Value, CultureInfo.InvariantCulture);
                    double power_dB = double.Parse(point.Attribute("loss_dB").Value, CultureInfo.InvariantCulture);
                    // If a frequency appears twice, the last point wins.
                    receiver.Points[frequency_kHz] = power_dB;
                }
                // Validate runs before the receiver is stored, while it has no subscribers yet.
                receiver.Validate();
                receivers[identifier] = receiver;
            }
        }

        public void Write(string fileName)
        {
            string directory = Path.GetDirectoryName(fileName);
            // Creates the target folder when the path includes one; a bare file name uses the
            // current directory.
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Writes one element per receiver, named by its identifier, with its attributes and
            // one Point child per frequency; Read expects exactly this layout.
            XDocument doc = new XDocument(
                new XDeclaration("1.0", "utf-8", "yes"),
                new XElement("TransometerData",
                    new XAttribute("version", Version),
                    receivers.Select((p1) => new XElement(p1.Key, // <primary identifer>
                            new XAttribute("calDate", p1.Value.CalDate.ToString("u")),
                            new XAttribute("txCalTemperature", p1.Value.TxCalTemperature),
                            new XAttribute("rxCalTemperature", p1.Value.RxCalTemperature),
                            new XAttribute("ifFilterOffset_kHz", p1.Value.IFFilterOffset_kHz),
                            new XAttribute("drift_ms_min", p1.Value.Drift_ms_min),
                             p1.Value.Points.Select((p2) => new XElement("Point",
                                new XAttribute("freq_kHz", p2.Key.ToString(CultureInfo.InvariantCulture)),
                                new XAttribute("loss_dB", p2.Value))
                            )))));

            doc.Save(fileName);
        }

        private void FireReceiversChanged()
        {
            var handler = ReceiversChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
        #endregion
    }
}
