/*
 * Defines the shared data for a report item that is serialized as XML: a UTC time, tags, a
 * location, a comment, and the IDs of a device detail and a state. Each ID property pairs an
 * attached object with a stored Guid. On read, the attached object's ID wins. On write, a Guid
 * that differs from the attached object's ID detaches it. WriteMetadata throws unless a subclass
 * overrides it.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Mirotix.Platform;
using Mirotix.Shared.Report.Version1.Xmp;
using IVAApp;


namespace Mirotix.Shared.Report.Version1
{
    [Serializable]
    public abstract class AbstractReportItem
    {
        private DateTime m_time;
        private Guid m_deviceDetailID;
        private Guid m_stateID;

        /// <summary>
        /// A new item starts with an empty tag list rather than null, so callers can add to Tags at
        /// once.
        /// </summary>
        public AbstractReportItem()
        {
            Tags = new List<String>();
        }

        [XmlIgnore]
        public int ID;

        [XmlAttribute("DeviceDetailID")]
        public Guid DeviceDetailID
        {
            // When no DeviceDetail is attached, the Guid stored by the setter is returned; this is
            // how a value read from the XML attribute survives.
            get
            {
                if (DeviceDetail != null)
                {
                    return DeviceDetail.ID;
                }
                else 
                {
                    return m_deviceDetailID;
                }
            }
            set
            {
                m_deviceDetailID = value;
                // Example: with a DeviceDetail whose ID is A attached, assigning B stores B and
                // drops the object, so the getter then returns B; assigning A again keeps the
                // object.
                if (DeviceDetail != null && DeviceDetail.ID != value)
                {
                    DeviceDetail = null;
                }
            }
        }

        [XmlAttribute("StateID")]
        public Guid StateID
        {
            get
            {
                if (State != null)
                {
                    return State.ID;
                }
                else
                {
                    return m_stateID;
                }
            }
            set
            {
                m_stateID = value;
                if (State != null && State.ID != value)
                {
                    State = null;
                }
            }
        }

        [XmlElement("Tag")]
        public List<string> Tags { get; set; }

        [XmlElement("Location")]
        public Location Location { get; set; }

        [XmlAttribute("Time")]
        public DateTime Time
        {
            get
            {
                return m_time;
            }
            set
            {
                // Unspecified values are refused because ToUniversalTime would treat them as local
                // time, which could shift them by the local offset.
                if (value.Kind == DateTimeKind.Unspecified)
                {
                    throw new ArgumentException("DateTime kind must be specified.", "value");
                }
                m_time = value.ToUniversalTime();
            }
        }

        [XmlAttribute("Comment")]
        public String Comment { get; set; }

        [XmlIgnore]
        public DeviceDetail DeviceDetail { get; set; }

        [XmlIgnore]
        public State State { get; set; }

        public virtual void WriteMetadata(Report report, String directory, IXmpWriter writer)
        {
            throw new NotSupportedException();
        }
    }
}
