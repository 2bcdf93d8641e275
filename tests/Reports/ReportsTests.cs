/*
 * Exercises the report code end to end: saving and reopening bundles, writing site and production
 * PDFs, upgrading version-1 bundles and legacy .rpt files, parsing exported CSVs, and refusing zip
 * entries that climb out of their folder. ReportTest gives each test its own temporary folder and
 * builds the shared fixtures there: a bundle holding one result of each kind plus a photo, and a
 * legacy XML report. PDFs are checked by re-encoding each expected text as the glyph codes the
 * embedded fonts use, then searching the raw content streams for those bytes. Some tests switch
 * CurrentCulture and always restore it in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using ICSharpCode.SharpZipLib.Zip;
using iTextSharp.text.pdf;
using Mirotix.Platform;
using Mirotix.Platform.Plots;
using Mirotix.Platform.Units;
using Mirotix.Shared;
using Mirotix.Shared.Report;
using Mirotix.Shared.Report.Version2;
using Mirotix.Shared.Report.Version2.PDF;
using OxyPlot;
using Xunit;
using Image = Mirotix.Shared.Report.Version2.Image;
using Limit = Mirotix.Shared.Report.Version2.Limit;
using MT = Mirotix.Platform.MeasurementType;
using Orig = Mirotix.Shared.Report.Original;
using V1 = Mirotix.Shared.Report.Version1;

namespace IVAApp.Tests.Reports
{
    /// <summary>A temporary folder per test, and the test data made in it.</summary>
    public abstract class ReportTest : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets a fresh GUID-named folder,
        /// and Dispose deletes it with everything in it.
        /// </summary>
        protected readonly string Dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "reports-" + Guid.NewGuid())).FullName;
        /// <summary>
        /// A fixed UTC time keeps the expected dates stable; the stored-date test compares a parsed
        /// attribute against this same value.
        /// </summary>
        protected static readonly DateTime Now = new DateTime(2024, 5, 6, 7, 8, 0, DateTimeKind.Utc);
        /// <summary>
        /// Passed as the culture to the PDF writers, so numbers print with a decimal point, as in
        /// "-18.76 dB".
        /// </summary>
        protected static readonly System.Globalization.CultureInfo GB = new System.Globalization.CultureInfo("en-GB");
        protected static readonly List<string> Tags = new List<string> { "Sector1" };

        /// <summary>
        /// Deletes the folder recursively, including every bundle, zip and PDF the test left in it.
        /// </summary>
        public void Dispose() { Directory.Delete(this.Dir, true); }

        /// <summary>
        /// Gives a path inside this test's folder.
        /// </summary>
        protected string P(string name) { return Path.Combine(this.Dir, name); }

        /// <summary>A saved bundle of a return-loss (with a limit), DTF, cable-loss, Rx and Tx result and a photo.</summary>
        protected Bundle Recorded(string name)
        {
            // Items are added in this order, so in the report RL is item 0, DTF 1, cable loss 2,
            // Rx 3, Tx 4 and the photo 5; BundleTests indexes them that way.
            var b = new Bundle(P(name));
            var r = b.Report;
            r.Site = "Site Alpha";
            var plot = new PlotModel();
            // The band is in kHz, while the trace keys below are in MHz.
            var band = new Mirotix.Platform.Range(700000, 800000);
            var data = new PlotData();
            data.Traces.Add(new Mirotix.Platform.Plots.Trace(new TraceData(0, MT.ReturnLoss, Unit.MHz, Unit.dB,
                new SortedList<double, ComplexNumber> { { 700, new ComplexNumber(-20, 0) }, { 800, new ComplexNumber(-25, 0) } }, true, true)));
            // The limit's reference of -15 is read back through the RL test's state after a zip
            // round trip.
            var limit = new Limit(Mirotix.Shared.Report.Version2.LimitType.Maximum, Unit.dB, "LTE800", band) { Reference = -15 };
            // The RL maximum of -18.76 dB at 720000 and the LTE800 pass result reappear as text in
            // the site PDF.
            b.AddRlResult(r, "SN-1", "iVA", "1.0", null, Now, 2, new List<PlotModel> { plot }, data, null, null, Now, null, Tags, null,
                new List<Tuple<Limit, TestResult>> { Tuple.Create(limit, new TestResult(Unit.dB) { Maximum = new PointD(720000, -18.76), Pass = true }) });
            b.AddDtfResult(r, "SN-1", "iVA", "1.0", null, Now, band, 2, 50, 0.87, "Hann", null, plot, data, null, null, Now, null, Tags, null, new PointD(23, -15.5), Unit.dB);
            b.AddCableLossResult(r, "SN-1", "iVA", "1.0", null, Now, band, 2, plot, data, null, null, Now, null, Tags, null, new PointD(780000, -2.61), Unit.dB);
            b.AddRxResult(r, "SN-1", "iVA", "1.0", null, Now, band, 2, plot, data, null, null, Now, null, Tags, null, new PointD(795000, -98.7), Unit.dBm);
            // The Tx result names a second instrument, SN-2, which is read back as the test's
            // second device id.
            b.AddTxResult(r, "SN-1", "iVA", "1.0", null, Now, "SN-2", "iVA", "1.0", null, null, band, 2, plot, data, null, null, Now, null, Tags, null, new PointD(750000, -31.5), Unit.dB);
            // The photo is the empty plot rendered at 40 by 30, written outside the bundle before
            // AddImage is given its path.
            File.WriteAllBytes(P("photo.png"), Bundle.CreatePlot(new List<PlotModel> { plot }, 40, 30));
            b.AddImage(r, P("photo.png"), true, null, Now, "photo comment", Tags);
            // Serialize runs last, so the folder holds every added item before a test zips it or
            // renders it.
            b.Serialize();
            return b;
        }

        /// <summary>A legacy XML .rpt of two PIM results, the second failing.</summary>
        protected string LegacyRpt()
        {
            var model = new Orig.ReportModel { SerialNumber = "SN-OLD", InstrumentName = "iQA", SoftwareVersion = "2.0", CalibrationDueDate = "01 June 2025", Site = "Old Site" };
            // The first result passes with readings -121.5 and -119.5 and lists the test point
            // "pt1"; both reappear in the legacy PDF.
            model.AddResult(null, -110, 935000, 960000, 910000, 3, new List<string> { "pt1" }, Now, 43, 43, 43.1, 42.9, null, null, -121.5, -119.5, true, null, true, true);
            // The second result fails with -105.25 and -104; the production report shows -104 dBm
            // and FAIL from it.
            model.AddResult(null, -110, 935000, 960000, 910000, 3, Tags, Now, 43, 43, 43, 43, null, null, -105.25, -104, false, null, true, true);
            model.Write(P("old.rpt"));
            return P("old.rpt");
        }

        /// <summary>The fonts are embedded as Identity-H: looks for each text as encoded by the fonts' ToUnicode maps.</summary>
        protected static void AssertPdfHolds(string pdf, params string[] texts)
        {
            // Every non-image stream is decoded as Latin-1 so that each byte becomes exactly one
            // char, letting byte sequences be searched as strings.
            var reader = new PdfReader(pdf);
            var streams = string.Concat(Enumerable.Range(1, reader.XrefSize - 1).Select(reader.GetPdfObject).OfType<PrStream>()
                .Where(s => !PdfName.Image.Equals(s.Get(PdfName.Subtype))).Select(s => Encoding.Latin1.GetString(PdfReader.GetStreamBytes(s))));
            var glyphs = new Dictionary<char, int>();
            // Each ToUnicode entry whose range starts and ends on the same code maps one glyph
            // code to one Unicode char; the map is inverted here, char to glyph.
            foreach (Match m in Regex.Matches(streams, "<(\\w{4})> *<\\1> *<(\\w{4})>")) glyphs[(char)Convert.ToInt32(m.Groups[2].Value, 16)] = Convert.ToInt32(m.Groups[1].Value, 16);
            foreach (var text in texts)
            {
                // Each char becomes its two-byte big-endian glyph code; a char with no glyph
                // becomes 0xFFFF, which makes the search fail and names the missing text.
                var codes = text.SelectMany(c => glyphs.TryGetValue(c, out var g) ? new[] { (byte)(g >> 8), (byte)g } : new byte[] { 255, 255 }).ToArray();
                // EscapeString escapes the bytes as a PDF string literal; the slice drops its
                // first and last char, the enclosing parentheses, leaving the bytes as they sit
                // inside a text operator.
                Assert.True(streams.Contains(Encoding.Latin1.GetString(PdfContentByte.EscapeString(codes))[1..^1]), "the PDF lacks \"" + text + "\"");
            }
        }
    }

    /// <summary>
    /// Round trips a bundle through a zip file and a fresh Bundle.
    /// </summary>
    public class BundleTests : ReportTest
    {
        /// <summary>
        /// Reopening must give the same items with the same ids and types, and every result, limit,
        /// trace, device and image file must come back.
        /// </summary>
        [Fact]
        public async Task SavesAndOpensBackEveryKindOfResult()
        {
            var saved = Recorded("saved");
            saved.Zip(P("saved.zip"));
            var b = new Bundle(P("opened"));
            // No upgrade answer is given for a zip written by the current Bundle.
            await b.OpenAsync(P("saved.zip"), null);

            // Ids and runtime types are compared as an ordered sequence, so item order is also
            // checked.
            Assert.Equal(saved.Report.Items.Select(i => (i.ID, i.GetType())), b.Report.Items.Select(i => (i.ID, i.GetType())));
            Assert.Equal("Site Alpha", b.Report.Site);
            var rl = (Test)b.Report.Items[0];
            Assert.Equal(new PointD(720000, -18.76), rl.Results[0].Maximum);
            Assert.Equal(-15, b.FindState(rl.StateId).Limits.Single().Reference);
            // Trace keys stay in MHz here: the point at 800 keeps its real part of -25.
            Assert.Equal(-25, b.FindPlotData(b.Report, rl.ID).Traces[0].Data.Points[800].Real);
            // Item 4 is the Tx test; its second device id resolves to the second instrument, SN-2.
            Assert.Equal("SN-2", b.FindDevice(((Test)b.Report.Items[4]).DeviceIds[1]).Item1.SerialNumber);
            var image = ((Image)b.Report.Items[5]).FileName;
            // The image must exist both in the bundle root and under the thumbnail folder.
            Assert.True(File.Exists(Path.Combine(b.Root, image)) && File.Exists(Path.Combine(b.Root, Bundle.THUMBNAIL_DIR, image)));
        }
    }

    /// <summary>
    /// Writes PDFs from bundles and checks that the expected text is in them.
    /// </summary>
    public class PdfReportTests : ReportTest
    {
        /// <summary>
        /// Every section title and every peak value from Recorded must appear; "23 m" is the DTF
        /// peak X of 23 in the metre unit passed.
        /// </summary>
        [Fact]
        public void SiteTestReportHoldsTheTestsNamesAndValues()
        {
            Recorded("b").GenerateSiteTestReport(0, P("site.pdf"), Orientation.Portrait, GB, "Europe/London", 2, null, Unit.s, Unit.MHz, Unit.m);
            AssertPdfHolds(P("site.pdf"), "Site Alpha", "RETURN LOSS", "DISTANCE TO FAULT", "CABLE LOSS", "SPECTRUM MONITOR", "TRANSMISSION",
                "-18.76 dB", "LTE800", "PASS", "23 m", "-15.5 dB", "-2.61 dB", "-98.7 dBm", "-31.5 dB", "SN-2", "photo comment");
        }

        [Fact]
        public async Task ProductionTestReportSumsUpAnOpenedLegacyReport()
        {
            var b = new Bundle(P("b"));
            // The legacy .rpt is converted on open because the callback accepts.
            await b.OpenAsync(LegacyRpt(), () => Task.FromResult(true));
            // Set after opening, so the values printed come from the converted report.
            b.Report.TestName = "PT-1";
            b.Report.Contractor = "Stamp Co";
            using (var stream = File.Create(P("production.pdf")))
            {
                new ProductionTestReport(b, b.Report, Orientation.Portrait, GB, "Europe/London", 2, null, Unit.s, Unit.MHz, Unit.m).Write(stream);
            }
            // Frequencies in kHz print as MHz, for example 935000 as "935 MHz"; the -104 peak and
            // FAIL come from the failing second result.
            AssertPdfHolds(P("production.pdf"), "PT-1", "SN-OLD", "935 MHz", "960 MHz", "43 dBm", "-104 dBm", "FAIL", "Stamp Co");
        }

        /// <summary>
        /// With no results at all, the peak prints as "--- dBm" and the verdict is PASS.
        /// </summary>
        [Fact]
        public void ProductionTestReportOfAnEmptyReportShowsNoPeak()
        {
            var b = new Bundle(P("b"));
            b.Report.TestName = "PT-0";
            using (var stream = File.Create(P("production.pdf")))
            {
                new ProductionTestReport(b, b.Report, Orientation.Portrait, GB, "Europe/London", 2, null, Unit.s, Unit.MHz, Unit.m).Write(stream);
            }
            AssertPdfHolds(P("production.pdf"), "PT-0", "--- dBm", "PASS");
        }

        /// <summary>
        /// Only checks that a landscape report is written for an upgraded RTF test whose plot has
        /// no traces and so no peaks.
        /// </summary>
        [Fact]
        public async Task LandscapeSiteReportTakesAnUpgradedRtfTestWithoutPeaks()
        {
            var v1 = new V1.ReportBundle(P("v1"));
            var plot = new V1.Plotting.Plot("p", new V1.Plotting.XAxis("F", "MHz"), new V1.Plotting.YAxis("PIM", "dBm", Color.Red, true), new V1.Plotting.YAxis("R", "dB", Color.Blue, true));
            // Each Tx range starts and ends on one frequency, and the RTF range is 10.
            var state = new V1.State { Tx1FrequencyRange_kHz = new Mirotix.Platform.Range(935000, 935000), Tx2FrequencyRange_kHz = new Mirotix.Platform.Range(960000, 960000), RTFRange_m = 10 };
            v1.AddPlot(v1.Reports[0], "SN-9", "iQA", "3.1", "2025-01-01", state, "DTP", Tags, null, Now, null, Bundle.CreatePlot(new List<PlotModel> { new PlotModel() }, 40, 30), plot);
            v1.Save(P("v1.zip"), null);
            var b = new Bundle(P("b"));
            await b.OpenAsync(P("v1.zip"), () => Task.FromResult(true));
            b.GenerateSiteTestReport(0, P("site.pdf"), Orientation.Landscape, GB, "Europe/London", 2, null, Unit.s, Unit.MHz, Unit.m);
            Assert.True(File.Exists(P("site.pdf")));
        }

        /// <summary>
        /// Deletes the upgraded plot's image after opening, then checks that a portrait report is
        /// still written.
        /// </summary>
        [Fact]
        public async Task PortraitSiteReportSkipsAnUpgradedPlotWhoseImageIsGone()
        {
            var v1 = new V1.ReportBundle(P("v1"));
            var plot = new V1.Plotting.Plot("p", new V1.Plotting.XAxis("F", "MHz"), new V1.Plotting.YAxis("PIM", "dBm", Color.Red, true), new V1.Plotting.YAxis("R", "dB", Color.Blue, true));
            v1.AddPlot(v1.Reports[0], "SN-9", "iQA", "3.1", "2025-01-01", new V1.State(), null, Tags, null, Now, "gone plot", Bundle.CreatePlot(new List<PlotModel> { new PlotModel() }, 40, 30), plot);
            v1.Save(P("v1.zip"), null);
            var b = new Bundle(P("b"));
            await b.OpenAsync(P("v1.zip"), () => Task.FromResult(true));
            // The single item must be a Version2 Plot; its "Plot" asset names the image file
            // inside the bundle root.
            File.Delete(Path.Combine(b.Root, Assert.IsType<Mirotix.Shared.Report.Version2.Plot>(Assert.Single(b.Report.Items)).Assets["Plot"]));
            b.GenerateSiteTestReport(0, P("site.pdf"), Orientation.Portrait, GB, "Europe/London", 2, null, Unit.s, Unit.MHz, Unit.m);
            Assert.True(File.Exists(P("site.pdf")));
        }
    }

    /// <summary>
    /// Converts version-1 bundles and their parts into the current model.
    /// </summary>
    public class UpgradeTests : ReportTest
    {
        /// <summary>
        /// The answer callback decides the upgrade: false leaves the open report alone, true
        /// replaces it with the converted one.
        /// </summary>
        [Fact]
        public async Task UpgradesAVersion1BundleOnlyWhenAccepted()
        {
            var v1 = new V1.ReportBundle(P("v1"));
            var r = v1.Reports[0];
            r.Site = "Old Site";
            // Frequencies and the order 3 product give the converted state the PIM test type.
            var state = new V1.State { Tx1Frequency_kHz = 935000, Tx2Frequency_kHz = 960000, IMFrequency_kHz = 910000, Product = 3 };
            // The readings -120.5 and -118.25 become one result whose maximum is the higher,
            // -118.25.
            v1.AddTestPoint(r, "SN-9", "iQA", "3.1", "2025-01-01", state, "Time", Tags, null, Now, null, 43, 43, true, -120.5, -118.25, null, null);
            var plot = new V1.Plotting.Plot("p", new V1.Plotting.XAxis("F", "MHz"), new V1.Plotting.YAxis("PIM", "dBm", Color.Red, true), new V1.Plotting.YAxis("R", "dB", Color.Blue, true));
            var trace = new V1.Plotting.Trace("PIM", Color.Red);
            // Five points from 905 MHz at -115 falling by 1 dB per MHz to 909 MHz at -119, so the
            // peak is the first point, -115.
            for (int i = 0; i < 5; i++) trace.AddPoint(905 + i, -115 - i);
            plot.LeftYAxis.AddTrace(trace);
            var png = Bundle.CreatePlot(new List<PlotModel> { new PlotModel() }, 40, 30);
            v1.AddPlot(r, "SN-9", "iQA", "3.1", "2025-01-01", new V1.State(), "Rx", Tags, null, Now, null, png, plot);
            v1.Save(P("v1.zip"), null);
            var b = new Bundle(P("b"));
            // A value set before opening shows whether a declined upgrade leaves the report
            // untouched.
            b.Report.Site = "Kept";

            await b.OpenAsync(P("v1.zip"), () => Task.FromResult(false));
            Assert.Equal("Kept", b.Report.Site);
            await b.OpenAsync(P("v1.zip"), () => Task.FromResult(true));
            Assert.Equal("Old Site", b.Report.Site);
            Test pim = (Test)b.Report.Items[0], rx = (Test)b.Report.Items[1];
            Assert.Equal(TestType.PIM, b.FindState(pim.StateId).TestType);
            Assert.Equal(-118.25, pim.Results[0].Maximum.Value.Y);
            Assert.Equal(TestType.Rx, b.FindState(rx.StateId).TestType);
            Assert.Equal(-115, rx.Results[0].Maximum.Value.Y);
            Assert.Equal(5, b.FindPlotData(b.Report, rx.ID).Traces[0].Data.Points.Count);
            // The plot's 905-909 MHz are kept in kHz, the base unit.
            Assert.Equal(905000, b.FindState(rx.StateId).Rx_kHz[0].Start);
            // 909 MHz, the last point, is stored as 909000 kHz.
            Assert.Equal(909000, b.FindPlotData(b.Report, rx.ID).Traces[0].Data.Points.Keys.Last());
        }

        /// <summary>
        /// With a decimal comma culture active, a value such as 905.5 must still upgrade as 905.5
        /// MHz, that is 905500 kHz, not a misread number.
        /// </summary>
        [Fact]
        public async Task AVersion1PlotSavedUnderADecimalCommaUpgradesItsPoints()
        {
            // CurrentCulture is process-wide, so the original is restored in the finally block
            // even if an assertion fails.
            var saved = System.Globalization.CultureInfo.CurrentCulture;
            try
            {
                System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
                var v1 = new V1.ReportBundle(P("v1"));
                var plot = new V1.Plotting.Plot("p", new V1.Plotting.XAxis("F", "MHz"), new V1.Plotting.YAxis("PIM", "dBm", Color.Red, true), new V1.Plotting.YAxis("R", "dB", Color.Blue, true));
                var trace = new V1.Plotting.Trace("PIM", Color.Red);
                for (int i = 0; i < 5; i++) trace.AddPoint(905.5 + i, -115.25 - i);
                plot.LeftYAxis.AddTrace(trace);
                v1.AddPlot(v1.Reports[0], "SN-9", "iQA", "3.1", "2025-01-01", new V1.State(), "Rx", Tags, null, Now, null, Bundle.CreatePlot(new List<PlotModel> { new PlotModel() }, 40, 30), plot);
                v1.Save(P("v1.zip"), null);
                var b = new Bundle(P("b"));
                await b.OpenAsync(P("v1.zip"), () => Task.FromResult(true));
                var points = b.FindPlotData(b.Report, b.Report.Items[0].ID).Traces[0].Data.Points;
                Assert.Equal(905500, points.Keys[0]);
                Assert.Equal(-115.25, points.Values[0].Real);
            }
            finally { System.Globalization.CultureInfo.CurrentCulture = saved; }
        }

        /// <summary>
        /// Three images added from one source file within the same second must get three distinct
        /// file names, each present in the bundle folder.
        /// </summary>
        [Fact]
        public void Version1AssetsAddedWithinOneSecondKeepTheirOwnFiles()
        {
            var v1 = new V1.ReportBundle(P("v1"));
            File.WriteAllBytes(P("a.png"), new byte[] { 1 });
            var images = Enumerable.Range(0, 3).Select(i => v1.AddImage(v1.Reports[0], "SN", "iQA", "1", null, new V1.State(), Tags, null, Now, null, P("a.png"), true).Filename).ToList();
            Assert.Equal(3, images.Distinct().Count());
            Assert.All(images, n => Assert.True(File.Exists(Path.Combine(P("v1"), n))));
            var plot = new V1.Plotting.Plot("p", new V1.Plotting.XAxis("F", "MHz"), new V1.Plotting.YAxis("PIM", "dBm", Color.Red, true), new V1.Plotting.YAxis("R", "dB", Color.Blue, true));
            // Plots added in quick succession must likewise get distinct CSV file names.
            var plots = Enumerable.Range(0, 3).Select(i => v1.AddPlot(v1.Reports[0], "SN", "iQA", "1", null, new V1.State(), "Rx", Tags, null, Now, null, new byte[] { (byte)i }, plot)).ToList();
            Assert.Equal(3, plots.Select(p => p.CSVFilename).Distinct().Count());
        }

        /// <summary>
        /// Trace peaks are -90, none and -95: the maximum stays -90, neither reset by the empty
        /// trace nor replaced by the later, lower peak.
        /// </summary>
        [Fact]
        public void UpgradedPlotKeepsTheHighestPeakPastAnEmptyTrace()
        {
            var data = new PlotData();
            foreach (var ys in new[] { new double[] { -95, -90 }, new double[0], new double[] { -99, -95 } })
            {
                var points = new SortedList<double, ComplexNumber>();
                for (int i = 0; i < ys.Length; i++) points.Add(905000 + i, new ComplexNumber(ys[i], 0));
                data.Traces.Add(new Mirotix.Platform.Plots.Trace(new TraceData(0, MT.Spectrum, Unit.kHz, Unit.dBm, points, true, true)));
            }
            var test = new Test(new State(TestType.Rx), new List<DeviceDetails>(), new V1.PlotImage { Mode = "Rx", Filename = "p.png" }, data);
            Assert.Equal(-90, test.Results[0].Maximum.Value.Y);
        }

        [Fact]
        public void ReadCsvReadsTheExportedLayouts()
        {
            // The first row is blank and the second names three column pairs; the X values show
            // the units expected: 700.5 gives MHz, 2.4 gives GHz, and the Time column gives
            // seconds.
            var csv = ",,,,,\nFrequency,Return Loss,Frequency,Return Loss,Time,Return Loss\n700.5,-20.1,2.4,-21.1,0,-22\n701.5,-20.2,2.5,-21.2,1,-23\n";
            var traces = UpgradeUtils.ReadCsv(csv, TestType.RL, Unit.dB, null, null, null).Traces.Select(t => t.Data).ToList();
            Assert.Equal(new[] { Unit.MHz, Unit.GHz, Unit.s }, traces.Select(t => t.XUnit));
            // A time-domain trace still carries the ReturnLoss type.
            Assert.Equal(MT.ReturnLoss, traces[2].Type);
            // The GHz trace's point at 2.5 holds -21.2.
            Assert.Equal(-21.2, traces[1].Points[2.5].Real);

            // An RTF export keeps only its PIM and RL traces, the RL one in dB.
            csv = "PIM,,RL,,Other,\nDistance,PIM,Distance,RL,Distance,X\n0,-100,0,-20,0,1\n10,-110,10,-25,10,2\n";
            // With a range of 10, the PIM pair becomes a DTP trace in dBm, the RL pair a DTF trace
            // in dB, and the "Other" pair is dropped.
            traces = UpgradeUtils.ReadCsv(csv, TestType.RTF, Unit.dBm, 10, null, null).Traces.Select(t => t.Data).ToList();
            Assert.Equal(new[] { MT.DTP, MT.DTF }, traces.Select(t => t.Type));
            Assert.Equal(new Unit?[] { Unit.dBm, Unit.dB }, traces.Select(t => t.YUnit));

            // a trace whose last X is the distance in feet is in feet
            csv = "PIM,,RL,\nDistance,PIM,Distance,RL\n0,-100,0,-20\n10,-110,32.81,-25\n";
            // The second trace ends at 32.81, which is 10 m times 3.281 ft per metre, so it is
            // read as feet.
            traces = UpgradeUtils.ReadCsv(csv, TestType.RTF, Unit.dBm, 10, null, null).Traces.Select(t => t.Data).ToList();
            Assert.Equal(new[] { Unit.m, Unit.ft }, traces.Select(t => t.XUnit));
        }
    }

    /// <summary>
    /// Reads legacy XML and binary reports and writes the legacy PDF.
    /// </summary>
    public class LegacyReportTests : ReportTest
    {
        /// <summary>
        /// Both legacy results land in one test; an unknown unit name makes GeneratePDF throw
        /// before any file is created.
        /// </summary>
        [Fact]
        public void ReadsALegacyReportAndWritesItsPdf()
        {
            var read = Orig.ReportModel.Read(LegacyRpt());
            Assert.Equal(-105.25, read.Tests.Single().Results[1].PIM_dBm);
            // With "dBm" and two decimals, -121.5 prints as "-121.50" and 935000 kHz as "935.0
            // MHz".
            Orig.ReportPDFGenerator.GeneratePDF(read, P("old.pdf"), "dBm", 2, GB, "Europe/London");
            AssertPdfHolds(P("old.pdf"), "Old Site", "SN-OLD", "935.0 MHz", "-121.50", "-104.00", "43.1 dBm", "pt1", "Pass", "Fail");
            Assert.Throws<ArgumentException>(() => Orig.ReportPDFGenerator.GeneratePDF(read, P("w.pdf"), "W", 2, GB, "Europe/London"));
            Assert.False(File.Exists(P("w.pdf")));
        }

        /// <summary>
        /// A binary report in dBc is converted to dBm by adding the carrier power: threshold -150 +
        /// 43 = -107, and peak -159.5 + 43 = -116.5.
        /// </summary>
        [Fact]
        public void ReadsABinaryIqaReportInDbc()
        {
            // The calibration due date read back is one year after this stored last calibration
            // date.
            var old = new Orig.BinaryIQAReportModel { _lastCalibrationDate = "01 March 2020" };
            // "FifthOrder" sets the product to 5.
            var option = new Orig.BinaryIQAReportModel.OptionAndResult(935, 960, 910, "FifthOrder", 43, 43, "dBc", -150);
            option._testRecordList.Add(new Orig.BinaryIQAReportModel.OptionAndResult.TestRecord("rec1", Now, -160, -159.5m, "dBc", true));
            old._optionAndResultsList.Add(option);
            using (var stream = File.Create(P("bin.rpt")))
            {
                // The binder writes the legacy program's type names into the stream, and Read must
                // accept that stream.
                new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter { Binder = new LegacyNames() }.Serialize(stream, old);
            }

            var read = Orig.ReportModel.Read(P("bin.rpt"));
            Assert.Equal("01 March 2021", read.CalibrationDueDate);
            Assert.Equal(5, read.Tests[0].Product);
            Assert.Equal(-107, read.Tests[0].PIMThreshold_dBm);
            Assert.Equal(-116.5, read.Tests[0].Results[0].PIMPeak_dBm);

            // an order label other than fifth, seventh or ninth is third order
            option = new Orig.BinaryIQAReportModel.OptionAndResult(935, 960, 910, "ThirdOrder", 43, 43, "dBm", -107);
            option._testRecordList.Add(new Orig.BinaryIQAReportModel.OptionAndResult.TestRecord("rec2", Now, -120, -119.5m, "dBm", true));
            old._optionAndResultsList[0] = option;
            // ToReportModel is called directly here, without writing a file.
            Assert.Equal(3, old.ToReportModel().Tests[0].Product);
        }

        /// <summary>
        /// th-TH uses the Thai Buddhist calendar, so a stored date parsed with the current culture
        /// would come out years off; it must equal Now.
        /// </summary>
        [Fact]
        public void ReadsAStoredReportDateWhateverTheCalendar()
        {
            var saved = System.Globalization.CultureInfo.CurrentCulture;
            try
            {
                System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("th-TH");
                var read = new Report(new System.Xml.Linq.XElement("Report", new System.Xml.Linq.XElement("Items"), new System.Xml.Linq.XAttribute("Date", "2024-05-06 07:08")));
                Assert.Equal(Now, read.Date);
            }
            finally { System.Globalization.CultureInfo.CurrentCulture = saved; }
        }

        /// <summary>Writes the type and assembly names of the legacy iQA program.</summary>
        private class LegacyNames : System.Runtime.Serialization.SerializationBinder
        {
            /// <summary>
            /// Only serialization uses this binder, so mapping names back to types is never needed.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName) { throw new NotSupportedException(); }
            public override void BindToName(Type type, out string assemblyName, out string typeName)
            {
                var own = typeof(Orig.BinaryIQAReportModel).Assembly;
                // Replacing the full type name keeps nested suffixes, so OptionAndResult becomes
                // ReportData+OptionAndResult; the second Replace renames the assembly inside
                // assembly-qualified generic arguments.
                typeName = type.FullName.Replace(typeof(Orig.BinaryIQAReportModel).FullName, "Mirotix.iQAGUI.Controls.ReportControl+ReportData").Replace(", " + own.GetName().Name + ",", ", iQAGUI,");
                // Types from other assemblies, such as the framework's, keep their real assembly
                // names.
                assemblyName = type.Assembly == own ? "iQAGUI" : type.Assembly.FullName;
            }
        }
    }

    /// <summary>
    /// Checks that extraction stays inside its target folder.
    /// </summary>
    public class ZipperTests : ReportTest
    {
        [Fact]
        public void RefusesAnEntryOutsideTheFolder()
        {
            // The bundle tests zip and unzip folders; "out2" shares the prefix of "out" but lies outside it.
            foreach (var entry in new[] { "../escaped.txt", "../out2/escaped.txt" })
            {
                // Each pass writes a zip with a single one-byte entry whose name resolves outside
                // "out".
                using (var zip = new ZipOutputStream(File.Create(P("evil.zip"))))
                {
                    zip.PutNextEntry(new ZipEntry(entry));
                    zip.WriteByte(1);
                }
                // Extraction must fail with InvalidDataException rather than write the entry.
                Assert.Throws<InvalidDataException>(() => Zipper.ExtractZip(P("evil.zip"), P("out")));
                // The entry's resolved path, outside the folder, must hold no file afterwards.
                Assert.False(File.Exists(Path.GetFullPath(Path.Combine(P("out"), entry))));
            }
        }
    }
}
