/*
 * Wraps a modeless version 1 plot image as a test point, storing its picture and CSV file names
 * under the Plot and Data asset keys; plots that have a mode are rejected.
 */
using System;
using System.Xml.Linq;
using Mirotix.Platform;
using Mirotix.Platform.Xml;
using Mirotix.Shared.Report;

namespace Mirotix.Shared.Report.Version2 {
    [Preserve(AllMembers = true)]
    public class Plot : TestPoint {
        public Plot(XElement element) : base(element) {
            
        }
        public Plot(Version1.PlotImage plotImage) : base(plotImage) {
            if (!String.IsNullOrEmpty(plotImage.Mode)) {
                throw new ArgumentException("The Plot object is used for Version 1 backwards compatibility with modeless plots. Use 'Test' object instead.");
            }
            this.Assets["Plot"] = plotImage.Filename;
            this.Assets["Data"] = plotImage.CSVFilename;
        }
    }
}
