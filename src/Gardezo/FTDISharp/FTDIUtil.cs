/*
 * Static helpers over the FTD2XX_NET FTDI class that list attached devices and reprogram an FT232R
 * EEPROM. SetSerialNumber reads the device's EEPROM, changes the serial and writes it back.
 * ConfigureFTDI builds a whole EEPROM image from an XML file through ReadXML, applies optional
 * overrides and writes that image without reading the device. Both open the device by its current
 * serial through OpenDevice, call CyclePort after writing, close the device in finally, and
 * rethrow every failure as FTDIException. Only enumeration takes the static lock.
 */
using System;
using System.Collections.Generic;
using FTD2XX_NET;

namespace Gardezo.FTDISharp
{
	public class FTDIUtil
	{
		/// <summary>
		/// Serializes GetDeviceList calls; the EEPROM methods do not take it.
		/// </summary>
		static object m_lock = new object();

		public class DeviceInfo
		{
			public string SerialNumber;
			public string Description;
		}

		public static List<DeviceInfo> GetDeviceList()
		{
			// -1 disables the ID filter.
			return GetDeviceList(-1);
		}

		/// <summary>
		/// Lists devices whose node ID equals vendorDeviceID, or all devices when the value is
		/// negative. For two devices with IDs A and B, a filter of A yields one entry. A failed
		/// count, a zero count or an exception from GetDeviceList gives an empty list rather than
		/// an error.
		/// </summary>
		public static List<DeviceInfo> GetDeviceList(int vendorDeviceID)
		{
			var array = new List<DeviceInfo>();

			lock (m_lock)
			{
				var dev = new FTDI();
				var devCount = 0u;
				if (dev.GetNumberOfDevices(ref devCount) != FTDI.FT_STATUS.FT_OK)
					return array;
				if (devCount == 0)
					return array;

				// The library fills this array in place, one node per counted device.
				var info = new FTDI.FT_DEVICE_INFO_NODE[devCount];
				try {
					dev.GetDeviceList(info);
				}
				catch { return array; }

				for (var i = 0; i < devCount; ++i)
				{
					if (vendorDeviceID < 0 || info[i].ID == vendorDeviceID)
					{
						var di = new DeviceInfo();
						di.SerialNumber = info[i].SerialNumber;
						di.Description = info[i].Description;
						array.Add(di);
					}
				}
			}

			return array;
		}

		public static void SetSerialNumber(string currentSerialNumber, string newSerialNumber)
		{
			// Null or empty is rejected before any device is opened.
			if (string.IsNullOrEmpty(newSerialNumber)) {
				throw new FTDIException("Cannot set an empty serial number");
			}
			// An equal serial returns without touching the device. The comparison is ordinal, so a
			// change of case alone still rewrites the EEPROM.
			if (currentSerialNumber == newSerialNumber) {
				return;
			}

			FTDI dev = null;
			try {
				// The read-modify-write keeps every other EEPROM field as the device had it.
				dev = OpenDevice(currentSerialNumber);
				var eeprom = ReadEEPROM (dev);
				eeprom.SerialNumber = newSerialNumber;
				WriteEEPROM(dev, eeprom);
				// Re-enumerates the device so the new EEPROM contents take effect; afterwards it
				// appears under the new serial.
				dev.CyclePort();
			} catch (Exception ex) {
				// Failures from the helpers, which are already FTDIExceptions, are wrapped again
				// with this prefix; the inner exception keeps the original.
				throw new FTDIException("Failed to set serial number: " + ex.Message, ex);
			} finally {
				if (dev != null)
					dev.Close();
			}
		}

		public static void ConfigureFTDI(string currentSerialNumber, string configurationFileName)
		{
			// With every override null, the written EEPROM is exactly the file's contents.
			ConfigureFTDI (currentSerialNumber, configurationFileName, null, null, null, null);
		}

