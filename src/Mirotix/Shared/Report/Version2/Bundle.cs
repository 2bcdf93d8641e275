/*
 * Keeps a report folder on disk in step with in-memory lists of reports, devices and states, and
 * writes the lists to Bundle.xml only when Serialize runs. A test stores the IDs of a shared State
 * and of DeviceDetails records instead of copies, and GetUniqueState and GetDeviceDetails reuse
 * equal entries, so repeated settings are stored once. Each Add*Result method builds a state and a
 * device list, then AddTest writes the plot image, its thumbnail and the CSV under new names and
 * appends the item. OpenAsync and MergeAsync first unpack a file into a temporary Bundle through
 * LoadAsync, upgrading older formats, then move its folder contents and entries into this one and
 * delete the temporary folder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Mirotix.Platform;
using Mirotix.Platform.Plots;
using Mirotix.Platform.Units;
using Mirotix.Platform.Xml;
using Mirotix.Shared.Report.Version2.PDF;
using OxyPlot.SkiaSharp;
using SkiaSharp;
using PlotModel = OxyPlot.PlotModel;
using Range = Mirotix.Platform.Range;

namespace Mirotix.Shared.Report.Version2
{
    /// <summary>
    /// The report folder (Root): Bundle.xml holds the reports and the device and state tables their
    /// items point into by ID; the items' assets (photos, plot images, plot data) lie beside it and
    /// their thumbnails under THUMBNAIL_DIR. Saved as a zip of the folder.
    /// </summary>
    public class Bundle
    {
        /// <summary>
        /// Written as the Version attribute. Load throws VersionException for a greater number and
        /// loads lower numbers as they are.
        /// </summary>
        public const int VERSION = 2;
        public const string BUNDLE_FILE = "Bundle.xml";
        /// <summary>
        /// A thumbnail has the same file name as its asset inside this subfolder; WriteThumbnail,
        /// DeleteAsset and CopyAsset all depend on that pairing.
        /// </summary>
        public const string THUMBNAIL_DIR = ".thumbnail";

        /// <summary>
        /// Units of the X values stored in states, limits and results.
        /// </summary>
        public const Unit BaseFreqUnit = Unit.kHz;
        public const Unit BaseDistUnit = Unit.m;
        public const Unit BaseTimeUnit = Unit.s;

        /// <summary>
        /// When a zip has no Bundle.xml but has this file, LoadAsync reads it as a version 1
        /// bundle.
        /// </summary>
        private const string VERSION1_FILE = "Report.xml";
        private const string LOGO_FILENAME = "ContractorLogo";
        /// <summary>
        /// The prefix plus the time to the second. The prefix "plot" gives "plot_" followed by the
        /// yyyyMMdd_HHmmss digits.
        /// </summary>
        private const string ASSET_NAME_FORMAT = "{0}_{1:yyyyMMdd_HHmmss}";
        /// <summary>
        /// Plot images are 1600 by 800 pixels. CreatePlot shares the height equally among stacked
        /// plots, so two plots get 400 pixels each.
        /// </summary>
        private const int PLOT_WIDTH = 1600;
        private const int PLOT_HEIGHT = 800;
        /// <summary>
        /// Thumbnails fit inside a 256-pixel square, keep their aspect ratio and are never
        /// enlarged. Quality is on a 0 to 100 scale.
        /// </summary>
        private const int THUMBNAIL_SIZE = 256;
        private const int THUMBNAIL_QUALITY = 90;

        /// <summary>
        /// AddImage compares against these after lower-casing the extension and dropping its dot,
        /// so ".JPG" is accepted.
        /// </summary>
        private static readonly string[] SupportedImageFormats = { "jpg", "jpeg", "png" };

        /// <summary>
        /// Held while the lists or the folder's files change. Monitor locks are re-entrant, so a
        /// method holding it may call another method that locks it.
        /// </summary>
        private readonly object m_lock = new object();

        public string Root { get; private set; }
        /// <summary>
        /// The list references are readonly, but their contents are replaced wholesale by Clear,
        /// Load, Upgrade and OpenAsync.
        /// </summary>
        public readonly List<Report> Reports = new List<Report>();
        public readonly List<Device> Devices = new List<Device>();
        public readonly List<State> States = new List<State>();

        /// <summary>
        /// The report items are recorded into.
        /// </summary>
        public Report Report
        {
            // The constructor, Clear, Load and Upgrade each leave at least one report, so this
            // index is filled after any of them.
            get { return this.Reports[0]; }
        }

        public Bundle(string root)
        {
            this.Root = root;
            // The constructor does not touch the disk. Init creates the folder and loads any
            // Bundle.xml it finds.
            this.Reports.Add(new Report());
        }

        #region Open, save, clear

        /// <summary>
        /// Creates the folder and loads the bundle saved in it, if any; clear starts empty instead.
        /// </summary>
        public void Init(bool clear)
        {
            if (clear)
            {
                // Wipes the folder and writes an empty Bundle.xml.
                this.Clear(true);
                return;
            }

            lock (this.m_lock)
            {
                Directory.CreateDirectory(this.Root);
                var file = Path.Combine(this.Root, BUNDLE_FILE);
                // With no Bundle.xml the lists are left as they are, so a new Bundle keeps its one
                // empty report.
                if (File.Exists(file))
                {
                    // XElement.Load throws on malformed XML, and Load throws VersionException for
                    // a newer bundle. Either one leaves Init without changing the lists.
                    this.Load(XElement.Load(file));
                }
            }
        }

        /// <summary>
        /// Writes Bundle.xml in the folder.
        /// </summary>
        public void Serialize()
        {
            lock (this.m_lock)
            {
                Directory.CreateDirectory(this.Root);
                // Devices and states are written before reports, and Load reads each section by
                // its element name.
                var element = new XElement("Bundle",
                    new XAttribute("Version", VERSION),
                    new XElement("Devices", this.Devices.Select(d => d.Serialize())),
                    new XElement("States", this.States.Select(s => s.Serialize())),
                    new XElement("Reports", this.Reports.Select(r => r.Serialize())));
                // Overwrites any earlier Bundle.xml. Asset files are written when items are added,
                // not here.
                element.Save(Path.Combine(this.Root, BUNDLE_FILE));
            }
        }

        /// <summary>
        /// Zips the folder as it is on disk; call Serialize first.
        /// </summary>
        public void Zip(string fileName)
        {
            lock (this.m_lock)
            {
                // Trims any trailing separator and adds exactly one, so "C:\r" and "C:\r\" give
                // the same folder argument.
                Zipper.CreateZip(fileName, Path.TrimEndingDirectorySeparator(this.Root) + Path.DirectorySeparatorChar);
            }
        }

        /// <summary>
        /// Deletes the folder's contents and leaves one empty report.
        /// </summary>
        public void Clear(bool serialize)
        {
            lock (this.m_lock)
            {
                if (Directory.Exists(this.Root))
                {
                    // The recursive delete removes assets, thumbnails and Bundle.xml, and the
                    // folder is then created again empty.
                    Directory.Delete(this.Root, true);
                }
                Directory.CreateDirectory(this.Root);
                this.Devices.Clear();
                this.States.Clear();
                this.Reports.Clear();
                this.Reports.Add(new Report());
            }
            // Serialize takes the lock itself, so it runs after the lock above has been released.
            if (serialize)
            {
                this.Serialize();
            }
        }

        /// <summary>
        /// Replaces the contents with a saved bundle: a zip of this version or of version 1, or a
        /// legacy .rpt report. Older formats are upgraded once promptForUpgrade agrees; when it
        /// declines nothing changes. A newer version throws VersionException.
        /// </summary>
        public async Task OpenAsync(string fileName, Func<Task<bool>> promptForUpgrade)
        {
            // LoadAsync returns null when the upgrade is declined. Exceptions from it leave this
            // bundle's folder and lists untouched.
            var opened = await LoadAsync(fileName, promptForUpgrade);
            if (opened == null)
            {
                return;
            }
            try
            {
                lock (this.m_lock)
                {
                    if (Directory.Exists(this.Root))
                    {
                        // Deleting first means no asset of the old bundle is left beside the
                        // opened one's files.
                        Directory.Delete(this.Root, true);
                    }
                    CopyDirectory(opened.Root, this.Root);
                    this.Devices.Clear();
                    // The objects are taken over from the temporary bundle, not rebuilt. Only its
                    // folder is deleted afterwards.
                    this.Devices.AddRange(opened.Devices);
                    this.States.Clear();
                    this.States.AddRange(opened.States);
                    this.Reports.Clear();
                    this.Reports.AddRange(opened.Reports);
                }
                // Rewrites Bundle.xml in Root from the lists just taken over.
                this.Serialize();
            }
            finally
            {
                // The temporary folder is removed whether or not the copy succeeded.
                Directory.Delete(opened.Root, true);
            }
        }

        /// <summary>
        /// Appends the items of a saved bundle's first report to report. Devices, details and
        /// states equal to ones already here are shared; asset files are copied under free names.
        /// </summary>
        public async Task MergeAsync(string fileName, Report report, Func<Task<bool>> promptForUpgrade)
        {
            var other = await LoadAsync(fileName, promptForUpgrade);
            if (other == null)
            {
                return;
            }
            try
            {
                lock (this.m_lock)
                {
                    // Maps the other bundle's details IDs to equal details already here, so merged
                    // tests point to the record that is kept.
                    var detailIds = new Dictionary<Guid, Guid>();
                    foreach (var device in other.Devices)
                    {
                        // Device.Matches decides which devices are the same one. An unmatched
                        // device is added together with all its details, which keep their own IDs.
                        var existing = this.Devices.Find(d => d.Matches(device));
                        if (existing == null)
                        {
                            this.Devices.Add(device);
                            continue;
                        }
                        foreach (var details in device.Details)
                        {
                            var existingDetails = existing.Details.Find(d => d.Matches(details));
                            if (existingDetails == null)
                            {
                                existing.Details.Add(details);
                            }
                            else
                            {
                                // Only matched details are remapped. Details added to an existing
                                // device keep their IDs, so tests that use them need no change.
                                detailIds[details.Id] = existingDetails.Id;
                            }
                        }
                    }

                    // Same remapping for states: merged tests are pointed to an equal state
                    // already here, and new states keep their IDs.
                    var stateIds = new Dictionary<Guid, Guid>();
                    foreach (var state in other.States)
                    {
                        var existing = this.States.Find(s => s.Matches(state));
                        if (existing == null)
                        {
                            this.States.Add(state);
                        }
                        else
                        {
                            stateIds[state.Id] = existing.Id;
                        }
                    }

                    foreach (var item in other.Report.Items)
                    {
                        // An item whose ID is already used in the target report gets a new GUID.
                        // The check is made against that report's items only.
                        if (report.Items.Any(i => i.ID == item.ID))
                        {
                            item.ID = Guid.NewGuid();
                        }
                        var test = item as Test;
                        if (test != null)
                        {
                            Guid id;
                            // An ID missing from the map belongs to a state added above under its
                            // own ID, so it is left as it is.
                            if (stateIds.TryGetValue(test.StateId, out id))
                            {
                                test.StateId = id;
                            }
                            for (int i = 0; i < test.DeviceIds.Count; i++)
                            {
                                if (detailIds.TryGetValue(test.DeviceIds[i], out id))
                                {
                                    test.DeviceIds[i] = id;
                                }
                            }
                        }
                        // Takes a snapshot of the keys so the loop can assign new file names to
                        // the dictionary while going through them.
                        foreach (var key in item.Assets.Keys.ToList())
                        {
                            // Each asset gets a free name in Root. When the source file is
                            // missing, CopyAsset returns the name unchanged and copies nothing.
                            item.Assets[key] = this.CopyAsset(other.Root, item.Assets[key]);
                        }
                        report.Items.Add(item);
                    }
                }
                // Runs outside the lock because Serialize takes it itself.
                this.Serialize();
            }
            finally
            {
                Directory.Delete(other.Root, true);
            }
        }

        /// <summary>
        /// Unpacks fileName into a temporary folder and reads it as a bundle there, upgrading older
        /// formats. Returns null when the upgrade is declined.
        /// </summary>
        private static async Task<Bundle> LoadAsync(string fileName, Func<Task<bool>> promptForUpgrade)
        {
            // Both null and "" throw ArgumentNullException.
            if (string.IsNullOrEmpty(fileName))
            {
                throw new ArgumentNullException("fileName");
            }
            // A new GUID folder for each call, so calls running at the same time never share a
            // temporary folder.
            var tempDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            try
            {
                Version1.ReportBundle legacy = null;
                // The check is case-sensitive: a name ending in ".RPT" goes down the zip path.
                if (fileName.EndsWith(".rpt"))
                {
                    legacy = await Task.Run(() => Version1.ReportBundle.OpenReport(fileName, tempDir));
                }
                else
                {
                    Directory.CreateDirectory(tempDir);
                    await Task.Run(() => Zipper.ExtractZip(fileName, tempDir));
                    // A zip with Bundle.xml is read as this version. One with only Report.xml is
                    // read as version 1, and one with neither throws InvalidDataException.
                    if (!File.Exists(Path.Combine(tempDir, BUNDLE_FILE)))
                    {
                        if (!File.Exists(Path.Combine(tempDir, VERSION1_FILE)))
                        {
                            throw new InvalidDataException(string.Format("\"{0}\" holds no report", fileName));
                        }
                        legacy = Version1.ReportBundle.OpenUncompressedReport(tempDir);
                    }
                }

                // The bundle lives in tempDir. The caller owns that folder and must delete it once
                // done.
                var bundle = new Bundle(tempDir);
                if (legacy == null)
                {
                    // Loads the unpacked Bundle.xml. A newer version throws VersionException, and
                    // the catch below removes tempDir.
                    bundle.Init(false);
                }
                else
                {
                    // A null promptForUpgrade upgrades without asking.
                    if (promptForUpgrade != null && !await promptForUpgrade())
                    {
                        // Deleted here because the caller gets null and has no folder to delete.
                        Directory.Delete(tempDir, true);
                        return null;
                    }
                    // Saved and read back, so its dates come back as UTC like any opened bundle.
                    await Task.Run(() => { bundle.Upgrade(legacy); bundle.Serialize(); bundle.Init(false); });
                }
                return bundle;
            }
            catch
            {
                // Any failure, such as a bad zip, an unsupported item or a newer version, removes
                // the temporary folder before the exception is rethrown.
                if (Directory.Exists(tempDir))
                {
                    Directory.Delete(tempDir, true);
                }
                throw;
            }
        }

        private void Load(XElement element)
        {
            if (element.Name.LocalName != "Bundle")
            {
                // Any other root element throws ArgumentException without a message.
                throw new ArgumentException();
            }
            var version = element.Attribute("Version").Convert<int>();
            // A lower version is loaded without conversion.
            if (version > VERSION)
            {
                throw new VersionException(version, VERSION);
            }

            this.Devices.Clear();
            this.Devices.AddRange(element.Element("Devices").Elements().Select(e => new Device(e)));
            this.States.Clear();
            this.States.AddRange(element.Element("States").Elements().Select(e => new State(e)));
            this.Reports.Clear();
            this.Reports.AddRange(element.Element("Reports").Elements().Select(e => new Report(e)));
            // An empty Reports section still yields one empty report, so the Report getter has an
            // entry.
            if (this.Reports.Count == 0)
            {
                this.Reports.Add(new Report());
            }
        }

        /// <summary>
        /// Converts a version 1 bundle whose files lie in Root. Plot data files are rewritten in the
        /// PlotData format.
        /// </summary>
        private void Upgrade(Version1.ReportBundle legacy)
        {
            // The upgrade replaces everything, starting from empty lists.
            this.Devices.Clear();
            this.States.Clear();
            this.Reports.Clear();

            foreach (var device in legacy.Devices)
            {
                var upgraded = new Device(device);
                // Details are converted separately and attached to the upgraded device.
                upgraded.Details.AddRange(device.Details.Select(d => new DeviceDetails(d)));
                this.Devices.Add(upgraded);
            }

            foreach (var legacyReport in legacy.Reports)
            {
                var report = new Report(legacyReport, this.Root);
                foreach (var item in legacyReport.Items)
                {
                    var devices = new List<DeviceDetails>();
                    // Looks up the item's details ID among the devices converted above. If none is
                    // found, the item gets an empty device list.
                    var device = this.FindDevice(item.DeviceDetailID);
                    if (device != null)
                    {
                        devices.Add(device.Item2);
                    }

                    // The cases are tested in this order. A plot image with an empty Mode becomes
                    // a picture-only Plot; one with a Mode becomes a Test that carries its
                    // upgraded plot data.
                    AbstractItem upgraded;
                    var testPoint = item as Version1.TestPoint;
                    var plotImage = item as Version1.PlotImage;
                    if (testPoint != null)
                    {
                        // States equal to ones already converted are reused, so items with the
                        // same settings share one state.
                        var state = this.GetUniqueState(new State(item.State, testPoint));
                        upgraded = new Test(state, devices, testPoint);
                    }
                    else if (plotImage != null && string.IsNullOrEmpty(plotImage.Mode))
                    {
                        upgraded = new Plot(plotImage);
                    }
                    else if (plotImage != null)
                    {
                        var plotData = this.UpgradePlotData(plotImage);
                        var state = this.GetUniqueState(new State(item.State, plotImage, plotData));
                        upgraded = new Test(state, devices, plotImage, plotData);
                    }
                    else if (item is Version1.Image)
                    {
                        upgraded = new Image((Version1.Image)item);
                    }
                    else
                    {
                        // One unsupported item stops the whole upgrade. LoadAsync then deletes the
                        // temporary folder.
                        throw new NotSupportedException("Unsupported report item " + item.GetType().Name);
                    }
                    report.Items.Add(upgraded);
                }
                this.Reports.Add(report);
            }

            // A legacy bundle without reports still leaves one empty report.
            if (this.Reports.Count == 0)
            {
                this.Reports.Add(new Report());
            }
        }

        /// <summary>
        /// Reads a version 1 plot CSV (UTF-16 as written by version 1, or UTF-8) and rewrites the
        /// file in the PlotData format. Returns null when the plot has no CSV.
        /// </summary>
        private PlotData UpgradePlotData(Version1.PlotImage plotImage)
        {
            // A plot with no CSV name, or whose CSV file is missing, gets no plot data.
            if (string.IsNullOrEmpty(plotImage.CSVFilename))
            {
                return null;
            }
            var path = Path.Combine(this.Root, plotImage.CSVFilename);
            if (!File.Exists(path))
            {
                return null;
            }

            TestType testType;
            // Maps version 1 mode names to test types: "Time" gives PIM, "PIM" gives SweptPIM,
            // "Rx" gives Rx and "DTP" gives RTF. Any other mode throws NotSupportedException.
            switch (plotImage.Mode)
            {
                case "Time":
                    testType = TestType.PIM;
                    break;
                case "PIM":
                    testType = TestType.SweptPIM;
                    break;
                case "Rx":
                    testType = TestType.Rx;
                    break;
                case "DTP":
                    testType = TestType.RTF;
                    break;
                default:
                    throw new NotSupportedException("Unsupported test point mode " + plotImage.Mode);
            }

            var bytes = File.ReadAllBytes(path);
            // A second byte of zero is taken as UTF-16 little-endian. An ASCII first character
            // encodes as its own byte followed by 0x00, while in UTF-8 the second byte is the next
            // character.
            var encoding = bytes.Length > 1 && bytes[1] == 0 ? Encoding.Unicode : Encoding.UTF8;
            var state = plotImage.State;
            // A power setpoint is passed only for an enabled transmitter and is null otherwise.
            var plotData = UpgradeUtils.ReadCsv(encoding.GetString(bytes), testType, Unit.dBm, state.RTFRange_m,
                state.Tx1Enabled ? state.PowerSetpoint1_dBm : (double?)null,
                state.Tx2Enabled ? state.PowerSetpoint2_dBm : (double?)null);
            // Version 1 wrote frequencies in MHz (ReadCsv keeps the unit it finds): the bundle's are in kHz.
            foreach (var trace in plotData.Traces.Where(t => t.Data.XUnit.GetCategory() == "Frequency"))
            {
                var data = trace.Data;
                var points = new SortedList<double, ComplexNumber>();
                foreach (var point in data.Points)
                {
                    // Each X value is converted from the trace's unit to kHz; 1.5 MHz becomes 1500
                    // kHz. Y values are kept.
                    points.Add(Unit.kHz.Convert(point.Key, data.XUnit), point.Value);
                }
                // Rebuilds the trace with kHz as its X unit, keeping every other field.
                trace.Data = new TraceData(data.Time_s, data.Type, Unit.kHz, data.YUnit, points, data.EndOfSweep, data.CompleteSweep, data.P1_dBm, data.P2_dBm);
            }
            // Overwrites the CSV in place, so the file on disk matches the PlotData returned.
            File.WriteAllText(path, plotData.ToCsv());
            return plotData;
        }

        #endregion

        #region Look-ups

        public State FindState(Guid stateId)
        {
            // Returns null when no state has this ID.
            return this.States.Find(s => s.Id == stateId);
        }

        /// <summary>
        /// The device and the details record with the given details ID, or null.
        /// </summary>
        public Tuple<Device, DeviceDetails> FindDevice(Guid detailsId)
        {
            // Returns the first device that holds a details record with this ID.
            foreach (var device in this.Devices)
            {
                var details = device.Details.Find(d => d.Id == detailsId);
                if (details != null)
                {
                    return Tuple.Create(device, details);
                }
            }
            return null;
        }

        /// <summary>
        /// The plot data saved with an item, or null when it has none.
        /// </summary>
        public PlotData FindPlotData(Report report, Guid itemId)
        {
            var item = report.Items.FirstOrDefault(i => i.ID == itemId);
            string fileName;
            // An unknown item, or one with no "Data" asset, gives null. So does a data file that
            // no longer exists.
            if (item == null || !item.Assets.TryGetValue("Data", out fileName))
            {
                return null;
            }
            var path = Path.Combine(this.Root, fileName);
            // The CSV is read and parsed again on every call; nothing is cached.
            return File.Exists(path) ? PlotData.FromCsv(File.ReadAllText(path)) : null;
        }

        #endregion

        #region Items

        /// <summary>
        /// Copies (or moves) a JPEG or PNG photo into the bundle with a thumbnail and adds it to
        /// report.
        /// </summary>
        public Image AddImage(Report report, string fileName, bool copy, Location location, DateTime time, string comment, List<string> tags)
        {
            var extension = Path.GetExtension(fileName).TrimStart('.').ToLowerInvariant();
            // The extension is checked before the file's existence, so a missing file with an
            // unsupported extension throws ArgumentException.
            if (!SupportedImageFormats.Contains(extension))
            {
                throw new ArgumentException(string.Format("Reports: Unsupported image format \"{0}\"", extension));
            }
            if (!File.Exists(fileName))
            {
                throw new FileNotFoundException(string.Format("Reports: Could not find file \"{0}\"", fileName));
            }

            lock (this.m_lock)
            {
                Directory.CreateDirectory(this.Root);
                var assetName = this.NewAssetName("image", extension);
                var path = Path.Combine(this.Root, assetName);
                if (copy)
                {
                    // copy leaves the source file in place; otherwise the file is moved into the
                    // bundle and the source is gone.
                    File.Copy(fileName, path);
                }
                else
                {
                    File.Move(fileName, path);
                }
                // Written under the same name in THUMBNAIL_DIR. An image that cannot be decoded
                // throws here, after the file has already been placed in Root.
                this.WriteThumbnail(assetName);

                // The photo is recorded under the asset key "Image".
                var image = new Image(Guid.NewGuid(), new Dictionary<string, string> { { "Image", assetName } }, time, location, comment, tags);
                report.Items.Add(image);
                return image;
            }
        }

        public Test AddRlResult(Report report, string serialNumber, string model, string softwareVersions, DateTime? calibrationDue, DateTime? calibrationDate,
            int points, List<PlotModel> plots, PlotData plotData, string traceMath, Location location, DateTime time, string comment, List<string> tags,
            TimeSpan? calibrated, List<Tuple<Limit, TestResult>> limitResults)
        {
            // The device is identified by serial number and model, and reuses a matching details
            // record when there is one.
            var devices = new List<DeviceDetails> { this.GetDeviceDetails(serialNumber, model, softwareVersions, calibrationDue, calibrationDate) };
            // Each limit goes into the state and its result goes into the test. The frequency
            // ranges come from the traces, and are null when plotData is null.
            var state = new State(TestType.RL, rx_kHz: GetFrequencyRanges(plotData), points: points, limits: limitResults.Select(r => r.Item1));
            return this.AddTest(report, devices, state, plots, plotData, traceMath, location, time, comment, tags, calibrated, limitResults.Select(r => r.Item2));
        }

        public Test AddRlResult(Report report, string serialNumber, string model, string softwareVersions, DateTime? calibrationDue, DateTime? calibrationDate,
            Range freqRange_kHz, int points, PlotModel plot, PlotData plotData, string traceMath, Location location, DateTime time, string comment, List<string> tags,
            TimeSpan? calibrated, PointD? maximum, Unit unit)
        {
            var devices = new List<DeviceDetails> { this.GetDeviceDetails(serialNumber, model, softwareVersions, calibrationDue, calibrationDate) };
            var state = new State(TestType.RL, rx_kHz: new[] { freqRange_kHz }, points: points);
            // The single-plot overload stores one range and one result in the given unit, which
            // holds only the maximum point. Its state has no limits.
            return this.AddTest(report, devices, state, new List<PlotModel> { plot }, plotData, traceMath, location, time, comment, tags, calibrated, new[] { new TestResult(unit, maximum: maximum) });
        }

        public Test AddRxResult(Report report, string serialNumber, string model, string softwareVersions, DateTime? calibrationDue, DateTime? calibrationDate,
            int points, List<PlotModel> plots, PlotData plotData, string traceMath, Location location, DateTime time, string comment, List<string> tags,
            TimeSpan? calibrated, List<Tuple<Limit, TestResult>> limitResults)
        {
            var devices = new List<DeviceDetails> { this.GetDeviceDetails(serialNumber, model, softwareVersions, calibrationDue, calibrationDate) };
            // Same shape as the RL overload, with TestType.Rx.
            var state = new State(TestType.Rx, rx_kHz: GetFrequencyRanges(plotData), points: points, limits: limitResults.Select(r => r.Item1));
            return this.AddTest(report, devices, state, plots, plotData, traceMath, location, time, comment, tags, calibrated, limitResults.Select(r => r.Item2));
        }

        public Test AddRxResult(Report report, string serialNumber, string model, string softwareVersions, DateTime? calibrationDue, DateTime? calibrationDate,
            Range freqRange_kHz, int points, PlotModel plot, PlotData plotData, string traceMath, Location location, DateTime time, string comment, List<string> tags,
            TimeSpan? calibrated, PointD? maximum, Unit unit)
        {
            var devices = new List<DeviceDetails> { this.GetDeviceDetails(serialNumber, model, softwareVersions, calibrationDue, calibrationDate) };
            // Single-plot form for Rx: one range, and one result holding only the maximum.
            var state = new State(TestType.Rx, rx_kHz: new[] { freqRange_kHz }, points: points);
            return this.AddTest(report, devices, state, new List<PlotModel> { plot }, plotData, traceMath, location, time, comment, tags, calibrated, new[] { new TestResult(unit, maximum: maximum) });
        }

        public Test AddCableLossResult(Report report, string serialNumber, string model, string softwareVersions, DateTime? calibrationDue, DateTime? calibrationDate,
            int points, List<PlotModel> plots, PlotData plotData, string traceMath, Location location, DateTime time, string comment, List<string> tags,
            TimeSpan? calibrated, List<Tuple<Limit, TestResult>> limitResults)
        {
            var devices = new List<DeviceDetails> { this.GetDeviceDetails(serialNumber, model, softwareVersions, calibrationDue, calibrationDate) };
            // Same shape as the RL overload, with TestType.CableLoss.
            var state = new State(TestType.CableLoss, rx_kHz: GetFrequencyRanges(plotData), points: points, limits: limitResults.Select(r => r.Item1));
            return this.AddTest(report, devices, state, plots, plotData, traceMath, location, time, comment, tags, calibrated, limitResults.Select(r => r.Item2));
        }

        public Test AddCableLossResult(Report report, string serialNumber, string model, string softwareVersions, DateTime? calibrationDue, DateTime? calibrationDate,
            Range freqRange_kHz, int points, PlotModel plot, PlotData plotData, string traceMath, Location location, DateTime time, string comment, List<string> tags,
            TimeSpan? calibrated, PointD? maximum, Unit unit)
        {
            var devices = new List<DeviceDetails> { this.GetDeviceDetails(serialNumber, model, softwareVersions, calibrationDue, calibrationDate) };
            // Single-plot form for cable loss: one range, and one result holding only the maximum.
            var state = new State(TestType.CableLoss, rx_kHz: new[] { freqRange_kHz }, points: points);
            return this.AddTest(report, devices, state, new List<PlotModel> { plot }, plotData, traceMath, location, time, comment, tags, calibrated, new[] { new TestResult(unit, maximum: maximum) });
        }

        /// <summary>
        /// A transmission test between the devices on port 1 and port 2.
        /// </summary>
        public Test AddTxResult(Report report, string serialNumber1, string model1, string softwareVersions1, DateTime? calibrationDue1, DateTime? calibrationDate1,
            string serialNumber2, string model2, string softwareVersions2, DateTime? calibrationDue2, DateTime? calibrationDate2,
            int points, List<PlotModel> plots, PlotData plotData, string traceMath, Location location, DateTime time, string comment, List<string> tags,
            TimeSpan? calibrated, List<Tuple<Limit, TestResult>> limitResults)
        {
            // The list order is kept in the test's DeviceIds: port 1's device first, then port
            // 2's.
            var devices = new List<DeviceDetails> {
                this.GetDeviceDetails(serialNumber1, model1, softwareVersions1, calibrationDue1, calibrationDate1),
                this.GetDeviceDetails(serialNumber2, model2, softwareVersions2, calibrationDue2, calibrationDate2) };
            var state = new State(TestType.Tx, rx_kHz: GetFrequencyRanges(plotData), points: points, limits: limitResults.Select(r => r.Item1));
            return this.AddTest(report, devices, state, plots, plotData, traceMath, location, time, comment, tags, calibrated, limitResults.Select(r => r.Item2));
        }

        public Test AddTxResult(Report report, string serialNumber1, string model1, string softwareVersions1, DateTime? calibrationDue1, DateTime? calibrationDate1,
            string serialNumber2, string model2, string softwareVersions2, DateTime? calibrationDue2, DateTime? calibrationDate2,
            Range freqRange_kHz, int points, PlotModel plot, PlotData plotData, string traceMath, Location location, DateTime time, string comment, List<string> tags,
            TimeSpan? calibrated, PointD? maximum, Unit unit)
        {
            var devices = new List<DeviceDetails> {
                this.GetDeviceDetails(serialNumber1, model1, softwareVersions1, calibrationDue1, calibrationDate1),
                this.GetDeviceDetails(serialNumber2, model2, softwareVersions2, calibrationDue2, calibrationDate2) };
            // Single-plot transmission form: two devices, one range, and one result holding only
            // the maximum.
            var state = new State(TestType.Tx, rx_kHz: new[] { freqRange_kHz }, points: points);
            return this.AddTest(report, devices, state, new List<PlotModel> { plot }, plotData, traceMath, location, time, comment, tags, calibrated, new[] { new TestResult(unit, maximum: maximum) });
        }

        /// <summary>
        /// A distance-to-fault test over freqRange_kHz out to distance_m; a PIM tone, when given,
        /// is kept as the state's F1.
        /// </summary>
        public Test AddDtfResult(Report report, string serialNumber, string model, string softwareVersions, DateTime? calibrationDue, DateTime? calibrationDate,
            Range freqRange_kHz, int points, double distance_m, double velocityFactor, string window, double? pimTone_kHz,
            List<PlotModel> plots, PlotData plotData, string traceMath, Location location, DateTime time, string comment, List<string> tags,
            TimeSpan? calibrated, List<Tuple<Limit, TestResult>> limitResults)
        {
            var devices = new List<DeviceDetails> { this.GetDeviceDetails(serialNumber, model, softwareVersions, calibrationDue, calibrationDate) };
            // GetTone turns the tone into a zero-width range, or null when there is none.
            var state = new State(TestType.DTF, f1_kHz: GetTone(pimTone_kHz), rx_kHz: new[] { freqRange_kHz }, points: points,
                distance_m: distance_m, vf: velocityFactor, window: window, limits: limitResults.Select(r => r.Item1));
            return this.AddTest(report, devices, state, plots, plotData, traceMath, location, time, comment, tags, calibrated, limitResults.Select(r => r.Item2));
        }

        public Test AddDtfResult(Report report, string serialNumber, string model, string softwareVersions, DateTime? calibrationDue, DateTime? calibrationDate,
            Range freqRange_kHz, int points, double distance_m, double velocityFactor, string window, double? pimTone_kHz,
            PlotModel plot, PlotData plotData, string traceMath, Location location, DateTime time, string comment, List<string> tags,
            TimeSpan? calibrated, PointD? maximum, Unit unit)
        {
            var devices = new List<DeviceDetails> { this.GetDeviceDetails(serialNumber, model, softwareVersions, calibrationDue, calibrationDate) };
            // Same as the list overload, but with no limits in the state and one result holding
            // only the maximum.
            var state = new State(TestType.DTF, f1_kHz: GetTone(pimTone_kHz), rx_kHz: new[] { freqRange_kHz }, points: points,
                distance_m: distance_m, vf: velocityFactor, window: window);
            return this.AddTest(report, devices, state, new List<PlotModel> { plot }, plotData, traceMath, location, time, comment, tags, calibrated, new[] { new TestResult(unit, maximum: maximum) });
        }

        /// <summary>
        /// Stores the logo as the report's contractor logo; null data removes it.
        /// </summary>
        public void SetContractorLogo(Report report, byte[] data, string fileExtension)
        {
            lock (this.m_lock)
            {
                // The old logo is deleted first, even when data is null. A new file with a
                // different extension therefore never leaves the old one behind.
                if (!string.IsNullOrEmpty(report.ContractorLogo))
                {
                    var oldPath = Path.Combine(this.Root, report.ContractorLogo);
                    if (File.Exists(oldPath))
                    {
                        File.Delete(oldPath);
                    }
                    report.ContractorLogo = null;
                }
                if (data == null)
                {
                    return;
                }
                // Defaults to png. The dot is stripped and the text lower-cased, so ".JPG" gives
                // "ContractorLogo.jpg".
                var extension = string.IsNullOrEmpty(fileExtension) ? "png" : fileExtension.TrimStart('.').ToLowerInvariant();
                var fileName = LOGO_FILENAME + "." + extension;
                Directory.CreateDirectory(this.Root);
                // Overwrites any file already at this name.
                File.WriteAllBytes(Path.Combine(this.Root, fileName), data);
                report.ContractorLogo = fileName;
            }
        }

        /// <summary>
        /// Moves an item to newPosition in the report's order (clamped to the list).
        /// </summary>
        public void MoveItem(Report report, Guid itemId, int newPosition)
        {
            lock (this.m_lock)
            {
                // First throws InvalidOperationException when no item has this ID.
                var item = report.Items.First(i => i.ID == itemId);
                report.Items.Remove(item);
                // Clamps after removal. With five items, one is removed to leave four: newPosition
                // 10 inserts at 4, the end, and -3 inserts at 0.
                report.Items.Insert(Math.Max(0, Math.Min(newPosition, report.Items.Count)), item);
            }
        }

        /// <summary>
        /// Replaces an item's plot image and plot data with new ones made from plots and plotData.
        /// </summary>
        public void UpdateAssets(Report report, Guid itemId, List<PlotModel> plots, PlotData plotData)
        {
            lock (this.m_lock)
            {
                // First throws InvalidOperationException when no item has this ID.
                var item = report.Items.First(i => i.ID == itemId);
                foreach (var key in new[] { "Plot", "Data" })
                {
                    string fileName;
                    if (item.Assets.TryGetValue(key, out fileName))
                    {
                        // Each old file and its thumbnail are deleted before the new ones are
                        // written. If plots is empty and plotData is null, the item ends up with
                        // neither asset.
                        this.DeleteAsset(fileName);
                        item.Assets.Remove(key);
                    }
                }
                // The new files get a new base name, so they do not reuse the deleted names.
                foreach (var pair in this.WritePlotAssets(plots, plotData))
                {
                    item.Assets[pair.Key] = pair.Value;
                }
            }
        }

        #endregion

        #region PDF and plots

        /// <summary>
        /// Writes the site test report of Reports[reportIndex] as a PDF.
        /// </summary>
        public void GenerateSiteTestReport(int reportIndex, string fileName, Orientation layout, CultureInfo culture, string timeZone, int decimalPlaces,
            Dictionary<TestType, Unit> forcedUnits, Unit timeUnit, Unit freqUnit, Unit distUnit)
        {
            // An index outside Reports throws ArgumentOutOfRangeException.
            var pdf = new SiteTestReport(this, this.Reports[reportIndex], layout, culture, timeZone, decimalPlaces, forcedUnits, timeUnit, freqUnit, distUnit);
            // FileMode.Create truncates any existing file at fileName.
            using (var stream = new FileStream(fileName, FileMode.Create, FileAccess.Write))
            {
                pdf.Write(stream);
            }
        }

        /// <summary>
        /// Renders the plots one above the other into a PNG of width by height pixels.
        /// </summary>
        public static byte[] CreatePlot(List<PlotModel> plots, int width, int height)
        {
            using (var bitmap = new SKBitmap(width, height))
            {
                using (var canvas = new SKCanvas(bitmap))
                using (var context = new SkiaRenderContext { RenderTarget = RenderTarget.PixelGraphic, SkCanvas = canvas })
                {
                    canvas.Clear(SKColors.White);
                    // With 800 pixels and two plots, each gets 400, and the second is drawn from y
                    // = 400. With no plots the loop never runs, and a blank white image is
                    // returned.
                    var plotHeight = (double)height / plots.Count;
                    for (int i = 0; i < plots.Count; i++)
                    {
                        OxyPlot.IPlotModel model = plots[i];
                        // Save and Restore undo the translation, so each plot is offset only by
                        // its own band.
                        canvas.Save();
                        canvas.Translate(0, (float)(i * plotHeight));
                        // Updates the model's data before it is rendered into its band of the
                        // bitmap.
                        model.Update(true);
                        model.Render(context, new OxyPlot.OxyRect(0, 0, width, plotHeight));
                        canvas.Restore();
                    }
                }
                using (var image = SKImage.FromBitmap(bitmap))
                using (var data = image.Encode(SKEncodedImageFormat.Png, 100))
                {
                    return data.ToArray();
                }
            }
        }

        #endregion

        #region Helpers

        private Test AddTest(Report report, List<DeviceDetails> devices, State state, List<PlotModel> plots, PlotData plotData, string traceMath,
            Location location, DateTime time, string comment, List<string> tags, TimeSpan? calibrated, IEnumerable<TestResult> results)
        {
            lock (this.m_lock)
            {
                // The state is deduplicated first, so the test stores the ID of the state that
                // stays in States.
                var uniqueState = this.GetUniqueState(state);
                var assets = this.WritePlotAssets(plots, plotData);
                // The details IDs are stored in the order of devices, which transmission tests use
                // for port 1 and port 2.
                var test = new Test(Guid.NewGuid(), assets, time, location, comment, tags, uniqueState.Id, devices.Select(d => d.Id).ToList(), calibrated, traceMath, results);
                report.Items.Add(test);
                return test;
            }
        }

        /// <summary>
        /// An existing details record of the device with the same content, or a new one.
        /// </summary>
        private DeviceDetails GetDeviceDetails(string serialNumber, string model, string softwareVersions, DateTime? calibrationDue, DateTime? calibrationDate)
        {
            lock (this.m_lock)
            {
                // A device is identified by serial number and model only. A new software version
                // or calibration date adds a details record to the same device.
                var device = this.Devices.Find(d => d.SerialNumber == serialNumber && d.Model == model);
                if (device == null)
                {
                    device = new Device(serialNumber, model);
                    this.Devices.Add(device);
                }
                // Built only to compare with DeviceDetails.Matches. It is discarded when an equal
                // record already exists.
                var details = new DeviceDetails(softwareVersions, calibrationDue, calibrationDate);
                var existing = device.Details.Find(d => d.Matches(details));
                if (existing != null)
                {
                    return existing;
                }
                device.Details.Add(details);
                return details;
            }
        }

        /// <summary>
        /// An existing state with the same content, or state itself once added.
        /// </summary>
        private State GetUniqueState(State state)
        {
            // Takes no lock of its own. AddTest calls it while holding m_lock, and Upgrade calls
            // it on a temporary bundle.
            var existing = this.States.Find(s => s.Matches(state));
            if (existing != null)
            {
                return existing;
            }
            this.States.Add(state);
            return state;
        }

        /// <summary>
        /// The distinct frequency spans of the plot's traces, in BaseFreqUnit.
        /// </summary>
        private static IEnumerable<Range> GetFrequencyRanges(PlotData plotData)
        {
            if (plotData == null)
            {
                // Without plot data the state gets no receive ranges.
                return null;
            }
            // Keeps traces that have data, a frequency X unit and a non-empty range. Each range is
            // converted to kHz, and Distinct drops repeats as Range's equality defines them.
            return plotData.Traces
                .Where(t => t.Data != null && Frequency.Units.Contains(t.Data.XUnit) && !Range.IsNullOrEmpty(t.Data.Range))
                .Select(t => BaseFreqUnit.Convert(t.Data.Range, t.Data.XUnit))
                .Distinct()
                .ToList();
        }

        private static IEnumerable<Range> GetTone(double? tone_kHz)
        {
            // A tone becomes a zero-width range, such as 1900000 to 1900000 kHz.
            return tone_kHz.HasValue ? new[] { new Range(tone_kHz.Value, tone_kHz.Value) } : null;
        }

        /// <summary>
        /// Writes the plot image (with its thumbnail) and the plot data under one new base name.
        /// </summary>
        private Dictionary<string, string> WritePlotAssets(List<PlotModel> plots, PlotData plotData)
        {
            var assets = new Dictionary<string, string>();
            // Null plots are dropped, and a null list is treated as empty.
            plots = plots == null ? new List<PlotModel>() : plots.Where(p => p != null).ToList();
            if (plots.Count == 0 && plotData == null)
            {
                // With nothing to write, the item gets no assets and no file is created.
                return assets;
            }

            Directory.CreateDirectory(this.Root);
            // The name is chosen free for both extensions, so the image and the CSV share one base
            // name.
            var baseName = this.NewAssetName("plot", "png", "csv");
            if (plots.Count > 0)
            {
                var fileName = baseName + ".png";
                File.WriteAllBytes(Path.Combine(this.Root, fileName), CreatePlot(plots, PLOT_WIDTH, PLOT_HEIGHT));
                this.WriteThumbnail(fileName);
                assets["Plot"] = fileName;
            }
            if (plotData != null)
            {
                var fileName = baseName + ".csv";
                File.WriteAllText(Path.Combine(this.Root, fileName), plotData.ToCsv());
                assets["Data"] = fileName;
            }
            return assets;
        }

        /// <summary>
        /// A time-stamped name free in Root for every extension given; with one extension the
        /// whole file name, with several the base name.
        /// </summary>
        private string NewAssetName(string prefix, params string[] extensions)
        {
            // Uses local time to the second with the invariant culture. Two assets made in the
            // same second are told apart by the suffix loop below.
            var baseName = string.Format(CultureInfo.InvariantCulture, ASSET_NAME_FORMAT, prefix, DateTime.Now);
            var name = baseName;
            for (int i = 1; extensions.Any(ext => File.Exists(Path.Combine(this.Root, name + "." + ext))); i++)
            {
                name = baseName + "_" + i;
            }
            // One extension returns the full file name; several return the bare base name, and the
            // caller adds each extension.
            return extensions.Length == 1 ? name + "." + extensions[0] : name;
        }

        private void WriteThumbnail(string fileName)
        {
            var thumbnailDir = Path.Combine(this.Root, THUMBNAIL_DIR);
            Directory.CreateDirectory(thumbnailDir);
            // The output format follows the asset's extension. A 1600 by 800 plot gives a 256 by
            // 128 thumbnail.
            var thumbnail = ImageUtilities.ResizeImage(Path.Combine(this.Root, fileName), THUMBNAIL_SIZE, THUMBNAIL_SIZE,
                Path.GetExtension(fileName), THUMBNAIL_QUALITY, true, true);
            File.WriteAllBytes(Path.Combine(thumbnailDir, fileName), thumbnail);
        }

        private void DeleteAsset(string fileName)
        {
            // Removes the asset and its thumbnail, skipping whichever of the two is missing.
            foreach (var path in new[] { Path.Combine(this.Root, fileName), Path.Combine(this.Root, THUMBNAIL_DIR, fileName) })
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
        }

        /// <summary>
        /// Copies an asset of another bundle folder (with its thumbnail) into Root under a free
        /// name and returns that name.
        /// </summary>
        private string CopyAsset(string otherRoot, string fileName)
        {
            var source = Path.Combine(otherRoot, fileName);
            if (!File.Exists(source))
            {
                // When the source is missing, the name is kept as it is and nothing is copied.
                return fileName;
            }
            var baseName = Path.GetFileNameWithoutExtension(fileName);
            var extension = Path.GetExtension(fileName);
            var name = fileName;
            // Adds a counter before the extension until the name is free: if "plot_A.png" is
            // taken, "plot_A_1.png" is tried.
            for (int i = 1; File.Exists(Path.Combine(this.Root, name)); i++)
            {
                name = baseName + "_" + i + extension;
            }
            Directory.CreateDirectory(this.Root);
            File.Copy(source, Path.Combine(this.Root, name));

            var thumbnail = Path.Combine(otherRoot, THUMBNAIL_DIR, fileName);
            if (File.Exists(thumbnail))
            {
                Directory.CreateDirectory(Path.Combine(this.Root, THUMBNAIL_DIR));
                // Overwrite is allowed because a thumbnail may already exist under the new name.
                File.Copy(thumbnail, Path.Combine(this.Root, THUMBNAIL_DIR, name), true);
            }
            return name;
        }

        private static void CopyDirectory(string source, string target)
        {
            Directory.CreateDirectory(target);
            foreach (var file in Directory.GetFiles(source))
            {
                // Existing files in target are overwritten. Subfolders, THUMBNAIL_DIR among them,
                // are copied by recursion.
                File.Copy(file, Path.Combine(target, Path.GetFileName(file)), true);
            }
            foreach (var dir in Directory.GetDirectories(source))
            {
                CopyDirectory(dir, Path.Combine(target, Path.GetFileName(dir)));
            }
        }

        #endregion
    }
}
