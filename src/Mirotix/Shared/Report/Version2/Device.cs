/*
 * Models a tested instrument for the version 2 report format. Device carries a serial number, a
 * model and a list of DeviceDetails, and DeviceDetails carries software versions and calibration
 * dates. Both can be built directly, upgraded from the Version1 classes, or read back from the XML
 * that their Serialize methods write, where a Details element wraps one DeviceDetails element per
 * entry. Matches compares identifying fields only: it leaves out Details for devices and Id for
 * details.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Mirotix.Platform.Xml;

namespace Mirotix.Shared.Report.Version2 {
    public class Device {
        public string SerialNumber;
        public string Model;
        public List<DeviceDetails> Details = new List<DeviceDetails>();
        public Device(string serialNumber, string model) {
            this.SerialNumber = serialNumber;
            this.Model = model;
        }
        /// <summary>
        /// Upgrades a version 1 device without carrying over any details, so Details stays empty.
        /// </summary>
        public Device(Version1.Device device) {
            this.SerialNumber = device.SerialNumber;
            this.Model = device.Model;
        }
        public Device(XElement element) {
            if (element.Name.LocalName != "Device") {
                throw new ArgumentException();
            }
            this.SerialNumber = element.Attribute("SerialNumber").Convert<String>();
            this.Model = element.Attribute("Model").Convert<String>();
            // Descendants returns every nested element, not only direct children, and each one
            // must be named DeviceDetails or its constructor throws ArgumentException; a Details
            // child element is required.
            this.Details.AddRange(element.Element("Details").Descendants().Select(e => new DeviceDetails(e)));
        }
        public XElement Serialize() {
            return new XElement("Device",
                new XAttribute("SerialNumber", this.SerialNumber),
                new XAttribute("Model", this.Model),
                new XElement("Details",
                    this.Details.Select(detail => detail.Serialize())));
        }
        /// <summary>
        /// Identity check on serial number and model using ordinal string equality; Details are not
        /// compared.
        /// </summary>
        public bool Matches(Device device) {
            return device != null && this.SerialNumber == device.SerialNumber && this.Model == device.Model;
        }
    }
    public class DeviceDetails {
        public Guid Id;
        public String SoftwareVersions;
        public DateTime? CalibrationDue;
        public DateTime? CalibrationDate;
        public DeviceDetails(string softwareVersions, DateTime? calDue, DateTime? calDate) {
            // Each new entry gets a fresh Id, which Matches ignores, so two entries with equal
            // fields still match.
            this.Id = Guid.NewGuid();
            this.SoftwareVersions = softwareVersions;
            this.CalibrationDue = calDue;
            this.CalibrationDate = calDate;
        }
        public DeviceDetails(Mirotix.Shared.Report.Version1.DeviceDetail deviceDetail) {
            this.Id = deviceDetail.ID;
            this.SoftwareVersions = deviceDetail.SoftwareVersions;
            // DateTime.Parse uses the current culture, and any failure leaves CalibrationDue null;
            // ToUniversalTime treats an Unspecified result as local time when converting to UTC.
            try {
                DateTime calDue = DateTime.Parse(deviceDetail.CalibrationDueDate);
                this.CalibrationDue = calDue.ToUniversalTime();
            }
            catch {
                
            }

            // The calibration date is not taken from the version 1 detail and is always left null
            // here.
            this.CalibrationDate = null;
        }
        public DeviceDetails(XElement element) {
            if (element.Name.LocalName != "DeviceDetails") {
                throw new ArgumentException();
            }
            // ID and SWVersions are read from attributes, while the two calibration dates go
            // through TryConvertValue under the CalDue and CalDate names that Serialize writes.
            this.Id = element.Attribute("ID").Convert<Guid>();
            this.SoftwareVersions = element.Attribute("SWVersions").Convert<String>();
            element.TryConvertValue("CalDue", out this.CalibrationDue);
            element.TryConvertValue("CalDate", out this.CalibrationDate);
        }
        public XElement Serialize() {
            XElement element = new XElement("DeviceDetails",
                new XAttribute("ID", this.Id),
                new XAttribute("SWVersions", this.SoftwareVersions));
            element.TryAdd("CalDue", this.CalibrationDue.HasValue ? this.CalibrationDue.Value : (DateTime?)null);
            element.TryAdd("CalDate", this.CalibrationDate.HasValue ? this.CalibrationDate.Value : (DateTime?)null);
            return element;
        }
        public bool Matches(DeviceDetails details) {
            return details != null &&
                this.SoftwareVersions == details.SoftwareVersions &&
                this.CalibrationDue == details.CalibrationDue &&
                this.CalibrationDate == details.CalibrationDate;
        }
    }
}