		/// <summary>
		/// Overrides replace file values: empty strings are ignored, and nullable IDs apply only
		/// when they have a value. For example, productID 0x1234 replaces the file's idProduct
		/// while the other fields stay as the file gives them.
		/// </summary>
		public static void ConfigureFTDI(string currentSerialNumber, string configurationFileName, string newSerialNumber, ushort? vendorID, ushort? productID, string description)
		{
			FTDI.FT232R_EEPROM_STRUCTURE eeprom;
			try {
				// The file is parsed before the device is opened, so a bad file leaves the device
				// untouched.
				eeprom = ReadXML (configurationFileName);
			} catch (Exception ex) {
				throw new FTDIException ("Failed to read configuration file: " + ex.Message, ex);
			}

			if (!string.IsNullOrEmpty (newSerialNumber)) {
				eeprom.SerialNumber = newSerialNumber;
			}
			if (vendorID.HasValue) {
				eeprom.VendorID = vendorID.Value;
			}
			if (productID.HasValue) {
				eeprom.ProductID = productID.Value;
			}
			if (!string.IsNullOrEmpty (description)) {
				eeprom.Description = description;
			}

			FTDI dev = null;
			try {
				dev = OpenDevice(currentSerialNumber);
				WriteEEPROM (dev, eeprom);
				dev.CyclePort ();
			} catch (Exception ex) {
				throw new FTDIException("Failed to set serial number: " + ex.Message, ex);
			} finally {
				if (dev != null)
					dev.Close();
			}
		}

		/// <summary>
		/// On failure, the instance is closed before the throw. On success, the caller owns the
		/// open device and must Close it.
		/// </summary>
		static FTDI OpenDevice(string serialNumber)
		{
			var dev = new FTDI();
			if (dev.OpenBySerialNumber (serialNumber) != FTDI.FT_STATUS.FT_OK) {
				dev.Close ();
				throw new FTDIException("Failed to connect to device: " + serialNumber);
			}

			return dev;
		}

		static void WriteEEPROM(FTDI dev, FTDI.FT232R_EEPROM_STRUCTURE eeprom)
		{
			var result = dev.WriteFT232REEPROM (eeprom);
			if (result != FTDI.FT_STATUS.FT_OK) {
				throw new FTDIException ("Failed to write EEPROM");
			}
		}

		static FTDI.FT232R_EEPROM_STRUCTURE ReadEEPROM(FTDI dev)
		{
			// The library fills the passed instance.
			var eeprom = new FTDI.FT232R_EEPROM_STRUCTURE ();
			if (dev.ReadFT232REEPROM (eeprom) != FTDI.FT_STATUS.FT_OK) {
				throw new FTDIException("Failed to read EEPROM");
			}

			return eeprom;
		}

