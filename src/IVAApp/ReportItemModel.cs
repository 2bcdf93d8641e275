/*
 * Wraps one item of a report bundle (a test, an image or a plot) and derives bindable display data
 * from it: pass state, presence of limits, image and thumbnail paths, a short type label, and tags
 * and comment for test points. Initialize resets every derived value and then fills it by item
 * type, so LoadItem can point the same instance at another item of the bundle. LoadTraces turns
 * the stored plot data back into trace models in a channel, with limits, markers and axis zoom,
 * and returns an UpgradeResult with notifications instead of throwing. UpdatePlot writes a new
 * plot back into the bundle, refreshes the image paths and serializes the bundle.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IVAApp.Data;
using IVAApp.Notifications;
using Mirotix.Platform.Plots;
using Mirotix.Platform.Units;
using Mirotix.Shared;
using Mirotix.Shared.Report.Version2;
using Limit = Mirotix.Platform.Plots.Limit;
using GalaSoft.MvvmLight;

namespace IVAApp
{
    public class ReportItemModel : ObservableObject
    {
        #region Public Properties

        public AbstractItem Item { get; protected set; }
        public Bundle Bundle { get; protected set; }
        public List<Tuple<Device, DeviceDetails>> Devices { get; protected set; }
        public State State { get; protected set; }
        /// <summary>
        /// LoadTraces refuses to run unless the item carries a Data asset.
        /// </summary>
        public bool HasPlotData { get { return Item.Assets.ContainsKey("Data"); } }
        #endregion

        #region Model Properties

        public const string IsPassingPropertyName = "IsPassing";

        bool m_isPassing;
        public bool IsPassing
        {
            get { return m_isPassing; }
            protected set
            {
                Set(() => IsPassing, ref m_isPassing, value);
            }
        }

        public const string HasLimitsPropertyName = "HasLimits";

        bool m_hasLimits;
        public bool HasLimits
        {
            get { return m_hasLimits; }
            protected set
            {
                Set(() => HasLimits, ref m_hasLimits, value);
            }
        }

        public const string ImageFileNamePropertyName = "ImageFileName";

        string m_imageFileName;
        public string ImageFileName
        {
            get { return m_imageFileName; }
            set
            {
                Set(() => ImageFileName, ref m_imageFileName, value);
            }
        }

        public const string ThumbnailFileNamePropertyName = "ThumbnailFileName";

        string m_thumbnailFileName;
        public string ThumbnailFileName
        {
            get { return m_thumbnailFileName; }
            set
            {
                Set(() => ThumbnailFileName, ref m_thumbnailFileName, value);
            }
        }

        public const string TagsPropertyName = "Tags";

        List<string> m_tags;
        public List<string> Tags
        {
            get { return m_tags; }
            set
            {
                // Set returns true only on a real change, so the TestPoint is written only then;
                // for other item kinds the value stays on this model alone.
                if (Set(() => Tags, ref m_tags, value))
                {
                    var item = Item as TestPoint;
                    if (item != null)
                        item.Tags = value;
                }
            }
        }

        public const string CommentPropertyName = "Comment";

        string m_comment;
        public string Comment
        {
            get { return m_comment; }
            set
            {
                // Same write-through rule as Tags: only changed values reach the TestPoint.
                if (Set(() => Comment, ref m_comment, value))
                {
                    var item = Item as TestPoint;
                    if (item != null)
                        item.Comment = value;
                }
            }
        }

        public const string TypeDescriptorPropertyName = "TypeDescriptor";

        string m_typeDescriptor = string.Empty;
        public string TypeDescriptor
        {
            get { return m_typeDescriptor; }
            set
            {
                Set(() => TypeDescriptor, ref m_typeDescriptor, value);
            }
        }
        #endregion

        #region Constructors

        public ReportItemModel(AbstractItem item, Bundle bundle)
        {
            Initialize(item, bundle);
        }
        #endregion

        #region Public Methods

        public void LoadItem(Guid itemId)
        {
            // First throws when no report item has the given ID, leaving the current item in
            // place.
            Initialize(
                Bundle.Report.Items
                    .First(item => item.ID.Equals(itemId)), Bundle);
        }
        private void Initialize(AbstractItem item, Bundle bundle)
        {
            // Every derived value is cleared first so nothing from a previous item survives when
            // LoadItem reuses the instance.
            Item = item;
            Bundle = bundle;
            Devices = null;
            State = null;
            IsPassing = false;
            HasLimits = false;
            ImageFileName = null;
            ThumbnailFileName = null;
            TypeDescriptor = string.Empty;
            if (item is Test)
            {
                var test = (Test)item;
                // Results without a Pass value are ignored, and All over none is true: results
                // true, null, false give IsPassing false and HasLimits true, while a test with
                // only null results passes and has no limits.
                IsPassing = test.Results
                    .Where(result => result.Pass != null)
                    .All(result => result.Pass.Value);
                HasLimits = test.Results
                    .Any(result => result.Pass != null);
                // One entry per device ID, in DeviceIds order, holding whatever FindDevice
                // returns.
                Devices = test.DeviceIds.Select(id => bundle.FindDevice(id)).ToList();
                State = bundle.FindState(test.StateId);
                if (item.Assets.ContainsKey("Plot"))
                    ImageFileName = Path.Combine(bundle.Root, item.Assets["Plot"]);
                if (State != null)
                    TypeDescriptor = Report.TestTypeShortName[State.TestType];
            }
            else if (item is Image)
            {
                var image = (Image)item;
                ImageFileName = Path.Combine(bundle.Root, image.FileName);
                TypeDescriptor = "Image";
            }
            else if (item is Plot)
            {
                if (item.Assets.ContainsKey("Plot"))
                    ImageFileName = Path.Combine(bundle.Root, item.Assets["Plot"]);
                TypeDescriptor = "Plot";
            }
            else
                throw new Exception(string.Format("Unsupported report item type: {0}", item.GetType()));

            // Assigning through the setters also writes these values back to the TestPoint, but
            // only where they differ from the values just cleared.
            if (item is TestPoint)
            {
                var point = (TestPoint)item;
                Tags = point.Tags;
                Comment = point.Comment;
            }
            else
            {
                Tags = null;
                Comment = null;
            }

            // The thumbnail is looked up under THUMBNAIL_DIR with the image's file name and used
            // only if that file exists; for a plot asset named a.png that is
            // Root/THUMBNAIL_DIR/a.png.
            if (ImageFileName != null)
            {
                var thumbnailFileName = Path.Combine(bundle.Root, Bundle.THUMBNAIL_DIR, Path.GetFileName(ImageFileName));
                if (File.Exists(thumbnailFileName))
                    ThumbnailFileName = thumbnailFileName;
            }
        }

        public UpgradeResult LoadTraces(ReportStateModel reportState, BasicModeModel basicMode, ChannelModel channelModel)
        {
            // Returns before touching the channel or the user state.
            if (!HasPlotData)
                return new UpgradeResult(false, new Notification[]
                {
                    new Notification(NotificationType.Error, Strings.T("Error"), Strings.T("Notification_ReportItemDoesNotContainPlotData"))
                });

            try
            {
                var plotData = Bundle.FindPlotData(Bundle.Report, Item.ID);
                if (plotData != null && plotData.Traces.Any())
                {
                    // Builds all trace models first and only then adds limits and traces to the
                    // models; xRanges and yRanges get one entry per trace model, so index i in
                    // them matches traces[i].
                    var limits = new List<Limit>();
                    var traces = new List<TraceModel>();
                    var xRanges = new List<Mirotix.Platform.Range>();
                    var yRanges = new List<Mirotix.Platform.Range>();

                    foreach (var limit in plotData.Limits)
                        limits.Add(limit);

                    foreach (var trace in plotData.Traces)
                    {
                        if (trace.Data != null)
                        {
                            // When the stored trace has no Y unit, the first format listed for its
                            // data type is used.
                            var yUnit = trace.Data.YUnit ?? TraceModel.Formats[trace.Data.Type].First();
                            var traceModel = new TraceModel(channelModel, trace.Data.Type, yUnit, reportState.GetPortByName("Port 1", true), reportState.GetPortByName("Port 2", true));

                            // Each trace gets one LimitResult for every limit stored with the
                            // plot.
                            foreach (var limit in limits)
                            {
                                var limitResult = new LimitResult(limit);
                                traceModel.LimitResults.Add(limitResult);
                            }
                            // The range is converted to kHz only when the X unit is a frequency
                            // unit; otherwise Range_kHz keeps its default.
                            if (Frequency.Units.Contains(trace.Data.XUnit))
                                traceModel.Range_kHz = Unit.kHz.Convert(trace.Data.Range, trace.Data.XUnit);
                            // Uses State, which is only set for Test items; without it the power
                            // setpoints keep their defaults.
                            if (State != null)
                            {
                                traceModel.PowerSetpoint1_dBm = State.P1SP_dBm;
                                traceModel.PowerSetpoint2_dBm = State.P2SP_dBm;
                            }
                            traceModel.ProcessedData = trace.Data;

                            foreach (var marker in MarkerModelExtensions.Wrap(trace.Markers))
                            {
                                traceModel.AddMarker(marker);
                                marker.XValue = marker.X;
                            }
                            // Setting false and then true produces a change to true even when the
                            // flag was already true.
                            traceModel.IsLimitsVisible = false;
                            traceModel.IsLimitsVisible = true;

                            xRanges.Add(trace.ZoomX);
                            yRanges.Add(trace.ZoomY);

                            // For RTF multimetry plots, only the last plot in a given domain is visible.
                            if (State != null && State.TestType == TestType.RTF)
                            {
                                // With three RTF traces of the same data type, only the third is
                                // visible; traces of other types are judged separately.
                                var plotsInDomain = plotData.Traces.Where(x => x.Data != null && x.Data.Type == trace.Data.Type);
                                traceModel.IsVisible = plotsInDomain.Last() == trace;
                            }

                            traces.Add(traceModel);
                        }
                    }

                    // Limits go to the user state only after every trace model was built, so a
                    // failure while building adds none of them.
                    foreach (var limit in limits)
                        basicMode.UserState.AddLimit(limit);

                    for (var i = 0; i < traces.Count; i++)
                    {
                        var traceModel = traces[i];

                        // Zoom is applied after the trace joins the channel, on the plot the trace
                        // model then reports; an empty range or a missing axis leaves the zoom as
                        // it is.
                        channelModel.AddTrace(traceModel);

                        if (!Mirotix.Platform.Range.IsNullOrEmpty(xRanges[i]))
                        {
                            var xAxis = traceModel.Plot.GetAxisOrDefault(traceModel.XAxis.ToString(), null);
                            if (xAxis != null)
                                xAxis.Zoom(xRanges[i].Start, xRanges[i].End);
                        }
                        if (!Mirotix.Platform.Range.IsNullOrEmpty(yRanges[i]))
                        {
                            var yAxis = traceModel.Plot.GetAxisOrDefault(traceModel.YAxisKey.ToString(), null);
                            if (yAxis != null)
                                yAxis.Zoom(yRanges[i].Start, yRanges[i].End);
                        }
                    }

                    return new UpgradeResult(true);
                }

                // Reached when no plot data is found or it holds no traces.
                return new UpgradeResult(false, new[]
                    {
                        new Notification(NotificationType.Error, Strings.T("Error"), Strings.T("Notification_FailedToLoadPlotData"), Strings.T("Notification_DataIsMissing"))
                    });
            }
            catch (Exception e)
            {
                // Any exception becomes a failed result with the exception text as detail; traces
                // already added to the channel stay there.
                return new UpgradeResult(false, new[]
                {
                    new Notification(NotificationType.Error, Strings.T("Error"), Strings.T("Notification_FailedToLoadPlotData"), e.ToString())
                });
            }
        }

        public void UpdatePlot(OxyPlot.PlotModel plotModel, PlotData plotData)
        {
            var plots = new List<OxyPlot.PlotModel> { plotModel };
            // Item.Assets is read only after UpdateAssets, so the paths below follow what that
            // call stored.
            Bundle.UpdateAssets(Bundle.Report, Item.ID, plots, plotData);

            if (Item.Assets.ContainsKey("Plot"))
            {
                // A missing thumbnail file leaves ThumbnailFileName with its previous value.
                ImageFileName = Path.Combine(Bundle.Root, Item.Assets["Plot"]);
                var thumbnailFileName = Path.Combine(Bundle.Root, Bundle.THUMBNAIL_DIR, Path.GetFileName(ImageFileName));
                if (File.Exists(thumbnailFileName))
                    ThumbnailFileName = thumbnailFileName;
            }
            else
            {
                ImageFileName = null;
                ThumbnailFileName = null;
            }
            // Persists the bundle after the asset update, whatever path branch was taken.
            Bundle.Serialize();
        }
        #endregion
    }
}
