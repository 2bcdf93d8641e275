/*
 * Report is the root of a version 2 report: header fields describing the site, operator,
 * contractor and device under test, plus a list of items that each serialize themselves. A report
 * is created empty with a fresh ID, upgraded from a version 1 report, or read from the XML that
 * Serialize writes. In that XML the items sit inside an Items element and the header values are
 * added through TryAdd. Two static tables give display names for test types.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Mirotix.Platform;
using Mirotix.Platform.Xml;

namespace Mirotix.Shared.Report.Version2 {
    public class Report {
        public Guid ID;
        public String Site;
        public String Operator;
        public String Description;
        public String Comment;
        public Location Location;
        public String LocationDescription;
        public String Contractor;
        public String ContractorDetails;
        public String ContractorLogo;
        public String TestName;
        public String DUTModel;
        public String DUTSerialNumber;
        public DateTime? Date;
        public List<AbstractItem> Items = new List<AbstractItem>();       
        public Report() {
            this.ID = Guid.NewGuid();
        }        
        public Report(XElement element) {           
            if (element.Name.LocalName != "Report") {
                throw new ArgumentException();
            }
            // Each child of Items is turned into an object by reflection: its element name, such
            // as Image, is appended to this namespace and that class's constructor taking an
            // XElement is invoked. Every item element name must therefore match an AbstractItem
            // class here that has such a constructor.
            this.Items.AddRange(element.Element("Items").Elements().Select(el => new { el, type = Type.GetType("Mirotix.Shared.Report.Version2." + el.Name.LocalName) }).Select(a => (AbstractItem)Activator.CreateInstance(a.type, new object[] { a.el })));
            // A report without a readable ID gets a new one.
            if (!element.TryConvertValue("ID", out this.ID)) {
                this.ID = Guid.NewGuid();
            }
            element.TryConvertValue("Site", out this.Site);
            element.TryConvertValue("Operator", out this.Operator);
            element.TryConvertValue("Description", out this.Description);
            element.TryConvertValue("Comment", out this.Comment);
            element.TryConvertValue("Location", out this.Location);
            element.TryConvertValue("LocationDescription", out this.LocationDescription);
            element.TryConvertValue("Contractor", out this.Contractor);
            element.TryConvertValue("ContractorDetails", out this.ContractorDetails);
            element.TryConvertValue("ContractorLogo", out this.ContractorLogo);
            element.TryConvertValue("TestName", out this.TestName);
            element.TryConvertValue("DUTModel", out this.DUTModel);
            element.TryConvertValue("DUTSerialNumber", out this.DUTSerialNumber);
            // SpecifyKind only relabels the stored value as UTC without shifting it, which matches
            // Serialize writing the date in UTC.
            if (element.TryConvertValue("Date", out this.Date)) {
                this.Date = DateTime.SpecifyKind(this.Date.Value, DateTimeKind.Utc);
            }
        }
        /// <summary>
        /// Builds the header from a version 1 report. Location has no counterpart and stays null,
        /// the old location text moves to LocationDescription, and Items starts empty.
        /// </summary>
        public Report(Version1.Report report, string root) {
            this.ID = Guid.NewGuid();
            this.Site = report.Site;
            this.Operator = report.Operator;
            this.Description = report.Description;
            this.Comment = report.Comments;
            this.Location = null;
            this.LocationDescription = report.Location;
            this.Contractor = report.Contractor;
            this.ContractorDetails = report.ContractorDetails;
            // The logo is referenced by file name only when ContractorLogo.png exists in the root
            // folder.
            if (File.Exists(Path.Combine(root, "ContractorLogo.png"))) {
                this.ContractorLogo = "ContractorLogo.png";
            }
            this.TestName = report.ProductionTest;
            this.DUTModel = report.DUTModel;
            this.DUTSerialNumber = report.DUTSerialNumber;
            this.Date = report.Date;
            this.Items = new List<AbstractItem>();
        }
        public XElement Serialize() {
            XElement element = new XElement("Report",
                new XElement("Items",
                    this.Items.Select(item => item.Serialize())));
            element.TryAdd("ID", this.ID);
            element.TryAdd("Site", this.Site);
            element.TryAdd("Operator", this.Operator);
            element.TryAdd("Description", this.Description);
            element.TryAdd("Comment", this.Comment);
            element.TryAdd("Location", this.Location);
            element.TryAdd("LocationDescription", this.LocationDescription);
            element.TryAdd("Contractor", this.Contractor);
            element.TryAdd("ContractorDetails", this.ContractorDetails);
            element.TryAdd("ContractorLogo", this.ContractorLogo);
            element.TryAdd("TestName", this.TestName);
            element.TryAdd("DUTModel", this.DUTModel);
            element.TryAdd("DUTSerialNumber", this.DUTSerialNumber);
            // Dates are written in UTC with minute precision in invariant culture, so a time of
            // 14:05:37 UTC is written as 14:05 and reads back as 14:05:00 UTC.
            element.TryAdd("Date", this.Date.HasValue ? this.Date.Value.ToUniversalTime().ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture) : null);
            return element;
        }
        /// <summary>
        /// Maps eight TestType values to names; the short table differs only for DTF, RTF and Rx,
        /// and Tx maps to Report_Transmission in both tables.
        /// </summary>
        public readonly static Dictionary<TestType, string> TestTypeName = new Dictionary<TestType, string> {
            { TestType.CableLoss, "CableLoss" },
            { TestType.DTF, "DistanceToFault" },
            { TestType.PIM, "PIM" },
            { TestType.RL, "ReturnLoss" },
            { TestType.RTF, "RangeToFault" },
            { TestType.Rx, "SpectrumMonitor" },
            { TestType.SweptPIM, "SweptPIM" },
            { TestType.Tx, "Report_Transmission" }
        };
        public readonly static Dictionary<TestType, string> TestTypeShortName = new Dictionary<TestType, string> {
            { TestType.CableLoss, "CableLoss" },
            { TestType.DTF, "DTF" },
            { TestType.PIM, "PIM" },
            { TestType.RL, "ReturnLoss" },
            { TestType.RTF, "RTF" },
            { TestType.Rx, "Spectrum" },
            { TestType.SweptPIM, "SweptPIM" },
            { TestType.Tx, "Report_Transmission" }
        };
    }
}