		/// <summary>
		/// Maps an XML configuration file onto an FT232R EEPROM structure. Each named section and
		/// subsection must exist, or an XmlException names it. Leaf elements are not checked, so a
		/// missing leaf surfaces as NullReferenceException at its InnerText. Bad values surface as
		/// FormatException or OverflowException.
		/// </summary>
		static FTDI.FT232R_EEPROM_STRUCTURE ReadXML(string file)
		{
			var xmlDoc = new System.Xml.XmlDocument();
			// With no resolver, external DTDs and entities referenced by the file are not fetched.
			xmlDoc.XmlResolver = null;
			xmlDoc.Load(file);

			var xmlRoot = xmlDoc.DocumentElement;
			var eeprom = new FTDI.FT232R_EEPROM_STRUCTURE();

			System.Xml.XmlElement xmlSection;
			System.Xml.XmlElement xmlNode;
			// Holds the section and subsection names being read, for use in the error messages.
			var mustSection = "";
			var mustNode = "";
			var type = "";

			System.Xml.XmlElement xmlTypeNode = null;

			mustSection = "Chip_Details";
			xmlSection = (System.Xml.XmlElement)xmlRoot.SelectSingleNode (mustSection);
			if (xmlSection == null)
				throw new System.Xml.XmlException ("Missing section: " + mustSection);

			xmlTypeNode = (System.Xml.XmlElement)xmlSection.SelectSingleNode ("Type");
			if (xmlTypeNode != null && !string.IsNullOrEmpty(xmlTypeNode.InnerText))
				type = xmlTypeNode.InnerText.ToUpper ();
			// Comparison is against the upper-cased text, so "ft232r" is accepted. A missing or
			// empty Type fails here.
			if (type != "FT232R")
				throw new NotSupportedException ("Unknown chip type.");

			mustSection = "USB_Device_Descriptor";
			xmlSection = (System.Xml.XmlElement)xmlRoot.SelectSingleNode (mustSection);
			if (xmlSection == null)
				throw new System.Xml.XmlException ("Missing section: " + mustSection);

			xmlTypeNode = (System.Xml.XmlElement)xmlSection.SelectSingleNode ("idProduct");
			// The IDs are read as hexadecimal, so "1A2B" becomes 0x1A2B (6699).
			eeprom.ProductID = Convert.ToUInt16 (xmlTypeNode.InnerText, 16);

			xmlTypeNode = (System.Xml.XmlElement)xmlSection.SelectSingleNode ("idVendor");
			eeprom.VendorID = Convert.ToUInt16 (xmlTypeNode.InnerText, 16);


			mustSection = "USB_Config_Descriptor";
			xmlSection = (System.Xml.XmlElement)xmlRoot.SelectSingleNode (mustSection);
			if (xmlSection == null)
				throw new System.Xml.XmlException ("Missing section: " + mustSection);
			
			xmlTypeNode = (System.Xml.XmlElement)xmlSection.SelectSingleNode ("IOpullDown");
			// Convert.ToBoolean accepts "true" or "false" in any case, and throws FormatException
			// on other text.
			eeprom.PullDownEnable = Convert.ToBoolean (xmlTypeNode.InnerText);

			xmlTypeNode = (System.Xml.XmlElement)xmlSection.SelectSingleNode ("MaxPower");
			// MaxPower is parsed as decimal, unlike the IDs above.
			eeprom.MaxPower = Convert.ToUInt16 (xmlTypeNode.InnerText);

			mustNode = "bmAttributes";
			xmlNode = (System.Xml.XmlElement)xmlSection.SelectSingleNode (mustNode);
			if (xmlNode == null)
				throw new System.Xml.XmlException ("Missing subsection: " + mustSection + "/" + mustNode);

			xmlTypeNode = (System.Xml.XmlElement)xmlNode.SelectSingleNode ("RemoteWakeupEnabled");
			eeprom.RemoteWakeup = Convert.ToBoolean (xmlTypeNode.InnerText);

			xmlTypeNode = (System.Xml.XmlElement)xmlNode.SelectSingleNode ("SelfPowered");
			// SelfPowered takes precedence. When it is absent or empty, the value is the inverse
			// of BusPowered, so BusPowered "true" gives SelfPowered false.
			if (xmlTypeNode != null && !string.IsNullOrEmpty(xmlTypeNode.InnerText))
				eeprom.SelfPowered = Convert.ToBoolean (xmlTypeNode.InnerText);
			else {
				xmlTypeNode = (System.Xml.XmlElement)xmlNode.SelectSingleNode ("BusPowered");
				eeprom.SelfPowered = !Convert.ToBoolean (xmlTypeNode.InnerText);
			}

			mustSection = "USB_String_Descriptors";
			xmlSection = (System.Xml.XmlElement)xmlRoot.SelectSingleNode (mustSection);
			if (xmlSection == null)
				throw new System.Xml.XmlException ("Missing section: " + mustSection);

			xmlTypeNode = (System.Xml.XmlElement)xmlSection.SelectSingleNode ("Manufacturer");
			eeprom.Manufacturer = xmlTypeNode.InnerText;

			xmlTypeNode = (System.Xml.XmlElement)xmlSection.SelectSingleNode ("Product_Description");
			eeprom.Description = xmlTypeNode.InnerText;

			xmlTypeNode = (System.Xml.XmlElement)xmlSection.SelectSingleNode ("SerialNumber_Enabled");
			eeprom.SerNumEnable = Convert.ToBoolean (xmlTypeNode.InnerText);

			xmlTypeNode = (System.Xml.XmlElement)xmlSection.SelectSingleNode ("SerialNumber");
			eeprom.SerialNumber = xmlTypeNode.InnerText;

			// The prefix is stored in the ManufacturerID field.
			xmlTypeNode = (System.Xml.XmlElement)xmlSection.SelectSingleNode ("SerialNumberPrefix");
			eeprom.ManufacturerID = xmlTypeNode.InnerText;

			mustSection = "Hardware_Specific";
			xmlSection = (System.Xml.XmlElement)xmlRoot.SelectSingleNode (mustSection);
			if (xmlSection == null)
				throw new System.Xml.XmlException ("Missing section: " + mustSection);

			xmlTypeNode = (System.Xml.XmlElement)xmlSection.SelectSingleNode ("HighIO");
			eeprom.HighDriveIOs = Convert.ToBoolean (xmlTypeNode.InnerText);

			// Either element name is accepted, and D2XXDriver wins when both are present.
			xmlTypeNode = (System.Xml.XmlElement)xmlSection.SelectSingleNode ("D2XXDriver");
			if (xmlTypeNode == null)
				xmlTypeNode = (System.Xml.XmlElement)xmlSection.SelectSingleNode ("D2XX");
			eeprom.RIsD2XX = Convert.ToBoolean (xmlTypeNode.InnerText);

			xmlTypeNode = (System.Xml.XmlElement)xmlSection.SelectSingleNode ("ExternalOscillator");
			eeprom.UseExtOsc = Convert.ToBoolean (xmlTypeNode.InnerText);

			// These subsections sit under Hardware_Specific, so the error message names that
			// section.
			mustNode = "Invert_RS232_Signals";
			xmlNode = (System.Xml.XmlElement)xmlSection.SelectSingleNode (mustNode);
			if (xmlNode == null)
				throw new System.Xml.XmlException ("Missing subsection: " + mustSection + "/" + mustNode);

			xmlTypeNode = (System.Xml.XmlElement)xmlNode.SelectSingleNode ("TXD");
			eeprom.InvertTXD = Convert.ToBoolean (xmlTypeNode.InnerText);

			xmlTypeNode = (System.Xml.XmlElement)xmlNode.SelectSingleNode ("RXD");
			eeprom.InvertRXD = Convert.ToBoolean (xmlTypeNode.InnerText);

			xmlTypeNode = (System.Xml.XmlElement)xmlNode.SelectSingleNode ("RTS");
			eeprom.InvertRTS = Convert.ToBoolean (xmlTypeNode.InnerText);

			xmlTypeNode = (System.Xml.XmlElement)xmlNode.SelectSingleNode ("CTS");
			eeprom.InvertCTS = Convert.ToBoolean (xmlTypeNode.InnerText);

			xmlTypeNode = (System.Xml.XmlElement)xmlNode.SelectSingleNode ("DTR");
			eeprom.InvertDTR = Convert.ToBoolean (xmlTypeNode.InnerText);

			xmlTypeNode = (System.Xml.XmlElement)xmlNode.SelectSingleNode ("DSR");
			eeprom.InvertDSR = Convert.ToBoolean (xmlTypeNode.InnerText);

			xmlTypeNode = (System.Xml.XmlElement)xmlNode.SelectSingleNode ("DCD");
			eeprom.InvertDCD = Convert.ToBoolean (xmlTypeNode.InnerText);

			xmlTypeNode = (System.Xml.XmlElement)xmlNode.SelectSingleNode ("RI");
			eeprom.InvertRI = Convert.ToBoolean (xmlTypeNode.InnerText);

			mustNode = "IO_Controls";
			xmlNode = (System.Xml.XmlElement)xmlSection.SelectSingleNode (mustNode);
			if (xmlNode == null)
				throw new System.Xml.XmlException ("Missing subsection: " + mustSection + "/" + mustNode);

			// Pins C0 to C4 each map to one CBUS option byte through ParseIOControl.
			xmlTypeNode = (System.Xml.XmlElement)xmlNode.SelectSingleNode ("C0");
			eeprom.Cbus0 = ParseIOControl (xmlTypeNode.InnerText);

			xmlTypeNode = (System.Xml.XmlElement)xmlNode.SelectSingleNode ("C1");
			eeprom.Cbus1 = ParseIOControl (xmlTypeNode.InnerText);

			xmlTypeNode = (System.Xml.XmlElement)xmlNode.SelectSingleNode ("C2");
			eeprom.Cbus2 = ParseIOControl (xmlTypeNode.InnerText);

			xmlTypeNode = (System.Xml.XmlElement)xmlNode.SelectSingleNode ("C3");
			eeprom.Cbus3 = ParseIOControl (xmlTypeNode.InnerText);

			xmlTypeNode = (System.Xml.XmlElement)xmlNode.SelectSingleNode ("C4");
			eeprom.Cbus4 = ParseIOControl (xmlTypeNode.InnerText);

			return eeprom;
		}

