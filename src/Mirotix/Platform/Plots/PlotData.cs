/*
 * Converts plot traces to and from a grouped CSV text through CsvUtils. ToCsv writes an unnamed
 * header group first (content name and format version), then one "Trace" group per trace, holding
 * properties, optional marker and power-measurement tables, and a two-column data table. FromCsv
 * reads the header from the first group, rejects unknown content or versions, and rebuilds each
 * trace from the groups named "Trace". The tag and column constants below are the contract between
 * the two directions, so a change on one side must be made on the other. Main runs a round trip on
 * random data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Mirotix.Platform.Csv;
using Mirotix.Platform.Units;

namespace Mirotix.Platform.Plots
{
    /// <summary>
    /// Owns the traces and limits shown on one plot; ToCsv and FromCsv carry only Traces, so Limits
    /// never reach the CSV text.
    /// </summary>
    public class PlotData
    {
        public readonly List<Trace> Traces;
        public readonly List<Limit> Limits;

        public PlotData()
        {
            this.Traces = new List<Trace>();
            this.Limits = new List<Limit>();
        }

        #region CSV I/O

        /// <summary>
        /// Header group properties; FromCsv looks for both in the first group and refuses the file
        /// if either is missing or wrong.
        /// </summary>
        private const string CONTENT_TYPE = "PlotData";
        private const double CURRENT_VERSION = 1.0;
        private const string TAG_CONTENT = "Content";
        private const string TAG_VERSION = "Version";

        /// <summary>
        /// Property and table names inside each "Trace" group, looked up by exact name when
        /// reading.
        /// </summary>
        private const string TAG_TRACE = "Trace";
        private const string TAG_TYPE = "Type";
        private const string TAG_XUNIT = "XUnit";
        private const string TAG_YUNIT = "YUnit";
        private const string TAG_P1_DBM = "P1_dBm";
        private const string TAG_P2_DBM = "P2_dBm";
        private const string TAG_ZOOMX = "ZoomX";
        private const string TAG_ZOOMY = "ZoomY";
        private const string TAG_MARKERS = "Markers";
        private const string TAG_IF_BANDWIDTH_KHZ = "IFBandwidth_kHz";
        private const string TAG_HP_BANDWIDTH_KHZ = "HPBandwidth_kHz";
        private const string TAG_POWER_MEASUREMENTS = "PowerMeasurements";
        private const string TAG_DATA = "Data";

        /// <summary>
        /// Headers of the marker and power-measurement tables, read back by name through
        /// CsvTable.GetValue; the data table uses unit categories as headers and is read by
        /// position instead.
        /// </summary>
        private const string COLUMN_ID = "Id";
        private const string COLUMN_TYPE = "Type";
        private const string COLUMN_X = "X";
        private const string COLUMN_Y = "Y";
        private const string COLUMN_REF = "Ref";
        private const string COLUMN_RANGE = "Range";

        public string ToCsv()
        {
            List<CsvGroup> groups = new List<CsvGroup>();

            // The header carries no Name and must stay the first group, because FromCsv reads
            // root[0] as the header.
            CsvGroup header = new CsvGroup();
            header.Items.Add(new CsvProperty() { Name = TAG_CONTENT, Value = CONTENT_TYPE });
            // FromCsv parses this number and rejects any file whose version is above
            // CURRENT_VERSION.
            header.Items.Add(new CsvProperty() { Name = TAG_VERSION, Value = CURRENT_VERSION.ToString() });
            groups.Add(header);

            foreach (Trace trace in this.Traces)
            {
                // Only real Y values are written, so a trace without a Y unit stops the whole call
                // with an exception and no partial text is returned.
                if (!trace.Data.Scalar)
                    throw new InvalidOperationException("Plot data cannot be complex");

                CsvGroup traceGroup = new CsvGroup() { Name = TAG_TRACE };

                // FromCsv strips all whitespace from this value before Enum.Parse, and trims the
                // two unit values.
                traceGroup.Items.Add(new CsvProperty() { Name = TAG_TYPE, Value = trace.Data.Type.ToString() });
                traceGroup.Items.Add(new CsvProperty() { Name = TAG_XUNIT, Value = trace.Data.XUnit.ToString() });
                traceGroup.Items.Add(new CsvProperty() { Name = TAG_YUNIT, Value = trace.Data.YUnit.ToString() });
                // P1 and P2 go out as a pair when either is set; the unset one is written as an
                // empty string, which FromCsv reads back as null.
                if (trace.Data.P1_dBm != null || trace.Data.P2_dBm != null)
                {
                    traceGroup.Items.Add(new CsvProperty() { Name = TAG_P1_DBM, Value = trace.Data.P1_dBm != null ? ((double)trace.Data.P1_dBm).ToString(System.Globalization.CultureInfo.InvariantCulture) : "" });
                    traceGroup.Items.Add(new CsvProperty() { Name = TAG_P2_DBM, Value = trace.Data.P2_dBm != null ? ((double)trace.Data.P2_dBm).ToString(System.Globalization.CultureInfo.InvariantCulture) : "" });
                }
                // Bandwidths are left out when null and use the invariant culture, so 1.5 is
                // written "1.5" and not "1,5" on any machine locale.
                if (trace.Data.IFBandwidth_kHz != null)
                {
                    traceGroup.Items.Add(new CsvProperty() { Name = TAG_IF_BANDWIDTH_KHZ, Value = ((double)trace.Data.IFBandwidth_kHz).ToString(System.Globalization.CultureInfo.InvariantCulture) });
                }
                if (trace.Data.HPBandwidth_kHz != null)
                {
                    traceGroup.Items.Add(new CsvProperty() { Name = TAG_HP_BANDWIDTH_KHZ, Value = ((double)trace.Data.HPBandwidth_kHz).ToString(System.Globalization.CultureInfo.InvariantCulture) });
                }
                // Zoom ranges are written as "start:end", for example 10 and 250.5 become
                // "10:250.5", and are omitted when Range.IsNullOrEmpty holds.
                if (!Range.IsNullOrEmpty(trace.ZoomX))
                {
                    traceGroup.Items.Add(new CsvProperty()
                    {
                        Name = TAG_ZOOMX,
                        Value = string.Format("{0}:{1}", trace.ZoomX.Start.ToString(System.Globalization.CultureInfo.InvariantCulture), trace.ZoomX.End.ToString(System.Globalization.CultureInfo.InvariantCulture))
                    });
                }
                if (!Range.IsNullOrEmpty(trace.ZoomY))
                {
                    traceGroup.Items.Add(new CsvProperty()
                    {
                        Name = TAG_ZOOMY,
                        Value = string.Format("{0}:{1}", trace.ZoomY.Start.ToString(System.Globalization.CultureInfo.InvariantCulture), trace.ZoomY.End.ToString(System.Globalization.CultureInfo.InvariantCulture))
                    });
                }
                // References between markers are stored as the referenced marker's Id in the Ref
                // column, or an empty string when there is none; FromCsv turns the Ids back into
                // objects.
                if (trace.Markers.Count > 0)
                {
                    CsvTable markersTable = new CsvTable() { Name = TAG_MARKERS };
                    markersTable.Columns.Add(COLUMN_ID);
                    markersTable.Columns.Add(COLUMN_TYPE);
                    markersTable.Columns.Add(COLUMN_X);
                    markersTable.Columns.Add(COLUMN_Y);
                    markersTable.Columns.Add(COLUMN_REF);
                    foreach (Marker m in trace.Markers)
                        markersTable.Data.Add(new[] { m.Id, m.Type.ToString(), m.X.ToString(System.Globalization.CultureInfo.InvariantCulture), m.Y.ToString(System.Globalization.CultureInfo.InvariantCulture), m.Reference == null ? "" : m.Reference.Id });
                    traceGroup.Items.Add(markersTable);
                }
                // Each range is written as "start:end" in kHz; FromCsv splits on the colon to
                // rebuild it.
                if (trace.PowerMeasurements.Count > 0)
                {
                    CsvTable pmTable = new CsvTable() { Name = TAG_POWER_MEASUREMENTS };
                    pmTable.Columns.Add(COLUMN_ID);
                    pmTable.Columns.Add(COLUMN_TYPE);
                    pmTable.Columns.Add(COLUMN_RANGE);
                    foreach (PowerMeasurement pm in trace.PowerMeasurements)
                        pmTable.Data.Add(new[] { pm.Id, pm.Type.ToString(), string.Format("{0}:{1}", pm.Range_kHz.Start.ToString(System.Globalization.CultureInfo.InvariantCulture), pm.Range_kHz.End.ToString(System.Globalization.CultureInfo.InvariantCulture)) });
                    traceGroup.Items.Add(pmTable);
                }

                // Column headers are the category names of the X and Y units; FromCsv ignores
                // these headers and reads columns 0 and 1.
                CsvTable dataTable = new CsvTable() { Name = TAG_DATA };
                dataTable.Columns.Add(trace.Data.XUnit.GetCategory());
                dataTable.Columns.Add(trace.Data.YUnit.GetCategory());
                // Points come out in ascending X order because Points is a SortedList; only the
                // real part is written, which the Scalar check above allows.
                foreach (var pt in trace.Data.Points)
                {
                    dataTable.Data.Add(new[] { pt.Key.ToString(System.Globalization.CultureInfo.InvariantCulture), pt.Value.Real.ToString(System.Globalization.CultureInfo.InvariantCulture) });
                }
                traceGroup.Items.Add(dataTable);

                groups.Add(traceGroup);
            }
            return CsvUtils.Serialize(groups);
        }


        public static PlotData FromCsv(string csv)
        {
            List<CsvGroup> root = CsvUtils.Deserialize(csv);

            // root[0] requires at least one group; a matching item that is a table rather than a
            // property gives null through "as" and counts as missing.
            var contentTag = root[0].Items.Find(i => i.Name == TAG_CONTENT) as CsvProperty;
            if (contentTag == null)
                throw new InvalidOperationException("Content property missing");
            if (contentTag.Value != CONTENT_TYPE)
                throw new InvalidOperationException(string.Format("Invalid file contents \"{0}\". Only \"{1}\" format is supported", contentTag.Value ?? "", CONTENT_TYPE));

            var versionTag = root[0].Items.Find(i => i.Name == TAG_VERSION) as CsvProperty;
            double version = 0.0;
            if (versionTag == null || !double.TryParse(versionTag.Value, out version))
                throw new InvalidOperationException("Version property missing or corrupt");
            // Newer versions are refused here; older ones pass this check but then fall through to
            // the else branch below, since only exactly 1.0 is read, so "0.9" ends as "Unknown
            // plot data version".
            if (version > CURRENT_VERSION)
                throw new InvalidOperationException("Newer plot data format version found. Software upgrade required.");

            PlotData pd = new PlotData();

            if (version == 1.0)
            {
                // Groups not named "Trace", including the header, are skipped.
                foreach (CsvGroup g in root.Where(g => g.Name == TAG_TRACE))
                {
                    if (g.Name != TAG_TRACE) continue;

                    var typeTag = g.Items.Find(i => i.Name == TAG_TYPE) as CsvProperty;
                    // Removing all whitespace lets a spaced form such as "Return Loss" parse as
                    // ReturnLoss; a trace group without Type, XUnit or YUnit fails with a
                    // NullReferenceException on .Value.
                    var measType = (MeasurementType)Enum.Parse(typeof(MeasurementType), Regex.Replace(typeTag.Value, @"\s+", ""));

                    var xunitTag = g.Items.Find(i => i.Name == TAG_XUNIT) as CsvProperty;
                    var yunitTag = g.Items.Find(i => i.Name == TAG_YUNIT) as CsvProperty;
                    Unit xUnit = (Unit)Enum.Parse(typeof(Unit), xunitTag.Value.Trim());
                    Unit yUnit = (Unit)Enum.Parse(typeof(Unit), yunitTag.Value.Trim());

                    var p1 = g.Items.Find(i => i.Name == TAG_P1_DBM) as CsvProperty;
                    var p2 = g.Items.Find(i => i.Name == TAG_P2_DBM) as CsvProperty;
                    // Absent or blank values stay null, mirroring the empty string ToCsv writes
                    // for an unset member of the P1/P2 pair.
                    double? p1_dBm = null, p2_dBm = null;
                    if (p1 != null && !string.IsNullOrWhiteSpace(p1.Value))
                        p1_dBm = Convert.ToDouble(p1.Value, System.Globalization.CultureInfo.InvariantCulture);
                    if (p2 != null && !string.IsNullOrWhiteSpace(p2.Value))
                        p2_dBm = Convert.ToDouble(p2.Value, System.Globalization.CultureInfo.InvariantCulture);

                    var ifbw = g.Items.Find(i => i.Name == TAG_IF_BANDWIDTH_KHZ) as CsvProperty;
                    double? ifbw_kHz = null;
                    if (ifbw != null && !string.IsNullOrWhiteSpace(ifbw.Value))
                        ifbw_kHz = Convert.ToDouble(ifbw.Value, System.Globalization.CultureInfo.InvariantCulture);

                    var hpbw = g.Items.Find(i => i.Name == TAG_HP_BANDWIDTH_KHZ) as CsvProperty;
                    double? hpbw_kHz = null;
                    if (hpbw != null && !string.IsNullOrWhiteSpace(hpbw.Value))
                        hpbw_kHz = Convert.ToDouble(hpbw.Value, System.Globalization.CultureInfo.InvariantCulture);

                    // A zoom value that Range.Parse cannot read is dropped and the trace still
                    // loads with that zoom left null.
                    Range zoomX = null, zoomY = null;
                    var zoomXtag = g.Items.Find(i => i.Name == TAG_ZOOMX) as CsvProperty;
                    var zoomYtag = g.Items.Find(i => i.Name == TAG_ZOOMY) as CsvProperty;
                    if (zoomXtag?.Value != null)
                    {
                        try { zoomX = Range.Parse(zoomXtag.Value); }
                        catch { }
                    }
                    if (zoomYtag?.Value != null)
                    {
                        try { zoomY = Range.Parse(zoomYtag.Value); }
                        catch { }
                    }

                    // Markers are rebuilt in two passes: the first creates every marker and
                    // collects its Ref text in refs at the same index, the second resolves
                    // references, so a marker may point to one that appears later in the table.
                    List<Marker> markers = new List<Marker>();
                    List<string> refs = new List<string>();
                    CsvTable markersData = g.Items.Find(i => i.Name == TAG_MARKERS) as CsvTable;
                    if (markersData != null)
                    {
                        for (int m = 0; m < markersData.Data.Count; m++)
                        {
                            markers.Add(new Marker(markersData.GetValue(m, COLUMN_ID))
                            {
                                Type = (MarkerType)Enum.Parse(typeof(MarkerType), markersData.GetValue(m, COLUMN_TYPE)),
                                X = Convert.ToDouble(markersData.GetValue(m, COLUMN_X), System.Globalization.CultureInfo.InvariantCulture),
                                Y = Convert.ToDouble(markersData.GetValue(m, COLUMN_Y), System.Globalization.CultureInfo.InvariantCulture),
                            });
                            refs.Add(markersData.GetValue(m, COLUMN_REF));
                        }
                        for (int i = 0; i < markers.Count; i++)
                        {
                            if (!string.IsNullOrWhiteSpace(refs[i]))
                            {
                                // Matching is by Id and the first marker with that Id wins when
                                // Ids repeat; a non-blank Ref naming no marker aborts the load.
                                markers[i].Reference = markers.Find(m => m.Id == refs[i]);
                                if (markers[i].Reference == null)
                                    throw new InvalidOperationException("Cannot find marker reference");
                            }
                        }
                    }

                    List<PowerMeasurement> pms = new List<PowerMeasurement>();
                    CsvTable pmsData = g.Items.Find(i => i.Name == TAG_POWER_MEASUREMENTS) as CsvTable;
                    if (pmsData != null)
                    {
                        for (int m = 0; m < pmsData.Data.Count; m++)
                        {
                            string id = pmsData.GetValue(m, COLUMN_ID);
                            PowerMeasurementType type = (PowerMeasurementType)Enum.Parse(typeof(PowerMeasurementType), pmsData.GetValue(m, COLUMN_TYPE));
                            Range range = null;
                            // Fewer than two parts or an unparsable number leaves range null, yet
                            // the measurement is still added; parts after the second are ignored,
                            // so "1:2:3" gives 1 to 2.
                            var xy = pmsData.GetValue(m, COLUMN_RANGE)?.Split(':');
                            if (xy != null && xy.Length > 1)
                            {
                                try { range = new Range(double.Parse(xy[0], System.Globalization.CultureInfo.InvariantCulture), double.Parse(xy[1], System.Globalization.CultureInfo.InvariantCulture)); }
                                catch { }
                            }
                        
                            pms.Add(new PowerMeasurement(id, range)
                            {
                                Type = type
                            });
                        }
                    }

                    TraceData data = null;
                    CsvTable traceData = g.Items.Find(i => i.Name == TAG_DATA) as CsvTable;
                    // SortedList.Add throws on a repeated X, so a data table with the same X twice
                    // fails to load; a missing data table yields a trace with no points.
                    SortedList<double, ComplexNumber> points = new SortedList<double, ComplexNumber>();
                    if (traceData != null)
                    {
                        for (int d = 0; d < traceData.Data.Count; d++)
                        {
                            double f = Convert.ToDouble(traceData.Data[d][0], System.Globalization.CultureInfo.InvariantCulture);
                            double r = Convert.ToDouble(traceData.Data[d][1], System.Globalization.CultureInfo.InvariantCulture);
                            // Each value becomes a complex number with zero imaginary part,
                            // matching the real-only data ToCsv writes.
                            points.Add(f, new ComplexNumber(r, 0));
                        }
                    }
                    // Time is set to 0 and both sweep flags to true; yUnit comes from the file and
                    // is non-null, so the rebuilt data is Scalar.
                    data = new TraceData(0, measType, xUnit, yUnit, points, true, true, p1_dBm, p2_dBm, ifbw_kHz, hpbw_kHz);

                    // The Trace constructor copies the marker and measurement lists into its own.
                    pd.Traces.Add(new Trace(data, markers, pms) { ZoomX = zoomX, ZoomY = zoomY });
                }
            }
            else
            {
                throw new InvalidOperationException("Unknown plot data version");
            }
            return pd;
        }

        /// <summary>
        /// Round-trip check: builds one return-loss trace with six markers (M2 referencing M1),
        /// three random points and zooms spanning those points, serializes it, parses it back, and
        /// walks the matching traces and markers of both copies side by side.
        /// </summary>
        public static void Main(string[] args)
        {
            Random random = new Random();
            MeasurementType measType = MeasurementType.ReturnLoss;
            Unit xUnit = Unit.MHz;
            Unit yUnit = Unit.dB;
            List<Marker> markers = new List<Marker>()
            {
                new Marker("M1") { Type = MarkerType.Value, X = GetRandomFrequency_MHz(random), Y = GetRandomLoss_dB(random).Real },
                new Marker("M2") { Type = MarkerType.Max, X = GetRandomFrequency_MHz(random), Y = GetRandomLoss_dB(random).Real },
                new Marker("M3") { Type = MarkerType.Min, X = GetRandomFrequency_MHz(random), Y = GetRandomLoss_dB(random).Real },
                new Marker("M4") { Type = MarkerType.LocalMax, X = GetRandomFrequency_MHz(random), Y = GetRandomLoss_dB(random).Real },
                new Marker("M5") { Type = MarkerType.LocalMin, X = GetRandomFrequency_MHz(random), Y = GetRandomLoss_dB(random).Real },
                new Marker("M6") { Type = MarkerType.Absolute, X = GetRandomFrequency_MHz(random), Y = GetRandomLoss_dB(random).Real }
            };
            markers[1].Reference = markers[0];
            SortedList<double, ComplexNumber> points = new SortedList<double, ComplexNumber>();
            Range xRange = new Range();
            Range yRange = new Range();
            for (int i = 0; i < 3; i++)
            {
                double f = GetRandomFrequency_MHz(random);
                ComplexNumber l = GetRandomLoss_dB(random);
                // The indexer replaces a value if the same random frequency comes up twice, where
                // Add would throw.
                points[f] = l;
                xRange.Start = Math.Min(xRange.Start, f);
                xRange.End = Math.Max(xRange.End, f);
                yRange.Start = Math.Min(yRange.Start, l.Real);
                yRange.End = Math.Max(yRange.End, l.Real);
            }
            PlotData pd = new PlotData();
            TraceData data = new TraceData(0, measType, xUnit, yUnit, points, true, true, p1_dBm: GetRandomPower_dBm(random), p2_dBm: GetRandomPower_dBm(random));
            // With null power measurements the Trace gets an empty list, so no PowerMeasurements
            // table is written.
            pd.Traces.Add(new Trace(data, markers, null) { ZoomX = xRange, ZoomY = yRange });

            string data_csv = pd.ToCsv();
            PlotData pd2 = PlotData.FromCsv(data_csv);

            for (int i = 0; i < pd.Traces.Count; i++)
            {
                Trace t1 = pd.Traces[i];
                Trace t2 = pd2.Traces[i];

                TraceData d1 = t1.Data;
                TraceData d2 = t2.Data;

                for (int p = 0; p < d1.Points.Count; p++)
                {
                }
                List<Marker> m1 = pd.Traces[i].Markers;
                List<Marker> m2 = pd2.Traces[i].Markers;
                for (int m = 0; m < m1.Count; m++)
                {
                    Marker mrk1 = m1[m];
                    Marker mrk2 = m2[m];
                }
            }
        }

        /// <summary>
        /// NextDouble lies in [0, 1), giving a frequency in [0, 1000) MHz rounded to six decimals;
        /// without a Random a new one is made on every call.
        /// </summary>
        private static double GetRandomFrequency_MHz(Random random = null)
        {
            return Math.Round((random ?? new Random()).NextDouble() * 1000, 6);
        }

        /// <summary>
        /// Scaling [0, 1) by -40 gives a loss in (-40, 0] dB, stored as a real-only complex number.
        /// </summary>
        private static ComplexNumber GetRandomLoss_dB(Random random = null)
        {
            return new ComplexNumber(Math.Round((random ?? new Random()).NextDouble() * -40, 6), 0);
        }

        /// <summary>
        /// Gives a power in [20, 43) dBm, rounded to six decimals.
        /// </summary>
        private static double GetRandomPower_dBm(Random random = null)
        {
            return Math.Round((random ?? new Random()).NextDouble() * 23 + 20, 6);
        }
        #endregion
    }
}
