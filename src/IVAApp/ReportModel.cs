/*
 * Keeps a site report bundle stored under the app's data folder and exposes its items to the UI as
 * an observable list of ReportItemModel wrappers. The bundle is opened or merged from files,
 * recorded into (photos and measurement traces), reordered and saved back by serializing and
 * zipping. Most changes to the bundle are followed by Serialize. Calls that swap or reload the
 * bundle's content end in a rebuild of ItemModels. A rebuild of ItemModels raises
 * ItemModelsChanged with the old and new collections. Location updates from the app's locator are
 * cached and stamped onto each recorded item.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

using GalaSoft.MvvmLight;

using Gardezo.IVACore;

using Mirotix.Platform;
using Range = Mirotix.Platform.Range;
using MeasurementType = Mirotix.Platform.MeasurementType;
using Mirotix.Shared;
using Mirotix.Shared.Report.Version2;
using Mirotix.Platform.Plots;
using Mirotix.Platform.Units;

using IVAApp.Notifications;

using Limit = Mirotix.Shared.Report.Version2.Limit;
using PlotModel = OxyPlot.PlotModel;

namespace IVAApp
{
    /// <summary>
    /// Observable wrapper around one Bundle; ItemModels mirrors Bundle.Report.Items one-to-one
    /// whenever it is rebuilt.
    /// </summary>
    public class ReportModel : ObservableObject
    {
        /// <summary>
        /// The locator is optional: without it no location updates arrive, Location stays null and
        /// items are recorded with a null location.
        /// </summary>
        public ReportModel ()
        {
            if (AppResources.Locator != null)
                AppResources.Locator.LocationChanged += OnLocationChanged;

            // create bundle
            var bundlePath = Path.Combine (IVAResources.DATA_PATH, "Report");
            // Init(false) loads the bundle folder in place; afterwards the calibration due dates
            // of every detail on devices whose model starts with "iVA" (case-insensitive) are
            // cleared, the same pass OpenAsync runs after loading a file.
            var bundle = new Bundle (bundlePath);
            bundle.Init (false);
            bundle.Devices.Where (d => d.Model.StartsWith ("iVA", StringComparison.InvariantCultureIgnoreCase)).ToList ().ForEach (
                iva => iva.Details.ForEach (
                    detail => detail.CalibrationDue = null
                    )
            );

            // Assigning through the property setter, not the field, is what builds the first
            // ItemModels from the loaded report.
            Bundle = bundle;
        }

        public Bundle Bundle
        {
            get { return m_bundle; }
            // Raises PropertyChanged for Bundle, then replaces ItemModels with fresh wrappers, so
            // ItemModelsChanged fires as well.
            protected set
            { 
                Set (() => Bundle, ref m_bundle, value);
                ItemModels = new ObservableCollection<ReportItemModel> (Bundle.Report.Items.Select (
                    item => new ReportItemModel (item, Bundle))
                    );
            }
        }
        private Bundle m_bundle;

        #region ItemModels

        /// <summary>
        /// Matches the ItemModels property name for code that listens by string.
        /// </summary>
        public const string ItemsPropertyName = "ItemModels";

        /// <summary>
        /// Subscribers get both the collection being replaced and its replacement, so they can move
        /// their per-collection handlers across.
        /// </summary>
        public delegate void ItemModelsChangedHandler (ReportModel sender, ObservableCollection<ReportItemModel> oldItems, ObservableCollection<ReportItemModel> newItems);
        public event ItemModelsChangedHandler ItemModelsChanged;

        public ObservableCollection<ReportItemModel> ItemModels
        {
            get { return m_itemModels; }
            // The handler is read before Set and invoked after it whatever Set returns, so
            // reassigning the same collection (as RenameTag does) still raises ItemModelsChanged
            // with oldItems equal to newItems.
            protected set 
            { 
                var handler = ItemModelsChanged;
                var oldItems = m_itemModels;
                Set (() => ItemModels, ref m_itemModels, value);
                if (handler != null)
                    handler (this, oldItems, value);
            }
        }
        /// <summary>
        /// Starts as an empty collection, so the first ItemModelsChanged reports an empty old list
        /// rather than null.
        /// </summary>
        private ObservableCollection<ReportItemModel> m_itemModels = new ObservableCollection<ReportItemModel> ();

        #endregion

        #region Location

        public const string LocationPropertyName = "Location";

        /// <summary>
        /// Latest location pushed by the locator; read by RecordPhoto and RecordResult at record
        /// time.
        /// </summary>
        public Location Location
        {
            get { return m_location; }
            set { Set (LocationPropertyName, ref m_location, value); }
        }
        private Location m_location;
        #endregion

        #region Actions

        /// <summary>
        /// The Bundle object is changed in place by open, merge and clear, so its setter never
        /// runs; this raises the change notice by hand and rebuilds every wrapper from the current
        /// report items.
        /// </summary>
        void RefreshBundle ()
        {
            RaisePropertyChanged (() => Bundle);
            ItemModels = new ObservableCollection<ReportItemModel> (Bundle.Report.Items.Select (
                item => new ReportItemModel (item, Bundle))
                );
        }

        /// <summary>
        /// Only chooses between the two loaders; both already report their own errors as
        /// notifications.
        /// </summary>
        public async Task ImportAsync (string fileName, bool merge)
        {
            if (merge)
                await MergeAsync (fileName);
            else
                await OpenAsync (fileName);
        }

        /// <summary>
        /// Errors are not rethrown: a VersionException becomes the newer-version notification,
        /// anything else a system exception notification, and the returned task still completes
        /// normally.
        /// </summary>
        public async Task OpenAsync (string fileName)
        {
            try
            {
                // clear out current bundle
                m_bundle.Clear (false);

                // read and merge files
                await m_bundle.OpenAsync (fileName, PromptForReportUpgrade);

                // Same calibration-due reset as in the constructor, applied to devices brought in
                // by the opened file; it is skipped if OpenAsync throws.
                m_bundle.Devices.Where (d => d.Model.StartsWith ("iVA", StringComparison.InvariantCultureIgnoreCase)).ToList ().ForEach (
                    iva => iva.Details.ForEach (
                        detail => detail.CalibrationDue = null
                        )
                );
            }
            catch (Exception ex)
            {
                if (ex is VersionException)
                    AppResources.NotificationManager.AddNotification (NewerVersionNotification);
                else
                    AppResources.NotificationManager.AddSystemExceptonNotification (ex);
            }
            finally
            {
                // Runs on success and failure alike; after a failed open the bundle has already
                // been cleared, so the view is refreshed to whatever the bundle holds then.
                RefreshBundle ();
            }
        }

        /// <summary>
        /// Merges the file into the current report without clearing it first; unlike OpenAsync, it
        /// does not reset calibration due dates on the merged devices.
        /// </summary>
        public async Task MergeAsync (string fileName)
        {
            try
            {
                // merge files with open
                await m_bundle.MergeAsync (fileName, m_bundle.Report, PromptForReportUpgrade);
            }
            catch (Exception ex)
            {
                // Same error mapping as OpenAsync: nothing propagates to the caller.
                if (ex is VersionException)
                    AppResources.NotificationManager.AddNotification (NewerVersionNotification);
                else
                    AppResources.NotificationManager.AddSystemExceptonNotification (ex);
            }
            finally
            {
                RefreshBundle ();
            }
        }

        /// <summary>
        /// Passed as the upgrade callback to both bundle loaders; returns the popup's answer
        /// unchanged.
        /// </summary>
        async Task<bool> PromptForReportUpgrade ()
        {
            var proceed = await AppResources.Popupper.Prompt ("UpgradeRequired", "Reports_UpgradeReport_Summary", "Upgrade", "Cancel");
            return proceed;
        }

        /// <summary>
        /// Builds a new Notification on every read, so each failed load adds its own entry.
        /// </summary>
        Notification NewerVersionNotification
        {
            get { return new Notification (NotificationType.Error, "Reports_NewerVersion_Title", "Reports_NewerVersion_Summary"); }
        }

        /// <summary>
        /// Writes the bundle's current state with Serialize, then packs it into the zip at
        /// fileName; exceptions from either step reach the caller.
        /// </summary>
        public void Save (string fileName)
        {
            m_bundle.Serialize ();
            m_bundle.Zip (fileName);
        }

        /// <summary>
        /// Builds "Site_Operator_timestamp" from the report and local time, then strips characters
        /// not allowed in file names.
        /// </summary>
        public string GenerateDefaultFileName ()
        {
            var invalidCharSet = new HashSet<char> (Path.GetInvalidFileNameChars ());
            // The explicit list is unioned in so these characters are removed even on platforms
            // whose invalid-character set is smaller. For example, a site "A/B" becomes "AB" and
            // the colons a format could yield are dropped, while spaces are kept.
            invalidCharSet.UnionWith ("\\/:*?\"<>|");

            // In the timestamp, hh is a 12-hour clock and the trailing t is the first character of
            // the AM/PM designator, so morning and afternoon times stay distinct.
            return new string (
                string.Format ("{0}_{1}_{2:yyyyMMMdd_hhmmsst}", m_bundle.Report.Site, m_bundle.Report.Operator, DateTime.Now).Where (
                    c => !invalidCharSet.Contains (c)
                )
                                              .ToArray ()
            );
        }

        /// <summary>
        /// Copies contractor name, details and logo from app state into the report before
        /// rendering, so the generated document always uses the current settings.
        /// </summary>
        public void GenerateSiteTestReport (string fileName)
        {
            // read contractor info
            var orientation       = AppResources.SettingsViewModel.Reports.Layout;
            // Culture, local time zone id and page layout are handed to the report generator
            // unchanged.
            var culture           = System.Globalization.CultureInfo.CurrentUICulture;
            var timeZone          = TimeZoneInfo.Local.Id;
            var appState          = AppResources.ConfigurationManager.AppState;

            Bundle.Report.Contractor        = appState.ContractorName;
            Bundle.Report.ContractorDetails = appState.ContractorDetails;

            // Set the contractor logo
            if (!string.IsNullOrEmpty (appState.ContractorLogo))
            {
                // A logo that fails to decode or attach is reported as a notification and the
                // report is still generated without it.
                try
                {
                    var file = Data.Base64File.Decode (appState.ContractorLogo);
                    Bundle.SetContractorLogo (Bundle.Report, file.Data, file.FileExtension);
                }
                catch (Exception ex)
                {
                    AppResources.NotificationManager.AddSystemExceptonNotification (ex);
                }
            }

            // Swept and single PIM tests share the user's PIM unit; other test types are absent
            // from this map.
            var sweepUnits = new Dictionary<TestType, Unit> {
                { TestType.PIM, appState.PIMUnit },
                { TestType.SweptPIM, appState.PIMUnit },
            };
            var dataFormat = Unit.s;
            // The bundle is serialized just before generation, as in Save.
            m_bundle.Serialize ();
            Bundle.GenerateSiteTestReport (0, fileName, orientation, culture, timeZone, 2, sweepUnits, dataFormat, appState.FrequencyUnit, appState.DistanceUnit);
        }

        public void Clear ()
        {
            // Clears through the bundle, then RefreshBundle so ItemModels becomes empty and
            // listeners are told.
            Bundle.Clear (true);
            RefreshBundle ();
        }

        void OnLocationChanged (object sender, EventArgs<Location> e)
        {
            // Only caches the value; items already recorded keep the location they were stamped
            // with.
            Location = e.Value;
        }

        /// <summary>
        /// Adds an image item stamped with the cached Location and the current UTC time,
        /// serializes, then appends one wrapper instead of rebuilding, so only the collection's own
        /// change notice fires, not ItemModelsChanged.
        /// </summary>
        public void RecordPhoto (string fileName, List<string> tags)
        {
            var item = m_bundle.AddImage (m_bundle.Report, fileName, true, Location, DateTime.UtcNow, null, tags);
            Bundle.Serialize ();
            ItemModels.Add (new ReportItemModel (item, Bundle));
        }

        public void RecordResult (TraceModel trace, List<string> tags)
        {
            // Filled with the app version and a port device's firmware version for each device
            // recorded.
            var versionString = "{0} / {1}";
            var port1 = trace.Port1.Device;
            var port2 = trace.Port2.Device;
            // Transmission needs a device on both ports; every other type needs only port 1. If
            // the check fails, nothing is recorded and nothing is serialized.
            if (trace.Type == MeasurementType.Transmission && port1 != null && port2 != null || trace.Type != MeasurementType.Transmission && port1 != null)
            {
                var plotModel    = trace.PrintVersion;
                var plotData     = trace.PlotData;
                string mathExpr  = null;
                if (!trace.TraceMath.IsNop)
                    mathExpr = trace.TraceMath.Expression;
                // A single-point trace has its range collapsed to its start: a range of 700000 to
                // 2700000 kHz with one point is stored as 700000 to 700000.
                var freqRange    = trace.NumPoints == 1 ? new Range (trace.Range_kHz.Start, trace.Range_kHz.Start) : trace.Range_kHz;
                var numPoints    = trace.NumPoints;
                var dtfRange_m   = trace.DTFRange_m;
                var dtfVelocFact = trace.DTFVelocityFactor;
                var dtfWindow    = trace.DTFWindow;
                double? pimTone_kHz = null;
                var location     = Location;
                const string title = null;
                var timeStamp    = DateTime.UtcNow;
                var calibration  = trace.Calibrated;

                // Figure out data units
                Unit distBaseUnit, freqBaseUnit;
                // The pair picked here is used in every X conversion below as
                // freqBaseUnit.Convert(x, distBaseUnit), so limit ranges, extremes and the maximum
                // point all use one unit pair chosen by axis type.
                if (trace.XAxis == XAxisType.Distance)
                {
                    distBaseUnit = AppResources.ConfigurationManager.AppState.DistanceUnit;
                    freqBaseUnit = Bundle.BaseDistUnit;
                }
                else
                {
                    distBaseUnit = AppResources.ConfigurationManager.AppState.FrequencyUnit;
                    freqBaseUnit = Bundle.BaseFreqUnit;
                }

                // limit results
                List<Tuple<Limit, TestResult>> limitResults = null;
                // Limits are recorded only when they are shown on the trace and there is at least
                // one result; otherwise limitResults stays null.
                if (trace.IsLimitsVisible && trace.LimitResults.Count > 0)
                {
                    limitResults = new List<Tuple<Limit, TestResult>> ();
                    foreach (var r in trace.LimitResults)
                    {
                        // Invalid results are skipped, which can leave the list empty; that case
                        // is turned back into null further down.
                        if (r.IsValid)
                        {
                            var def = r.Definition;
                            Limit limit;
                            switch (r.Definition.Type)
                            {
                                // Maximum and Minimum references are converted into the trace's
                                // display format using both power setpoints. Tolerance and Ripple
                                // keep the definition's own Y unit and value.
                                case Mirotix.Platform.Plots.LimitType.Maximum:
                                    limit = new Limit (Mirotix.Shared.Report.Version2.LimitType.Maximum, trace.Format, 
                                        null, null, null, null) { Reference = trace.Format.Convert (def.Y1, def.YUnit, trace.PowerSetpoint1_dBm, trace.PowerSetpoint2_dBm) };
                                    break;
                                case Mirotix.Platform.Plots.LimitType.Minimum:
                                    limit = new Limit (Mirotix.Shared.Report.Version2.LimitType.Minimum, trace.Format, 
                                        null, null, null, null) { Reference = trace.Format.Convert (def.Y1, def.YUnit, trace.PowerSetpoint1_dBm, trace.PowerSetpoint2_dBm) };
                                    break;
                                case Mirotix.Platform.Plots.LimitType.Tolerance:
                                    limit = new Limit (Mirotix.Shared.Report.Version2.LimitType.Tolerance, def.YUnit, 
                                        null, null, null, null) { Reference = def.Y1, Tolerance = def.Tolerance };
                                    break;
                                case Mirotix.Platform.Plots.LimitType.Ripple:
                                    limit = new Limit (Mirotix.Shared.Report.Version2.LimitType.Ripple, def.YUnit, 
                                        null, null, null, null) { Ripple = def.Ripple };
                                    break;
                                default:
                                    // An unknown limit type throws out of RecordResult before
                                    // anything is added or serialized.
                                    throw new NotSupportedException ();
                            }
                            limit.Name  = def.Label;
                            // Both ends of the limit's X span go through the same unit conversion
                            // as the measured points.
                            limit.Range = new Range (freqBaseUnit.Convert (r.Definition.X1, distBaseUnit), freqBaseUnit.Convert (r.Definition.X2, distBaseUnit));

                            var max   = r.Maximum;
                            var min   = r.Minimum;
                            var avg   = r.Average;
                            double? ripple = null;
                            // A result with no pass/fail verdict counts as a failure.
                            bool pass = r.IsPassing ?? false;
                            // Ripple is the spread between the extremes' Y values, taken before
                            // the X conversion below (which leaves Y untouched): a maximum at -15
                            // and a minimum at -22 give a ripple of 7.
                            if (avg != null)
                                ripple = Math.Abs (max.Value.Y - min.Value.Y);

                            if (max != null)
                                max = new PointD (freqBaseUnit.Convert (max.Value.X, distBaseUnit), max.Value.Y);

                            if (min != null)
                                min = new PointD (freqBaseUnit.Convert (min.Value.X, distBaseUnit), min.Value.Y);

                            // Every constructor slot after the format is null; only the extremes,
                            // average, ripple and verdict set in the initializer carry data.
                            var result = new TestResult (trace.Format,
                                                         null, 
                                                         null,
                                                         null,
                                                         null,
                                                         null,
                                                         null,
                                                         null,
                                                         null) {
                                Maximum = max,
                                Minimum = min,
                                Average = avg,
                                Ripple  = ripple,
                                Pass    = pass,
                            };
                            limitResults.Add (new Tuple<Limit, TestResult> (limit, result));
                        }
                    }
                }

                AbstractItem item = null;

                // Save max info if available
                var pimMax = plotData.Traces [0].Data.Max ();
                PointD? pimMaximum = null;
                if (pimMax != null)
                    pimMaximum = new PointD (freqBaseUnit.Convert (pimMax.Item1, distBaseUnit), trace.Format.Convert (pimMax.Item2, trace.OutputData.YUnit).Real);

                // An empty list after skipping invalid results is treated like no limits, so the
                // plain overloads below are used.
                if (limitResults != null && limitResults.Count == 0)
                    limitResults = null;
                // Each type has two bundle calls. With limits, the plot goes in as a one-element
                // list together with limitResults. Without them, the call takes the single plot,
                // the saved maximum point and the trace format.
                switch (trace.Type)
                {
                    case MeasurementType.ReturnLoss:
                        if (limitResults != null)
                        {
                            // return loss with limits
                            item = m_bundle.AddRlResult (m_bundle.Report, port1.Identifier, port1.Model, string.Format (versionString, AppResources.Version, port1.FirmwareVersion), null, port1.CalibrationDate, numPoints, new List<PlotModel> { plotModel }, plotData, mathExpr, location, timeStamp, title, tags, calibration, limitResults);
                        }
                        else
                        {
                            item = m_bundle.AddRlResult (m_bundle.Report, port1.Identifier, port1.Model, string.Format (versionString, AppResources.Version, port1.FirmwareVersion), null, port1.CalibrationDate, freqRange, numPoints, plotModel, plotData, mathExpr, location, timeStamp, title, tags, calibration, pimMaximum, trace.Format);
                        }
                        break;
                    case MeasurementType.Spectrum:
                        if (limitResults != null)
                        {
                            item = m_bundle.AddRxResult (m_bundle.Report, port1.Identifier, port1.Model, string.Format (versionString, AppResources.Version, port1.FirmwareVersion), null, port1.CalibrationDate, numPoints, new List<PlotModel> { plotModel }, plotData, mathExpr, location, timeStamp, title, tags, calibration, limitResults);
                        }
                        else
                        {
                            item = m_bundle.AddRxResult (m_bundle.Report, port1.Identifier, port1.Model, string.Format (versionString, AppResources.Version, port1.FirmwareVersion), null, port1.CalibrationDate, freqRange, numPoints, plotModel, plotData, mathExpr, location, timeStamp, title, tags, calibration, pimMaximum, trace.Format);
                        }
                        break;
                    case MeasurementType.CableLoss:
                        if (limitResults != null)
                        {
                            item = m_bundle.AddCableLossResult (m_bundle.Report, port1.Identifier, port1.Model, string.Format (versionString, AppResources.Version, port1.FirmwareVersion), null, port1.CalibrationDate, numPoints, new List<PlotModel> { plotModel }, plotData, mathExpr, location, timeStamp, title, tags, calibration, limitResults);
                        }
                        else
                        {
                            item = m_bundle.AddCableLossResult (m_bundle.Report, port1.Identifier, port1.Model, string.Format (versionString, AppResources.Version, port1.FirmwareVersion), null, port1.CalibrationDate, freqRange, numPoints, plotModel, plotData, mathExpr, location, timeStamp, title, tags, calibration, pimMaximum, trace.Format);
                        }
                        break;
                    // The only type that records a second device, with port 2's identifier, model,
                    // version and calibration date.
                    case MeasurementType.Transmission:
                        if (limitResults != null)
                        {
                            item = m_bundle.AddTxResult (m_bundle.Report, 
                                                         port1.Identifier, 
                                                         port1.Model, 
                                                         string.Format (versionString, AppResources.Version, port1.FirmwareVersion), 
                                                         null, 
                                                         port1.CalibrationDate, 
                                                         port2.Identifier, 
                                                         port2.Model, 
                                                         string.Format (versionString, AppResources.Version, port2.FirmwareVersion), 
                                                         null, 
                                                         port2.CalibrationDate, 
                                                         numPoints, 
                                                         new List<PlotModel> { plotModel }, 
                                                         plotData, 
                                                         mathExpr, 
                                                         location, 
                                                         timeStamp, 
                                                         title, 
                                                         tags, 
                                                         calibration, 
                                                         limitResults);
                        }
                        else
                        {
                            item = m_bundle.AddTxResult (m_bundle.Report, port1.Identifier, port1.Model, string.Format (versionString, AppResources.Version, port1.FirmwareVersion), null, port1.CalibrationDate, port2.Identifier, port2.Model, string.Format (versionString, AppResources.Version, port2.FirmwareVersion), null, port2.CalibrationDate, freqRange, numPoints, plotModel, plotData, mathExpr, location, timeStamp, title, tags, calibration, pimMaximum, trace.Format);
                        }
                        break;
                    // Adds distance range, velocity factor and window; pimTone_kHz is always null
                    // here.
                    case MeasurementType.DTF:
                        if (limitResults != null)
                        {
                            item = m_bundle.AddDtfResult (m_bundle.Report, port1.Identifier, port1.Model, string.Format (versionString, AppResources.Version, port1.FirmwareVersion), null, port1.CalibrationDate, freqRange, numPoints, dtfRange_m, dtfVelocFact, dtfWindow, pimTone_kHz, new List<PlotModel> { plotModel }, plotData, mathExpr, location, timeStamp, title, tags, calibration, limitResults);
                        }
                        else
                        {
                            item = m_bundle.AddDtfResult (m_bundle.Report, port1.Identifier, port1.Model, string.Format (versionString, AppResources.Version, port1.FirmwareVersion), null, port1.CalibrationDate, freqRange, numPoints, dtfRange_m, dtfVelocFact, dtfWindow, pimTone_kHz, plotModel, plotData, mathExpr, location, timeStamp, title, tags, calibration, pimMaximum, trace.Format);
                        }
                        break;
                }
                // Runs for every type that passed the port check. For a type with no case here,
                // item stays null, so the bundle is serialized but no wrapper is added.
                Bundle.Serialize ();
                if (item != null)
                    ItemModels.Add (new ReportItemModel (item, Bundle));
            }
        }

        /// <summary>
        /// Reorders the item inside the bundle and saves it; ItemModels is left as it is here.
        /// </summary>
        public void MoveItem (Guid ItemId, int newPosition)
        {
            Bundle.MoveItem (Bundle.Report, ItemId , newPosition);
            Bundle.Serialize ();
        }

        /// <summary>
        /// Edits the wrappers' tag lists only. Every occurrence of the old tag is replaced at its
        /// own position, so tag order is kept.
        /// </summary>
        public void RenameTag (string original, string tag)
        {
            // bundle
            foreach (var im in m_itemModels)
            {
                var index = -1;
                // The inequality guard stops an endless loop: if the names were equal, the
                // inserted tag would be found again on the next pass.
                while (original != tag && (index = im.Tags.IndexOf (original)) >= 0)
                {
                    im.Tags.Remove (original);
                    im.Tags.Insert (index, tag);
                }
            }

            // view model
            ItemModels = m_itemModels;
        }

        #endregion

        /// <summary>
        /// Writes to the console with a fixed class prefix; message is a composite format filled
        /// from args.
        /// </summary>
        void Log (string message, params object[] args)
        {
            Console.WriteLine ("[ReportModel] " + message, args);
        }
    }
}
