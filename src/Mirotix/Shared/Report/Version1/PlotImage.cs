/*
 * An image asset for a plot that also names its CSV data file and mode in the XML; the Plot object
 * stays in memory only.
 */
using System.Xml.Serialization;

using Mirotix.Shared.Report.Version1.Plotting;

namespace Mirotix.Shared.Report.Version1
{
	public class PlotImage : Image
	{
		[XmlIgnore]
		public Plot PlotData { get; set; }

		[XmlAttribute("CSV")]
		public string CSVFilename { get; set; }

		[XmlAttribute("Mode")]
		public string Mode { get; set; }

		public PlotImage()
		{
			UseSidecar = false;
		}
	}
}
