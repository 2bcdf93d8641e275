/*
 * Keeps a working directory of report files together with an in-memory model that serializes to
 * Report.xml in that directory. The image and plot adders write their files under free timestamped
 * names, and then every adder attaches an item to a report after pooling its device detail and
 * state into the shared Devices and States lists, which the XML links back by Guid. SaveBackup
 * writes the XML under a lock, and Save also zips the directory. OpenReport extracts a zip or
 * converts an older .rpt model, and OpenUncompressedReport reconnects each item to its detail and
 * state. MergeBundle opens another bundle in a temporary directory and folds its pools, first
 * report and files into this one.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Mirotix.Platform;
using Mirotix.Shared.Report.Version1.Plotting;
using Mirotix.Shared.Report.Version1.Xmp;

namespace Mirotix.Shared.Report.Version1
{
	[Serializable]
	public class ReportBundle
	{
		internal const int LOGO_MAXIMUM_WIDTH = 300;
		internal const int LOGO_MAXIMUM_HEIGHT = 100;
		internal const int LOGO_IMAGE_QUALITY = 90;
		/// <summary>
		/// Fixed name inside the open directory, so a bundle holds at most one logo, and the logo
		/// goes into the zip with the other files.
		/// </summary>
		internal const string LOGO_FILENAME = "ContractorLogo.png";

		/// <summary>
		/// Asset names carry a one-second timestamp with a single-letter AM/PM marker; when two
		/// assets of the same kind are made within one second, a numbered suffix keeps them apart.
		/// </summary>
		internal const string AssetFilenameFormat = "{0}_{1:yyyyMMMdd_hhmmsst}.{2}";

		/// <summary>
		/// Not stored in the XML, because an opened bundle can be extracted anywhere; the openers
		/// set it after loading.
		/// </summary>
		[XmlIgnore]
		public string OpenDirectory { get; internal set; }

		/// <summary>
		/// Shared pools that items point into instead of holding their own copies; only the
		/// constructor assigns the lists, and later code only adds to them or clears them.
		/// </summary>
		public List<Device> Devices { get; private set; }
		public List<State> States { get; private set; }


		public List<Report> Reports { get; private set; }

		/// <summary>
		/// Taken by SaveBackup, Save, Clear and Close, so two of these cannot run at the same time
		/// on different threads.
		/// </summary>
		private object m_lock = new object();

		/// <summary>
		/// Lower-case extensions without the dot. The path-based AddImage lower-cases its extension
		/// before this check, but the byte-array AddImage checks ext exactly as given.
		/// </summary>
		private List<string> m_supportedImageFormats = new List<string>()
		{
			"jpg",
			"jpeg",
			"png"
		};

		/// <summary>
		/// Initialises a report bundle as new.
		/// </summary>
		public ReportBundle()
		{
			Devices = new List<Device>();
			States = new List<State>();
			Reports = new List<Report>();
		}

		/// <summary>
		/// Initialises a report bundle as new.
		/// </summary>
		public ReportBundle(string openDirectory)
			: this()
		{
			// CreateDirectory does nothing when the directory already exists, so any files already
			// in it are kept.
			Directory.CreateDirectory(openDirectory);
			OpenDirectory = openDirectory;
			// A bundle made this way starts with one empty report; MergeBundle adds its items to
			// Reports.First().
			NewReport();
		}

		public void SetContractorLogo(byte[] logo)
		{
			// Path.Combine throws if no directory is open. A null logo removes the file, and a
			// non-null logo replaces it; File.Delete does not throw when the file is absent.
			string logoPath = Path.Combine(OpenDirectory, LOGO_FILENAME);
			if (logo == null || File.Exists(logoPath))
			{
				File.Delete(logoPath);
			}
			if (logo != null)
			{
				File.WriteAllBytes(logoPath, logo);
			}
		}

		public string GetContractorLogoPath()
		{
			// Returns null both when no directory is open and when no logo has been set.
			if (OpenDirectory == null) { return null; }
			string logoPath = Path.Combine(OpenDirectory, LOGO_FILENAME);
			if (!File.Exists(logoPath)) { return null; }
			return logoPath;
		}

		/// <summary>
		/// Adds an image to the report bundle.
		/// </summary>
		public Image AddImage(Report report, string serialNumber, string model, string softwareVersions, string calibrationDueDate, State state, List<string> tags, Location location, DateTime time, string comment, string path, bool copy)
		{
			// For example, "C:/x/Photo.JPG" gives "jpg"; GetExtension returns only the text from
			// the last dot.
			string extension = Path.GetExtension(path).Replace(".", "").ToLower();
			if (!m_supportedImageFormats.Contains(extension))
			{
				throw new ArgumentException(string.Format("Reports: Unsupported image format \"{0}\"", extension));
			}
			if (!File.Exists(path))
			{
				throw new FileNotFoundException(string.Format("Reports: Could not find file \"{0}\"", path));
			}
			if (!Directory.Exists(OpenDirectory))
			{
				throw new DirectoryNotFoundException(string.Format("Reports: Could not find open directory \"{0}\"", OpenDirectory ?? ""));
			}
			// The name comes from the current clock, not from the time argument, so the stored
			// file name and the item's Time can differ.
			string assetFilename = GetFreeAssetBase("image", DateTime.Now, extension) + "." + extension;
			string newImagePath = Path.Combine(OpenDirectory, assetFilename);
			// File.Copy and File.Move throw if a file of the same name already exists, so a free
			// name is chosen above.
			if (copy)
			{
				// With copy false the source file is moved, so it no longer exists at its original
				// path.
				File.Copy(path, newImagePath);
			}
			else
			{
				File.Move(path, newImagePath);
			}
			// Details and states are pooled only after the file is in place, so a failed copy or
			// move leaves the pools and the report unchanged.
			DeviceDetail deviceDetail = GetDeviceDetail(serialNumber, model, softwareVersions, calibrationDueDate);
			State uniqueState = GetUniqueState(state);
			Image img = new Image { DeviceDetail = deviceDetail, State = uniqueState, Tags = tags, Location = location, Time = time, Comment = comment, Filename = assetFilename };
			report.Items.Add(img);
			return img;
		}

		/// <summary>
		/// Adds an image to the report bundle, by reading an image in a byte array.
		/// </summary>
		/// <returns>The added asset.</returns>
		public Image AddImage(Report report, string serialNumber, string model, string softwareVersions, string calibrationDueDate, State state, List<string> tags, Location location, DateTime time, string comment, byte[] data, string ext)
		{
			// ext must already be lower-case and have no dot: "png" passes, but "PNG" and ".png"
			// are rejected.
			if (!m_supportedImageFormats.Contains(ext))
			{
				throw new ArgumentException(string.Format("Reports: Unsupported image format \"{0}\"", ext));
			}
			if (!Directory.Exists(OpenDirectory))
			{
				throw new DirectoryNotFoundException(string.Format("Reports: Could not find open directory \"{0}\"", OpenDirectory ?? ""));
			}
			string assetFilename = GetFreeAssetBase("image", DateTime.Now, ext) + "." + ext;
			string newImagePath = Path.Combine(OpenDirectory, assetFilename);
			// FileMode.Create would overwrite an existing file, but GetFreeAssetBase has already
			// chosen a name that is not taken.
			using (Stream newStream = new FileStream(newImagePath, FileMode.Create))
			{
				newStream.Write(data, 0, data.Length);
			}
			DeviceDetail deviceDetail = GetDeviceDetail(serialNumber, model, softwareVersions, calibrationDueDate);
			State uniqueState = GetUniqueState(state);
			Image img = new Image { DeviceDetail = deviceDetail, State = uniqueState, Tags = tags, Location = location, Time = time, Comment = comment, Filename = assetFilename };
			report.Items.Add(img);
			return img;
		}

		/// <summary>
		/// Adds a plot to the report bundle.
		/// </summary>
		public PlotImage AddPlot(Report report, string serialNumber, string model, string softwareVersions, string calibrationDueDate, State state, string mode, List<string> tags, Location location, DateTime time, string comment, byte[] png, Plot plotData)
		{
			// One timestamp serves both files, and the base must be free for both extensions so
			// the pair share a name, for example plot_…_1.png with plot_…_1.csv.
			DateTime time0 = DateTime.Now;
			string plotBase = GetFreeAssetBase("plot", time0, "png", "csv");
			string pngFilename = plotBase + ".png";
			string csvFilename = plotBase + ".csv";
			DeviceDetail deviceDetail = GetDeviceDetail(serialNumber, model, softwareVersions, calibrationDueDate);
			State uniqueState = GetUniqueState(state);
			// PlotData is kept in memory only; on disk the plot data exists only in the CSV file
			// written below.
			PlotImage img = new PlotImage { DeviceDetail = deviceDetail, State = uniqueState, Tags = tags, Location = location, Time = time, Comment = comment, Filename = pngFilename, CSVFilename = csvFilename, PlotData = plotData, Mode = mode };
			if (!Directory.Exists(OpenDirectory))
			{
				throw new DirectoryNotFoundException(string.Format("Reports: Could not find open directory \"{0}\"", OpenDirectory ?? ""));
			}
			using (FileStream f = new FileStream(Path.Combine(OpenDirectory, pngFilename), FileMode.Create))
			{
				f.Write(png, 0, png.Length);
			}
			// Write CSV with UTF-16 encoding
			byte[] csv;
			// The CSV string is copied as raw UTF-16 code units in machine byte order, with no
			// byte-order mark; for example, "a,b" becomes 6 bytes.
			string plotCSVString = PlottingUtilities.WriteCSV(plotData);
			csv = new byte[plotCSVString.Length * sizeof(char)];
			Buffer.BlockCopy(plotCSVString.ToCharArray(), 0, csv, 0, csv.Length);
			using (FileStream f = new FileStream(Path.Combine(OpenDirectory, csvFilename), FileMode.Create))
			{
				f.Write(csv, 0, csv.Length);
			}
			// The item joins the report only after both files have been written.
			report.Items.Add(img);
			return img;
		}

		/// <summary>
		/// Adds a test point to the report bundle.
		/// </summary>
		public TestPoint AddTestPoint(Report report, string serialNumber, string model, string softwareVersions, string calibrationDueDate, State state, string mode, List<string> tags, Location location, DateTime time, string comment, double p1_dBm, double p2_dBm, bool pass, double pim_dBm, double peakPIM_dBm, double? minPIM_dBm, double? peakRL_dB)
		{
			// Writes no file, so unlike the image and plot adders it needs no open directory.
			DeviceDetail deviceDetail = GetDeviceDetail(serialNumber, model, softwareVersions, calibrationDueDate);
			State uniqueState = GetUniqueState(state);
			TestPoint tp = new TestPoint { DeviceDetail = deviceDetail, State = uniqueState, Tags = tags, Location = location, Time = time, Comment = comment, P1_dBm = p1_dBm, P2_dBm = p2_dBm, Pass = pass, PIM_dBm = pim_dBm, PeakPIM_dBm = peakPIM_dBm, MinPIM_dBm = minPIM_dBm, PeakRL_dB = peakRL_dB, Mode = mode };
			report.Items.Add(tp);
			return tp;
		}

		/// <summary>
		/// Gets an existing device details if it exists, or creates a new one.
		/// </summary>
		private DeviceDetail GetDeviceDetail(string serialNumber, string model, string softwareVersions, string calibrationDueDate)
		{
			// A device matches only when serial number and model are both equal, and a detail
			// matches only when both text fields are equal; string == is ordinal, and null equals
			// only null. For example, a known serial with a new calibration date adds a new detail
			// under the existing device.
			foreach (Device d in Devices)
			{
				if (d.SerialNumber == serialNumber && d.Model == model)
				{
					foreach (DeviceDetail dd1 in d.Details)
					{
						if (dd1.SoftwareVersions == softwareVersions && dd1.CalibrationDueDate == calibrationDueDate)
						{
							return dd1;
						}
					}
					DeviceDetail dd = new DeviceDetail { SoftwareVersions = softwareVersions, CalibrationDueDate = calibrationDueDate };
					dd.Device = d;
					d.Details.Add(dd);
					return dd;
				}
			}
			// No device matched, so a new device is created with this as its first detail.
			Device newDevice = new Device { SerialNumber = serialNumber, Model = model };
			Devices.Add(newDevice);
			DeviceDetail newDetail = new DeviceDetail { SoftwareVersions = softwareVersions, CalibrationDueDate = calibrationDueDate };
			newDetail.Device = newDevice;
			newDevice.Details.Add(newDetail);
			return newDetail;
		}

		/// <summary>
		/// Gets an existing state, or adds this instance to the program states.
		/// </summary>
		private State GetUniqueState(State s)
		{
			// When an equal state is already pooled, that instance is returned and the caller's
			// instance, with its ID, is discarded. Otherwise the caller's own object joins the
			// pool, so any later change to it affects every item that shares it.
			foreach (State state in States)
			{
				if (state.Matches(s))
				{
					return state;
				}
			}
			States.Add(s);
			return s;
		}

		/// <summary>
		/// Gets an asset base name for the given time that is not yet taken with any of the given extensions.
		/// </summary>
		private string GetFreeAssetBase(string prefix, DateTime time, params string[] extensions)
		{
			// The format is filled with a dummy extension, which is then stripped to leave the
			// prefix and timestamp. hh is a 12-hour clock, t is a one-letter AM/PM marker, and MMM
			// uses the current culture's month abbreviation; for example, 3:04:05 PM ends the name
			// in _030405P.
			string baseName = Path.GetFileNameWithoutExtension(string.Format(AssetFilenameFormat, prefix, time, "x"));
			string name = baseName;
			int i = 0;
			// Tries the base, then base_1, base_2 and so on until no file with any of the given
			// extensions exists. If image_…P.jpg is taken, for example, the result is image_…P_1.
			// When the directory is missing, the base name is returned as is.
			while (Directory.Exists(OpenDirectory) && extensions.Any(e => File.Exists(Path.Combine(OpenDirectory, name + "." + e))))
			{
				++i;
				name = baseName + "_" + i;
			}
			return name;
		}

		/// <summary>
		/// Checks if the report bundle is open (i.e. checks that the directory exists).
		/// </summary>
		private bool CheckReportBundleIsOpen(bool throwException)
		{
			bool b = Directory.Exists(OpenDirectory);
			if (!b && throwException)
			{
				throw new DirectoryNotFoundException("You cannot perform an operation on the report while it is not open.");
			}
			return b;
		}

		/// <summary>
		/// Creates a new report.
		/// </summary>
		public Report NewReport()
		{
			// Only appends to the in-memory list; nothing is written until the next save.
			Report report = new Report();
			Reports.Add(report);
			return report;
		}

		/// <summary>
		/// Saves the bundle to the open directory, intended for backup measures.
		/// </summary>
		public void SaveBackup()
		{
			// Writes only Report.xml, without zipping.
			lock (m_lock)
			{
				Serialize();
			}
		}

		/// <summary>
		/// Serializes the report bundle to XML. This does not save the report bundle - calls to <see cref="Save"/> and <see cref="SaveBackup"/> do this automatically.
		/// </summary>
		private void Serialize()
		{
			// Overwrites Report.xml in the open directory with the whole current model.
			if (!Directory.Exists(OpenDirectory)) { throw new DirectoryNotFoundException(OpenDirectory); }
			string outXml = Path.Combine(OpenDirectory, "Report.xml");
			XmlSerializer xml = new XmlSerializer(typeof(ReportBundle));
			TextWriter w = new StreamWriter(outXml);
			xml.Serialize(w, this);
			w.Close();
		}

		/// <summary>
		/// Saves the report bundle to the specified file. This also creates the zip.
		/// </summary>
		public void Save(string filename, IXmpWriter xmpWriter)
		{
			lock (m_lock)
			{
				// Report.xml is rewritten first so that the zip holds the current model.
				Serialize();
				// The zip is made from the whole open directory, so assets, thumbnails and the
				// logo go in with the XML.
				Zipper.CreateZip(filename, OpenDirectory);
			}
		}

		/// <summary>
		/// Deletes the contents of the report directory, resetting all variables.
		/// </summary>
		public void Clear(string reportDir)
		{
			lock (m_lock)
			{
				// Deletes the old tree recursively, then switches to reportDir, which may be the
				// same path, and recreates it empty. The pools are emptied and one empty report is
				// added, as with the directory constructor.
				if (!string.IsNullOrWhiteSpace(OpenDirectory) && Directory.Exists(OpenDirectory))
				{
					Directory.Delete(OpenDirectory, true);
				}
				OpenDirectory = reportDir;
				Directory.CreateDirectory(OpenDirectory);
				Devices.Clear();
				States.Clear();
				Reports.Clear();
				Reports.Add(new Report());
			}
		}

		/// <summary>
		/// Closes the report bundle, deleting it and clearing memory.
		/// </summary>
		public void Close()
		{
			lock (m_lock)
			{
				if (!string.IsNullOrWhiteSpace(OpenDirectory) && Directory.Exists(OpenDirectory))
				{
					Directory.Delete(OpenDirectory, true);
				}
				// After this, GetContractorLogoPath returns null, the adders throw
				// DirectoryNotFoundException, and Reports is empty until Clear is called.
				OpenDirectory = null;
				Devices.Clear();
				States.Clear();
				Reports.Clear();
			}
		}

		public void MergeBundle(string fileName)
		{
			// This query is lazy: each Contains call below lists the directory again, so files
			// copied earlier in the same merge also count as taken.
			IEnumerable<string> existing = Directory.EnumerateFiles(OpenDirectory, "*").Select(Path.GetFileName);
			// A new Guid directory lets OpenReport's check that the directory does not yet exist
			// pass.
			string tempDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
			ReportBundle newBundle = OpenReport(fileName, tempDir);

			// Maps an incoming detail's ID to the equal detail already held here.
			Dictionary<Guid, DeviceDetail> oldDetails = new Dictionary<Guid, DeviceDetail>();
			foreach (var newDevice in newBundle.Devices)
			{
				bool foundDevice = false;
				for (int i = 0; i < Devices.Count; ++i)
				{
					// Here devices match on serial number alone, whereas GetDeviceDetail also
					// requires the model to match.
					if (Devices[i].SerialNumber == newDevice.SerialNumber)
					{
						foundDevice = true;
						foreach (var newDetails in newDevice.Details)
						{
							bool foundDetails = false;
							for (int j = 0; j < Devices[i].Details.Count; ++j)
							{
								if (Devices[i].Details[j].Equals(newDetails))
								{
									foundDetails = true;
									oldDetails[newDetails.ID] = Devices[i].Details[j];
									break;
								}
							}
							if (!foundDetails)
							{
								// An unmatched incoming detail is moved in with its own ID, so its
								// items keep resolving without remapping.
								Devices[i].Details.Add(newDetails);
							}
						}
						break;
					}
				}
				if (!foundDevice)
				{
					// An unmatched device is added whole, with all its details.
					Devices.Add(newDevice);
				}
			}

			Dictionary<Guid, State> oldStates = new Dictionary<Guid, State>();

			foreach (var newState in newBundle.States)
			{
				bool foundState = false;
				for (int i = 0; i < States.Count; ++i)
				{
					// States match by Matches, which ignores ID; an unmatched state is added
					// keeping its ID.
					if (States[i].Equals(newState))
					{
						foundState = true;
						oldStates[newState.ID] = States[i];
						break;
					}
				}
				if (!foundState)
				{
					States.Add(newState);
				}
			}

			// Only the first report of the incoming bundle is merged; First throws
			// InvalidOperationException when that bundle has no reports.
			var firstReport = newBundle.Reports.First();
			foreach (var item in firstReport.Items)
			{
				Guid oldDetailsID = item.DeviceDetailID;
				// Items whose detail or state matched an existing one are repointed to it and take
				// its ID; all other items keep their IDs.
				if (oldDetails.ContainsKey(oldDetailsID))
				{
					item.DeviceDetail = oldDetails[oldDetailsID];
					item.DeviceDetailID = item.DeviceDetail.ID;
				}
				Guid oldStateID = item.StateID;
				if (oldStates.ContainsKey(oldStateID))
				{
					item.State = oldStates[oldStateID];
					item.StateID = item.State.ID;
				}
				if (item is Asset)
				{
					Asset asset = (Asset)item;
					string assetName = Path.GetFileName(asset.Filename);
					string newFilenameBase = Path.GetFileNameWithoutExtension(assetName);
					string ext = Path.GetExtension(assetName);
					string newFilename = newFilenameBase;
					int i = 0;
					// Adds _1, _2 and so on until the name is free, for example image_X.png
					// becomes image_X_1.png.
					while (existing.Contains(newFilename + ext))
					{
						++i;
						newFilename = newFilenameBase + "_" + i;
					}
					File.Copy(Path.Combine(tempDir, assetName), Path.Combine(OpenDirectory, newFilename + ext));
					if (asset is PlotImage)
					{
						try
						{
							// The CSV is found under the original base name and copied under the
							// new one; any failure is ignored, so a plot without its CSV still
							// merges.
							File.Copy(Path.Combine(tempDir, newFilenameBase + ".csv"), Path.Combine(OpenDirectory, newFilename + ".csv"));
						}
						catch { }
					}
					// A thumbnail, when present, sits in a .thumbnail subfolder under the same
					// file name as its asset and is copied under the asset's new name.
					string thumbnailPath = Path.Combine(tempDir, Path.Combine(".thumbnail", assetName));
					if (File.Exists(thumbnailPath))
					{
						try
						{
							string thumbDir = Path.Combine(OpenDirectory, ".thumbnail");
							if (!Directory.Exists(thumbDir))
							{
								Directory.CreateDirectory(thumbDir);
							}
							File.Copy(thumbnailPath, Path.Combine(thumbDir, newFilename + ext));
						}
						catch { }
					}
					// The stored names change only after the copies, so the source lookups above
					// still use the incoming names.
					asset.Filename = (newFilename + ext);
					if (asset is PlotImage)
					{
						((PlotImage)asset).CSVFilename = newFilename + ".csv";
					}
				}
				Reports.First().Items.Add(item);
			}
			// Writes the merged model, then Close deletes the temporary directory.
			SaveBackup();
			newBundle.Close();
		}

		/// <summary>
		/// Opens a report.
		/// </summary>
		public static ReportBundle OpenReport(string filename, string openDirectory)
		{
			if (string.IsNullOrEmpty(filename))
			{
				throw new ArgumentNullException("Report file name cannot be empty or null");
			}
			// Refusing an existing directory means the opened files never mix with files already
			// there.
			if (Directory.Exists(openDirectory))
			{
				throw new Exception(string.Format("Directory \"{0}\" already exists", openDirectory));
			}
			Directory.CreateDirectory(openDirectory);
			// The suffix test is case-sensitive, so a name ending in ".ZIP" falls through to the
			// format error.
			if (filename.EndsWith(".zip"))
			{
				Zipper.ExtractZip(filename, openDirectory);
				return OpenUncompressedReport(openDirectory);
			}
			else if  (filename.EndsWith(".rpt"))
			{
				// The older format holds test results only, so the converted bundle has no asset
				// files to copy.
				Original.ReportModel oldReport = Original.ReportModel.Read(filename);
				ReportBundle bundle = ConvertToBundle(oldReport);
				bundle.OpenDirectory = openDirectory;
				// Converting writes nothing to disk, so Report.xml is written into the new
				// directory here.
				bundle.SaveBackup();
				return bundle;
			}
			throw new Exception("Invalid report format: " + filename);
		}


		/// <summary>
		/// Opens an uncompressed report directory. 
		/// The directory should contain a Report.xml file, but if it
		/// does not then an empty report bundle is returned.
		/// </summary>
		public static ReportBundle OpenUncompressedReport(string openDirectory)
		{
			if (!Directory.Exists(openDirectory)) { throw new DirectoryNotFoundException(openDirectory); }
			string outXml = openDirectory + "/Report.xml";
			if (!File.Exists(outXml))
			{
				System.Console.WriteLine("Report.xml does not exist in report directory");
				// With no XML present, a bundle with one empty report is returned by way of the
				// directory constructor.
				return new ReportBundle(openDirectory);
			}

			ReportBundle bundle;
			using (TextReader r = new StreamReader(outXml)) {
				XmlSerializer xml = new XmlSerializer(typeof(ReportBundle));
				bundle = (ReportBundle)xml.Deserialize(r);
			}
			// OpenDirectory is not stored in the XML, so it is set after deserializing.
			bundle.OpenDirectory = openDirectory;
			// Each Guid is resolved once with a linear scan and cached; for example, ten items
			// that share one detail cause one scan.
			Dictionary<Guid, DeviceDetail> cachedDetails = new Dictionary<Guid, DeviceDetail>();
			Dictionary<Guid, State> cachedStates = new Dictionary<Guid, State>();
			foreach (Report report in bundle.Reports)
			{
				foreach (AbstractReportItem item in report.Items)
				{
					Guid detailsId = item.DeviceDetailID;
					DeviceDetail dd = null;
					if (!cachedDetails.TryGetValue(detailsId, out dd))
					{
						foreach (Device device in bundle.Devices)
						{
							foreach (DeviceDetail detail in device.Details)
							{
								if (detail.ID == detailsId)
								{
									// Restores the back-link that the XML does not store, but only
									// for details that some item refers to.
									detail.Device = device;
									dd = detail;
									break;
								}
							}
						}
						if (dd != null)
						{
							cachedDetails[detailsId] = dd;
						}
						else
						{
							// A single unresolved detail ID aborts the whole open.
							throw new ArgumentNullException("Could not find DeviceDetail with GUID " + detailsId);
						}
					}
					item.DeviceDetail = dd;
					Guid stateId = item.StateID;
					State s = null;
					if (!cachedStates.TryGetValue(stateId, out s))
					{
						foreach (State state in bundle.States)
						{
							if (state.ID == stateId)
							{
								s = state;
								break;
							}
						}
						if (s != null)
						{
							cachedStates[stateId] = s;
						}
						else
						{
							// A single unresolved state ID aborts the whole open.
							throw new ArgumentNullException("Could not find State with GUID " + stateId);
						}
					}
					item.State = s;
				}
			}
			return bundle;
		}

		/// <summary>
		/// Converts an old report to a new report.
		/// </summary>
		public static ReportBundle ConvertToBundle(Mirotix.Shared.Report.Original.ReportModel model) {
			// Uses the constructor that makes no directory; AddTestPoint needs none, and the
			// caller sets OpenDirectory afterwards.
			ReportBundle bundle = new ReportBundle();
			Report report = new Report();
			bundle.Reports.Add(report);
			report.Site = model.Site;
			report.Operator = model.Operator;
			report.Contractor = model.Company;
			report.Comments = model.Remarks;
			foreach (Mirotix.Shared.Report.Original.Test test in model.Tests) {
				foreach(Mirotix.Shared.Report.Original.Result result in test.Results) {
					// Create or get the state
					State state = new State
					{
						PIMThreshold_dBm = test.PIMThreshold_dBm,
						RLThreshold_dB = test.RLThreshold_dB ?? 0,
						Tx1Frequency_kHz = test.Tx1Frequency_kHz,
						Tx1FrequencyRange_kHz = null,
						Tx2Frequency_kHz = test.Tx2Frequency_kHz,
						Tx2FrequencyRange_kHz = null,
						IMFrequency_kHz = test.RxFrequency_kHz,
						RxFrequencyRange_kHz = null,
						Product = test.Product,
						Band = null,
						PowerSetpoint1_dBm = result.P1Setpoint_dBm,
						PowerSetpoint2_dBm = result.P2Setpoint_dBm,
						Tx1Enabled = result.Tx1Enabled,
						Tx2Enabled = result.Tx2Enabled,
						RTFRange_m = 0
					};
					/** Create the test point.
					 * mode should be "Time".
					 */
					bundle.AddTestPoint(report, model.SerialNumber, model.InstrumentName, model.SoftwareVersion, model.CalibrationDueDate, state, "Time", result.Tags, result.Location, result.Time, null, result.P1_dBm, result.P2_dBm, result.Pass, result.PIM_dBm, result.PIMPeak_dBm, null, null);
				}
			}
			// Every result becomes a "Time" test point. A missing return-loss threshold becomes 0,
			// ranges and band are null, and ports keep their default of 1, so results with equal
			// settings share one pooled State.
			return bundle;
		}
	}
}
