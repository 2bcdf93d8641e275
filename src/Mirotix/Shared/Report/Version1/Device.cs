/*
 * Represents one instrument, identified by serial number and model, with the detail records that
 * ReportBundle attaches to it; the detail list starts empty so entries can be added at once.
 */
using System;
using System.Collections.Generic;
using Mirotix.Platform;
using System.Xml.Serialization;

namespace Mirotix.Shared.Report.Version1
{
	[Serializable]
	public class Device
	{
		[XmlAttribute("ID")]
		public string SerialNumber { get; set; }
		[XmlAttribute("Model")]
		public string Model { get; set; }

		public List<DeviceDetail> Details { get; set; }

		public Device()
		{
			Details = new List<DeviceDetail>();
		}
	}
}
