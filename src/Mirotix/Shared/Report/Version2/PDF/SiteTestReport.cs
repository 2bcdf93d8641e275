/*
 * Builds a PDF site test report with iTextSharp: the report class writes a title, a report details
 * table and then the report items in sections, while a page event helper draws logos, page
 * numbers, footer text and a rule on each page. Items are split into a new section wherever a test
 * would map an already seen device to different details. Each section gets device tables, then
 * runs of test points whose states match, each run handed to a renderer chosen by its first
 * state's test type. The constructor builds one Document that Write opens and closes, so each
 * instance writes one report.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Mirotix.Platform;
using Mirotix.Platform.Units;
using iTextSharp.text;
using iTextSharp.text.pdf;

namespace Mirotix.Shared.Report.Version2.PDF
{
    public class SiteTestReport : AbstractPdfReport
    {
        /// <summary>
        /// Bundle root also serves as the base directory for the contractor logo and is passed to
        /// renderers.
        /// </summary>
        private Bundle m_bundle;
        private Report m_report;
        /// <summary>
        /// Used both for formatting and as the precision when deciding whether two test states
        /// match.
        /// </summary>
        private int m_decimalPlaces;

        private PdfStyle m_style;
        private StringFormatter m_sf;
        private PdfWriter m_writer;
        private Document m_document;
        /// <summary>
        /// One renderer per supported test type; a state whose type is absent here makes RenderBody
        /// throw.
        /// </summary>
        private Dictionary<TestType, IContentRenderer> m_contentRenderers;

        public SiteTestReport(Bundle bundle, Report report, Orientation layout, CultureInfo culture, string timeZone, int decimalPlaces, Dictionary<TestType, Unit> forcedUnits, Unit timeUnit, Unit freqUnit, Unit distUnit)
        {
            m_bundle = bundle;
            m_report = report;
            m_decimalPlaces = decimalPlaces;

            m_style = new PdfStyle(layout, culture);
            m_sf = new StringFormatter(culture, timeZone, decimalPlaces, forcedUnits, timeUnit, freqUnit, distUnit);

            // Landscape uses the rotated A4 page, so width and height swap for every later layout
            // calculation.
            m_document = new Document(layout == Orientation.Portrait ? PageSize.A4 : PageSize.A4.Rotate(), m_style.Margin, m_style.Margin, m_style.MarginTop, m_style.MarginBottom);

            // Assign available content renderers
            m_contentRenderers = new Dictionary<TestType, IContentRenderer>
            {
                { TestType.PIM, new PimRenderer() },
                { TestType.SweptPIM, new SweptPimRenderer() },
                { TestType.Rx, new RxRenderer() },
                { TestType.RTF, new RtfRenderer() },
                { TestType.RL, new RlRenderer() },
                { TestType.DTF, new DtfRenderer() },
                { TestType.Tx, new TxRenderer() },
                { TestType.CableLoss, new CableLossRenderer() },
            };
        }

        public override void Write(Stream stream)
        {
            // The writer must be bound to the document before Open, and the stamper assigned
            // before Open so its OnOpenDocument output precedes the title.
            m_writer = PdfWriter.GetInstance(m_document, stream);
            var stamper = new SiteTestReportStamper(m_style, m_sf);
            // The logo path is relative to the bundle root; a missing file is skipped and the page
            // is stamped without it.
            if (!string.IsNullOrWhiteSpace(m_report.ContractorLogo))
            {
                var imageFile = Path.Combine(m_bundle.Root, m_report.ContractorLogo);
                if (File.Exists(imageFile))
                    stamper.ContractorLogo = GetImage(imageFile);
            }
            stamper.ContractorName = m_report.Contractor;
            stamper.ContractorDetails = m_report.ContractorDetails;
            m_writer.PageEvent = stamper;
            m_document.Open();

            RenderHeader();
            RenderBody();

            m_document.Close();
        }

        private void RenderHeader()
        {
            m_document.Add(m_style.CreateTitle(m_sf.T("Report_Title") + "\n"));

            // A location column appears if either coordinates or a description exist; a null
            // description becomes an empty string.
            bool hasLocation = m_report.Location != null || !string.IsNullOrWhiteSpace(m_report.LocationDescription);
            // The casts let both branches share type object; an unset site or operator shows an
            // italic placeholder instead of a blank cell.
            object site = !string.IsNullOrWhiteSpace(m_report.Site) ? (object)m_report.Site : new Phrase(m_sf.T("Report_SiteNotSet"), m_style.I);
            object op = !string.IsNullOrWhiteSpace(m_report.Operator) ? (object)m_report.Operator : new Phrase(m_sf.T("Report_OperatorNotSet"), m_style.I);
            object loc = hasLocation ? m_style.CreateLocationPhrase(m_report.LocationDescription ?? "", m_report.Location) : null;

            // Add report details
            PdfPTable table = m_style.CreateTable(m_sf.T("Report_ReportDetails").ToUpper(m_sf.Culture),
                hasLocation ? new object[] { m_sf.T("Site"), m_sf.T("Operator"), m_sf.T("Location") } : new object[] { m_sf.T("Site"), m_sf.T("Operator") },
                null);
            // The row must have as many cells as the header chosen above, hence the same
            // hasLocation test.
            m_style.AddTableRow(table, hasLocation ? new object[] { site, op, loc } : new object[] { site, op }, null, null);
            m_document.Add(table);

            // Uses IsNullOrEmpty, so a whitespace-only comment is still added, unlike the site and
            // operator checks.
            if (!string.IsNullOrEmpty(m_report.Comment))
                m_document.Add(m_style.CreateComment(m_report.Comment));
        }

        private void RenderBody()
        {
            // The index is shared by both loops: the inner loop stops without advancing, so the
            // conflicting test becomes the first item of the next section.
            int i = 0;
            while (i < m_report.Items.Count)
            {
                var deviceDetails = new Dictionary<Device, DeviceDetails>();

                // Collect all TestPoints between two possible breaks or till the end of the list
                var points = new Queue<TestPoint>();
                // Example: A and B use device D with details X, C uses D with details Y; the first
                // section holds A and B, the second starts at C with an empty dictionary. A
                // section's first test can never conflict, so the loop always advances.
                while (i < m_report.Items.Count)
                {
                    // if the TestPoints didn't use identical devices, break the list
                    if (m_report.Items[i] is TestPoint pt)
                    {
                        if (pt is Test t)
                        {
                            // All ids are checked before any are recorded, so a test that breaks
                            // the section does not leak its devices into this section's tables.
                            bool devicesDiffer = false;
                            foreach (var id in t.DeviceIds)
                            {
                                var dev = m_bundle.FindDevice(id);
                                if (deviceDetails.ContainsKey(dev.Item1) && deviceDetails[dev.Item1] != dev.Item2)
                                {
                                    devicesDiffer = true;
                                    break;
                                }
                            }
                            if (devicesDiffer)
                                break;
                            foreach (var id in t.DeviceIds)
                            {
                                var dev = m_bundle.FindDevice(id);
                                deviceDetails[dev.Item1] = dev.Item2;
                            }
                        }

                        // Non-Test points join without device checks; items that are not
                        // TestPoints are skipped entirely.
                        points.Enqueue(pt);
                    }

                    ++i;
                }

                // A section made only of non-TestPoint items produces no output.
                if (points.Count > 0)
                {
                    // Lazy query, evaluated once by Any and again by the foreach.
                    var devs = deviceDetails.Where(d => d.Value.CalibrationDue.HasValue);
                    bool hasDueDates = devs.Any();
                    if (hasDueDates)
                    {
                        // Add device details table for all devices having a defined due date.
                        PdfPTable table1 = m_style.CreateTable(m_sf.T("Report_DeviceDetails").ToUpper(m_sf.Culture),
                            new object[] { m_sf.T("Report_Model"), m_sf.T("SerialNumber"), m_sf.T("CalibrationDue"), m_sf.T("SoftwareVersion") },
                            new float[] { 1, 1, 1.2f, 1 });
                        foreach (var d in devs)
                        {
                            m_style.AddTableRow(table1,
                                new object[] { d.Key.Model, d.Key.SerialNumber, m_sf.FormatDate(d.Value.CalibrationDue), d.Value.SoftwareVersions },
                                null, null);
                        }
                        m_document.Add(table1);
                    }

                    // Add device details table for all devices having undefined due date.
                    // If there is no case in the previous table, the headers will be added here.
                    devs = deviceDetails.Where(d => !d.Value.CalibrationDue.HasValue);
                    if (devs.Any())
                    {
                        // Only the first table present carries the section title, so the two
                        // tables read as one block.
                        string title = hasDueDates ? null : m_sf.T("Report_DeviceDetails").ToUpper(m_sf.Culture);
                        PdfPTable table2 = m_style.CreateTable(title,
                            new object[] { m_sf.T("Report_Model"), m_sf.T("SerialNumber"), m_sf.T("CalibratedOn"), m_sf.T("SoftwareVersion") },
                            new float[] { 1, 1, 1.2f, 1 });
                        foreach (var d in devs)
                        {
                            m_style.AddTableRow(table2,
                                new object[] { d.Key.Model, d.Key.SerialNumber, m_sf.FormatDate(d.Value.CalibrationDate), d.Value.SoftwareVersions },
                                null, null);
                        }
                        m_document.Add(table2);
                    }

                    while (points.Count > 0)
                    {
                        State state = null;
                        var pts = new List<TestPoint>();
                        var units = new List<HashSet<Unit>>();
                        // The first point always starts a group, non-Test points always join it,
                        // and a Test joins only if its state matches the group's first state.
                        // Example: T1, P, T2 (matching T1), T3 (not matching) gives group T1, P,
                        // T2, then a new group from T3.
                        while (points.Count > 0 && (state == null ||
                            !(points.Peek() is Test) || m_bundle.FindState(((Test)points.Peek()).StateId).Matches(state, true, m_decimalPlaces)))
                        {
                            var pt = points.Dequeue();

                            pts.Add(pt);
                            if (pt is Test t)
                            {
                                var s = m_bundle.FindState(t.StateId);
                                if (state == null)
                                    state = s;

                                // Units are collected per limit index across the group; if one
                                // state has 2 limits and another 3, units ends with 3 sets.
                                for (int j = 0; j < s.Limits.Count; j++)
                                {
                                    if (units.Count <= j)
                                        units.Add(new HashSet<Unit>());
                                    units[j].Add(s.Limits[j].Unit);
                                }
                            }
                        }

                        IContentRenderer contentRenderer;
                        // A group of only non-Test points has no state, so whichever renderer the
                        // dictionary enumerates first is used.
                        if (state == null)
                            contentRenderer = m_contentRenderers.Values.First();
                        else if (!m_contentRenderers.TryGetValue(state.TestType, out contentRenderer))
                            throw new NotSupportedException("Unsupported test type: " + state.TestType);

                        contentRenderer.Render(m_writer, m_document, m_style, m_sf, state, pts, m_bundle.Root, units);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Page event helper that adds contractor text at document open and draws the page furniture at
    /// each page end.
    /// </summary>
    public class SiteTestReportStamper : PdfPageEventHelper
    {
        private PdfStyle m_style;
        private StringFormatter m_sf;
        public iTextSharp.text.Image ContractorLogo { get; set; }
        public string ContractorName { get; set; }
        public string ContractorDetails { get; set; }

        public SiteTestReportStamper(PdfStyle style, StringFormatter sf)
        {
            m_style = style;
            m_sf = sf;
        }

        /// <summary>
        /// Runs once when the document opens, so these paragraphs appear only at the top of the
        /// first page.
        /// </summary>
        public override void OnOpenDocument(PdfWriter writer, Document document)
        {
            if (!string.IsNullOrEmpty(ContractorName))
            {
                Paragraph p = new Paragraph(new Phrase(ContractorName, m_style.Header));
                p.Alignment = 0;
                p.IndentationLeft = 54f;
                p.SetLeading(0, 1.1f);
                // Negative spacing pulls the contractor name upward into the top margin area.
                p.SpacingBefore = -15f;
                document.Add(p);
            }

            if (!string.IsNullOrEmpty(ContractorDetails))
            {
                Paragraph p = new Paragraph(new Phrase(ContractorDetails, m_style.Header));
                p.Alignment = 0;
                p.IndentationLeft = 54f;
                p.SetLeading(0, 1.1f);
                p.SpacingAfter = 5f;
                document.Add(p);
            }
        }

        /// <summary>
        /// No total page count is known while pages are still being written, so the plain page
        /// number form is used.
        /// </summary>
        public override void OnEndPage(PdfWriter writer, Document document)
        {
            StampPage(writer.DirectContent, document.PageSize, document.PageNumber);
        }

        /// <summary>
        /// With totalPages above zero the localized format string receives page and total;
        /// otherwise only the number is drawn.
        /// </summary>
        public void StampPage(PdfContentByte over, Rectangle pageSize, int pageNumber, int totalPages = -1)
        {
            over.SaveState();

            iTextSharp.text.Image img = AbstractPdfReport.GetEmbeddedImage("smiths_hires_logo.png");
            // Fitted to a 127 by 20 box and placed so its top edge sits 5 points below the bottom
            // margin line.
            img.ScaleToFit(127, 20);
            img.SetAbsolutePosition(30, m_style.MarginBottom - 5 - img.ScaledHeight);
            over.AddImage(img);

            img = AbstractPdfReport.GetEmbeddedImage("gardezo_hires_logo.png");
            img.ScaleToFit(150, 41);
            // Fitted to a 150 by 41 box with its right edge 60 points and its top edge 20 points
            // inside the page corner.
            img.SetAbsolutePosition(pageSize.Width - img.ScaledWidth - 60, pageSize.Height - 20 - img.ScaledHeight);
            over.AddImage(img);

            if (ContractorLogo != null)
            {
                // The same Image object is rescaled and repositioned on every page, mirroring the
                // top-right logo on the left.
                ContractorLogo.ScaleToFit(150, 41);
                ContractorLogo.SetAbsolutePosition(60, pageSize.Height - 20 - ContractorLogo.ScaledHeight);
                over.AddImage(ContractorLogo);
            }

            over.BeginText();

            over.SetColorFill(BaseColor.Black);
            over.SetFontAndSize(m_style.BaseFont, 8);
            if (totalPages > 0)
            {
                // The x offset is larger than in the plain case because the formatted text is
                // longer, keeping it roughly centred.
                over.SetTextMatrix(pageSize.Width / 2 - 30, m_style.MarginBottom - 15);
                over.ShowText(string.Format(m_sf.T("Report_PageNumber"), pageNumber, totalPages));
            }
            else
            {
                over.SetTextMatrix(pageSize.Width / 2 - 5, m_style.MarginBottom - 15);
                over.ShowText(pageNumber.ToString());
            }

            over.SetColorFill(m_style.FooterColor);
            over.SetFontAndSize(m_style.BaseFont, 11);
            // The footer text starts 135 points from the right edge, on the same baseline as the
            // page number.
            over.SetTextMatrix(pageSize.Width - 135, m_style.MarginBottom - 15);
            over.ShowText("www.gardezo.example");

            over.EndText();

            over.SetLineWidth(1.5f);
            over.SetColorStroke(m_style.FooterColor);
            // The rule runs at the bottom margin with 30 points inset on each side, above the
            // footer texts drawn 15 points lower.
            over.MoveTo(30, m_style.MarginBottom);
            over.LineTo(pageSize.Width - 30, m_style.MarginBottom);
            over.Stroke();

            // Restoring state keeps the fill, stroke colour and line width set here from affecting
            // later page content.
            over.RestoreState();
        }
    }
}
