/*
 * Holds one measured point of a test: tags, a time, transmit setpoints and measured powers,
 * optional return-loss values, PIM and peak PIM in dBm, a pass flag, an optional location and
 * which transmitters were on. Time is normalized to UTC on every assignment. Description is built
 * from Tags and Location unless an explicit description was set and there are no tags. The
 * XmlElement attributes give several properties shorter element names for XmlSerializer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using Mirotix.Platform;

namespace Mirotix.Shared.Report.Original
{
    public class Result
    {
        private String m_description = null;
        private DateTime m_time;

        /// <summary>
        /// Both transmitters default to on and Tags to an empty list. So, unless a flag is cleared,
        /// the report may format this result's PIM in dBc.
        /// </summary>
        public Result()
        {
            Tx1Enabled = true;
            Tx2Enabled = true;
            Tags = new List<String>();
        }

        public Result(List<String> tags, DateTime time, double p1Setpoint_dBm, double p2Setpoint_dBm, double p1_dBm, double p2_dBm, double? rl1_dB, double? rl2_dB, 
            double pim_dBm, double pimPeak_dBm, bool pass, Location location, bool tx1Enabled, bool tx2Enabled)
            : this()
        {
            // A null tags argument becomes an empty list, keeping Tags non-null for Description
            // and for the report's string.Join.
            Tags = tags != null ? tags : new List<String>();
            Time = time;

            P1Setpoint_dBm = p1Setpoint_dBm;
            P2Setpoint_dBm = p2Setpoint_dBm;
            P1_dBm = p1_dBm;
            P2_dBm = p2_dBm;
            RL1_dB = rl1_dB;
            RL2_dB = rl2_dB;
            PIM_dBm = pim_dBm;
            PIMPeak_dBm = pimPeak_dBm;

            Pass = pass;
            Location = location;

            Tx1Enabled = tx1Enabled;
            Tx2Enabled = tx2Enabled;
        }

        public String Description
        {
            get
            {
                // An explicitly set description is returned only when it is non-empty and Tags is
                // empty; otherwise the text is rebuilt. Example: Tags ["A1", "B"] with location
                // 51.5, -0.1 gives "A1 B (51.5, -0.1)".
                if(!string.IsNullOrEmpty(m_description) && Tags.Count == 0) {
                    return m_description;
                }

                StringBuilder sb = new StringBuilder();
                sb.Append(String.Join(" ", Tags));
                if (Location != null)
                {
                    if (sb.Length > 0)
                    {
                        sb.Append(" ");
                    }
                    sb.Append(String.Format("({0}, {1})", Location.Latitude, Location.Longitude));
                }
                return sb.ToString();
            }
            set
            {
                m_description = value;
            }
        }

        public DateTime Time
        {
            get { return m_time; }
            set {
                // An Unspecified kind is rejected; Local is converted and Utc is kept. Any value
                // assigned here is therefore stored with Utc kind, which the PDF generator's
                // Instant.FromDateTimeUtc needs.
                if (value.Kind == DateTimeKind.Unspecified)
                {
                    throw new ArgumentException("DateTime kind must be specified.", "value");
                }
                m_time = value.ToUniversalTime();
            }
        }

        public int ID { get; set; }
        public List<String> Tags { get; set; }

        [XmlElement("P1Setpoint")]
        public double P1Setpoint_dBm { get; set; }
        [XmlElement("P2Setpoint")]
        public double P2Setpoint_dBm { get; set; }
        [XmlElement("P1")]
        public double P1_dBm { get; set; }
        [XmlElement("P2")]
        public double P2_dBm { get; set; }
        /// <summary>
        /// These RL values are nullable. The report sizes its RL columns by whether RL1 and RL2 are
        /// set on a test's first result.
        /// </summary>
        [XmlElement("RL1")]
        public double? RL1_dB { get; set; }
        [XmlElement("RL2")]
        public double? RL2_dB { get; set; }
        [XmlElement("PIM")]
        public double PIM_dBm { get; set; }
        [XmlElement("PIMPeak")]
        public double PIMPeak_dBm { get; set; }
        public Boolean Pass { get; set; }
        public Location Location { get; set; }
        public bool Tx1Enabled { get; set; }
        public bool Tx2Enabled { get; set; }
    }
}