		/// <summary>
		/// Exact, case-sensitive match on the file's text. "IOMODE" and "I/O MODE" give the same
		/// option, and any other text, null included, throws XmlException.
		/// </summary>
		static byte ParseIOControl(string text)
		{
			switch (text) {
			case "BITBANG_RD": return (byte)FTD2XX_NET.FTDI.FT_CBUS_OPTIONS.FT_CBUS_BITBANG_RD;
			case "BITBANG_WR": return (byte)FTD2XX_NET.FTDI.FT_CBUS_OPTIONS.FT_CBUS_BITBANG_WR;
			case "CLK12": return (byte)FTD2XX_NET.FTDI.FT_CBUS_OPTIONS.FT_CBUS_CLK12;
			case "CLK24": return (byte)FTD2XX_NET.FTDI.FT_CBUS_OPTIONS.FT_CBUS_CLK24;
			case "CLK48": return (byte)FTD2XX_NET.FTDI.FT_CBUS_OPTIONS.FT_CBUS_CLK48;
			case "CLK6": return (byte)FTD2XX_NET.FTDI.FT_CBUS_OPTIONS.FT_CBUS_CLK6;
			case "IOMODE": return (byte)FTD2XX_NET.FTDI.FT_CBUS_OPTIONS.FT_CBUS_IOMODE;
			case "I/O MODE": return (byte)FTD2XX_NET.FTDI.FT_CBUS_OPTIONS.FT_CBUS_IOMODE;
			case "PWRON#": return (byte)FTD2XX_NET.FTDI.FT_CBUS_OPTIONS.FT_CBUS_PWRON;
			case "RXLED#": return (byte)FTD2XX_NET.FTDI.FT_CBUS_OPTIONS.FT_CBUS_RXLED;
			case "SLEEP": return (byte)FTD2XX_NET.FTDI.FT_CBUS_OPTIONS.FT_CBUS_SLEEP;
			case "TXDEN": return (byte)FTD2XX_NET.FTDI.FT_CBUS_OPTIONS.FT_CBUS_TXDEN;
			case "TXLED#": return (byte)FTD2XX_NET.FTDI.FT_CBUS_OPTIONS.FT_CBUS_TXLED;
			case "TXRXLED": return (byte)FTD2XX_NET.FTDI.FT_CBUS_OPTIONS.FT_CBUS_TXRXLED;
			}
			throw new System.Xml.XmlException ("Unknown IO control value: " + text);
		}
	}
}
