/*
 * A single measurement item holding two carrier powers, the PIM reading, peak PIM, a pass flag and
 * the mode as XML attributes, with minimum PIM and peak return loss as optional child elements.
 */
using System;
using System.Xml.Serialization;
using Mirotix.Platform;

namespace Mirotix.Shared.Report.Version1
{
	[Serializable]
	public class TestPoint : AbstractReportItem
	{
		[XmlAttribute("P1")]
		public double P1_dBm { get; set; }
		[XmlAttribute("P2")]
		public double P2_dBm { get; set; }
		[XmlAttribute("PIM")]
		public double PIM_dBm { get; set; }
		[XmlAttribute("Pass")]
		public bool Pass { get; set; }
		[XmlAttribute("PeakPIM")]
		public double PeakPIM_dBm { get; set; }

		[XmlElement("MinPIM", IsNullable = true)]
		public double? MinPIM_dBm { get; set; }
		/// <summary>
		/// XmlSerializer finds this method by its name pattern, so a null value leaves the MinPIM
		/// element out; reading a file without it leaves the property null.
		/// </summary>
		public bool ShouldSerializeMinPIM_dBm() { return MinPIM_dBm.HasValue; }

		[XmlElement("PeakRL", IsNullable = true)]
		public double? PeakRL_dB { get; set; }
		public bool ShouldSerializePeakRL_dB() { return PeakRL_dB.HasValue; }
		
		[XmlAttribute("Mode")]
		public string Mode { get; set; }

		public TestPoint() { }
	}
}
