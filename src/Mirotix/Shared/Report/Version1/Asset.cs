/*
 * Represents a report item tied to a file named by Filename. It inherits time, tags, location and
 * IDs from AbstractReportItem, and UseSidecar starts as true and can be changed only by this class
 * or a subclass.
 */
using System;
using Mirotix.Shared.Report.Version1.Xmp;
using Mirotix.Platform;

namespace Mirotix.Shared.Report.Version1
{
    [Serializable]
    public class Asset : AbstractReportItem
    {
        protected const String GardezoNS = "http://www.gardezo.com/gardezo/1.0/";
        protected const String GardezoPrefix = "gardezo";

        public Asset()
            : base()
        {
            UseSidecar = true;
        }

        [System.Xml.Serialization.XmlAttribute]
        public String Filename { get; set; }

        [System.Xml.Serialization.XmlIgnore]
        public Boolean UseSidecar { get; protected set; }
    }
}
