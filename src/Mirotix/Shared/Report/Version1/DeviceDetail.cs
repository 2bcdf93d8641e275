/*
 * Describes one pairing of software versions and calibration due date for a device, given a new
 * Guid on construction so that report items can refer to it by ID in the XML.
 */
using System;
using System.Xml.Serialization;

namespace Mirotix.Shared.Report.Version1
{
	[Serializable]
	public class DeviceDetail
	{
		[XmlAttribute("ID")]
		public Guid ID { get; set; }
		[XmlAttribute("SWVersions")]
		public string SoftwareVersions { get; set; }
		[XmlAttribute("CalDueDate")]
		public string CalibrationDueDate { get; set; }

		/// <summary>
		/// Not written to XML; ReportBundle sets this back-link when it creates a detail, and again
		/// when an opened item refers to the detail.
		/// </summary>
		[XmlIgnore]
		public Device Device { get; set; }

		public DeviceDetail()
		{
			ID = Guid.NewGuid();
		}

		/// <summary>
		/// Compares only the two text fields and ignores ID and Device, so a detail read from
		/// another bundle can match one already held here.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (obj is DeviceDetail)
			{
				DeviceDetail other = (DeviceDetail)obj;
				return (other.SoftwareVersions == SoftwareVersions && other.CalibrationDueDate == CalibrationDueDate);
			}
			return false;
		}

		/// <summary>
		/// Built from the same two fields as Equals, so equal details hash alike.
		/// </summary>
		public override int GetHashCode()
		{
			return SoftwareVersions.GetHashCode() + CalibrationDueDate.GetHashCode();
		}
	}
}
