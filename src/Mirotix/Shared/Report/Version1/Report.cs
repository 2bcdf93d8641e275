/*
 * Holds the header fields of one report and its ordered list of measurement and asset items; every
 * header field is an XML attribute, and the items form the one nested list.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Mirotix.Shared.Report.Version1
{
	[Serializable]
	public class Report
	{
		[XmlAttribute("Site")]
		public string Site { get; set; }
		[XmlAttribute("Operator")]
		public string Operator { get; set; }
		[XmlAttribute("Description")]
		public string Description { get; set; }
		[XmlAttribute("Comments")]
		public string Comments { get; set; }

		[XmlAttribute("Location")]
		public string Location { get; set; }

		[XmlAttribute("Contractor")]
		public string Contractor { get; set; }
		[XmlAttribute("ContractorDetails")]
		public string ContractorDetails { get; set; }

		[XmlAttribute("ProductionTest")]
		public string ProductionTest { get; set; }

		[XmlAttribute("DUTModel")]
		public string DUTModel { get; set; }

		[XmlAttribute("DUTSerialNumber")]
		public string DUTSerialNumber { get; set; }

		/// <summary>
		/// Written as an XML attribute in the serializer's dateTime text form.
		/// </summary>
		[XmlAttribute("Date")]
		public DateTime Date { get; set; }

		/// <summary>
		/// Each XmlArrayItem entry lets XmlSerializer write that derived type into the one list and
		/// read it back as the same type.
		/// </summary>
		[XmlArrayItem(typeof(TestPoint))]
		[XmlArrayItem(typeof(Asset))]
		[XmlArrayItem(typeof(Image))]
		[XmlArrayItem(typeof(PlotImage))]
		public List<AbstractReportItem> Items { get; set; }

		public Report()
		{
			Items = new List<AbstractReportItem>();
		}
	}
}
