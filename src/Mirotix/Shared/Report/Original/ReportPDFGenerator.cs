/*
 * Builds a PDF test report from a ReportModel in two passes. GeneratePDF first lays out an
 * in-memory A4 document: a title, a site-details table, optional remarks, and for each Test a
 * parameters table and a results table. It then reopens those bytes and stamps logos, a page
 * number, a rule line and an instrument table onto every page while writing the file at
 * reportPath. The second pass is needed because the "page i of n" text needs the final page count,
 * which is known only after the first document is closed. GetRLCount picks each results table's
 * column layout, and FormatPIM turns every PIM figure into dBm or dBc text.
 */
using iTextSharp.text;
using iTextSharp.text.pdf;
using NodaTime;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Mirotix.Platform.PIM;

namespace Mirotix.Shared.Report.Original
{
    public class ReportPDFGenerator
    {
        private static int IMAGE_MAX_HEIGHT_PX = 400;
        private static int IMAGE_MIN_FILE_SIZE_FOR_REDUCTION_B = 400000;
        private static int IMAGE_JPEG_QUALITY = 90;
        private static int IMAGE_RESOLUTION_MULTIPLIER = 2;

        /// <summary>
        /// A static constructor runs before any member of the class is first used, so the resource
        /// search is registered before GeneratePDF calls BaseFont.CreateFont.
        /// </summary>
        static ReportPDFGenerator()
        {
            // Lets BaseFont find the fonts embedded in this assembly by their resource names.
            BaseFont.AddToResourceSearch(typeof(ReportPDFGenerator).Assembly);
        }

        /// <summary>
        /// Counts the return-loss columns for a test's results table by looking only at the first
        /// result: 2 when RL1_dB and RL2_dB are both set, 1 when only RL1_dB is set. It returns 0
        /// when Results is null or empty, or when RL1_dB is null even if RL2_dB has a value. Later
        /// results never change the layout.
        /// </summary>
        private static int GetRLCount(Test test)
        {
            if (test.Results != null && test.Results.Count > 0)
            {
                Original.Result result = test.Results[0];

                if (result.RL1_dB != null)
                {
                    if (result.RL2_dB != null)
                    {
                        return 2;
                    }
                }

                // Reached when RL2_dB is null; a result with RL2_dB set but RL1_dB null also falls
                // through here and ends at 0.
                if (result.RL1_dB != null)
                {
                    return 1;
                }
            }

            return 0;
        }

        /// <summary>
        /// Prefixes the given file name with the shared resources namespace and reads that embedded
        /// image. The stream is disposed as the method returns. GeneratePDF calls this once per
        /// logo on every page.
        /// </summary>
        public static iTextSharp.text.Image GetImage(string name)
        {
            string resourceName = "Mirotix.Shared.Resources." + name;

            using (System.IO.Stream stream = typeof(ReportPDFGenerator).Assembly.GetManifestResourceStream(resourceName))
            {
                return iTextSharp.text.Image.GetInstance(stream);
            }
        }

        /// <summary>
        /// dBm is kept when pimUnits is "dBm" or when either transmitter is off. Only with both
        /// transmitters on and "dBc" requested is the value converted by PIMUnitConverter.ToDBc
        /// against the two setpoints. The N format uses the current thread culture, not the culture
        /// passed to GeneratePDF. Example: decimalPlaces 1, pimUnits "dBc", tx2Enabled false,
        /// pim_dBm -110.26 gives "-110.3 dBm".
        /// </summary>
        private static string FormatPIM(int decimalPlaces, String pimUnits, double pim_dBm, double p1_dBm, double p2_dBm, bool tx1Enabled, bool tx2Enabled)
        {
            bool nativeUnits = "dBm".Equals(pimUnits) || !tx1Enabled || !tx2Enabled;

            return string.Format("{0:N" + decimalPlaces + "} {1}",
                nativeUnits ? pim_dBm : PIMUnitConverter.ToDBc(pim_dBm, p1_dBm, p2_dBm),
                nativeUnits ? "dBm" : "dBc");
        }

        /// <summary>
        /// Uses the same N formatting in the current thread culture with a caller-supplied unit
        /// label; e.g. decimalPlaces 1, units "m", distance 12.5 gives "12.5 m".
        /// </summary>
        private static string FormatDistance(int decimalPlaces, String distanceUnits, double distance)
        {
            return string.Format("{0} {1}", distance.ToString("N" + decimalPlaces), distanceUnits);
        }

        /// <summary>
        /// Writes the finished report to reportPath, replacing any file already there. culture
        /// chooses the font set and the date format, and timeZoneString is a TZDB id used to show
        /// result times in local time. pimUnits is checked before any PDF content is built.
        /// </summary>
        public static void GeneratePDF(
            ReportModel reportModel,
            string reportPath,
            String pimUnits,
            int decimalPlaces,
            System.Globalization.CultureInfo culture,
            string timeZoneString)
        {
            NodaTime.DateTimeZone timeZone;
            // The Tzdb indexer throws on an unknown or null id. The catch turns any such failure
            // into UTC, so a bad zone string only changes how times are shown and never aborts the
            // report.
            try
            {
                timeZone = DateTimeZoneProviders.Tzdb[timeZoneString];
            }
            catch
            {
                timeZone = DateTimeZone.Utc;
            }

            // The check is ordinal and case-sensitive, so "dbm" or "DBC" is rejected with an
            // ArgumentException.
            if (!"dBm".Equals(pimUnits) && !"dBc".Equals(pimUnits))
            {
                throw new System.ArgumentException(string.Format("pimUnits must be either 'dBm' or 'dBc', not '{0}'", pimUnits), "pimUnits");
            }

            // The fonts are embedded in this assembly under this resource prefix, as PdfStyle
            // uses them. CreateFont throws if the TTF is not there.
            var fontFolder = "IVAApp.Report";

            // baseFont is kept outside the branches because the stamping pass later draws footer
            // text with it directly. IDENTITY_H with EMBEDDED writes glyphs by Unicode and embeds
            // the font in the PDF.
            BaseFont baseFont;
            Font titleFont, subtitleFont, heading1Font, heading2Font, heading2LightFont, heading1LightFont, tableContentsFont,
                footerFont1, footerFont2;

            // This is an exact match on the culture name: other names such as "zh-Hans" take the
            // else branch. The zh-CHS set uses a separate embedded font and applies no bold or
            // italic styles.
            if (culture.Name == "zh-CHS")
            {
                baseFont = BaseFont.CreateFont(fontFolder + ".msyh.ttf", BaseFont.IDENTITY_H, BaseFont.EMBEDDED);

                titleFont = new Font(baseFont, 22);
                subtitleFont = new Font(baseFont, 18);
                heading1Font = new Font(baseFont, 12);
                heading2Font = new Font(baseFont, 14);
                heading2LightFont = new Font(baseFont, 14, 0, new iTextSharp.text.BaseColor(164, 165, 167));
                heading1LightFont = new Font(baseFont, 22, 0, new iTextSharp.text.BaseColor(164, 165, 167));
                tableContentsFont = new Font(baseFont, 12);
                footerFont1 = new Font(baseFont, 12);
                footerFont2 = new Font(baseFont, 8);
            }
            else
            {
                baseFont = BaseFont.CreateFont(fontFolder + ".CALIBRI.TTF", BaseFont.IDENTITY_H, BaseFont.EMBEDDED);

                titleFont = new Font(baseFont, 22, Font.BOLD);
                subtitleFont = new Font(baseFont, 18, Font.ITALIC);
                heading1Font = new Font(baseFont, 12, Font.ITALIC);
                heading2Font = new Font(baseFont, 14, Font.BOLD, iTextSharp.text.BaseColor.Black);
                heading2LightFont = new Font(baseFont, 14, Font.BOLD, new iTextSharp.text.BaseColor(164, 165, 167));
                heading1LightFont = new Font(baseFont, 22, Font.BOLD, new iTextSharp.text.BaseColor(164, 165, 167));
                tableContentsFont = new Font(baseFont, 12, Font.BOLD);
                footerFont1 = new Font(baseFont, 12);
                footerFont2 = new Font(baseFont, 8);
            }

            // The margins are left 10, right 10, top 80 and bottom 100 points. The top margin
            // keeps body content away from the logo stamped near the top edge. The bottom 100
            // points stay free for the footer rule, logo, page number and instrument table drawn
            // at y 100 and below in the second pass.
            Document pdfDoc = new Document(PageSize.A4, 10, 10, 80, 100);
            MemoryStream memoryStream = new MemoryStream();

            // The writer must be bound before Open. Everything added afterwards goes into
            // memoryStream until pdfDoc.Close.
            PdfWriter pdfWriter = PdfWriter.GetInstance(pdfDoc, memoryStream);
            pdfDoc.Open();

            Paragraph title = new Paragraph(new Phrase(IVAApp.Strings.T("Report_Title"), titleFont));
            title.Alignment = Element.ALIGN_CENTER;
            pdfDoc.Add(title);

            if (!string.IsNullOrEmpty(reportModel.Company))
            {
                Paragraph company = new Paragraph(new Phrase(reportModel.Company, subtitleFont));
                company.Alignment = Element.ALIGN_CENTER;
                pdfDoc.Add(company);
            }

            //Heading 1 
            Paragraph heading1 = new Paragraph(new Phrase("| ", heading2LightFont));
            // Each section heading is a light-coloured "| " bar followed by the upper-cased
            // translated title. The negative SpacingAfter of -26 pulls the next underscore
            // paragraph up so it draws just under the heading. IndentationLeft 54 lines it up with
            // the other headings and the remarks.
            Paragraph heading1b = new Paragraph(new Phrase(IVAApp.Strings.T("Report_SiteDetails").ToUpper(), heading2Font));
            heading1.Add(heading1b);
            heading1.IndentationLeft = 54;
            heading1.Alignment = Element.ALIGN_LEFT;
            heading1.SpacingBefore = 20f;
            heading1.SpacingAfter = -26f;
            pdfDoc.Add(heading1);

            Paragraph breakPara1a = new Paragraph(new Phrase("___________________________________________", heading1LightFont));
            breakPara1a.IndentationLeft = 54;
            breakPara1a.SpacingAfter = 10f;
            breakPara1a.Alignment = Element.ALIGN_LEFT;
            pdfDoc.Add(breakPara1a);

            // The Sector and Feeder columns appear together: if either is non-empty, both are
            // shown. Example: Sector "A" and Feeder null give four columns, with the feeder cell
            // showing the Report_FeederNotSet text. A non-null empty value prints an empty cell,
            // because the fallback checks only for null.
            bool showOtherTags = !string.IsNullOrEmpty(reportModel.Sector) || !string.IsNullOrEmpty(reportModel.Feeder);

            PdfPTable table1;
            if (showOtherTags)
            {
                // The widths are relative, so the columns share the table width equally. The cells
                // added per row must match this count, or later cells shift into the wrong column.
                table1 = new PdfPTable(new float[] { 40, 40, 40, 40 });
            }
            else
            {
                table1 = new PdfPTable(new float[] { 40, 40 });
            }
            table1.DefaultCell.Padding = 2;
            table1.DefaultCell.BorderColor = new iTextSharp.text.BaseColor(164, 165, 167);
            table1.DefaultCell.BorderWidth = 1;
            table1.DefaultCell.HorizontalAlignment = Element.ALIGN_CENTER;

            table1.AddCell(new Phrase(IVAApp.Strings.T("Site"), tableContentsFont));
            if (showOtherTags)
            {
                table1.AddCell(new Phrase(IVAApp.Strings.T("Sector"), tableContentsFont));
                table1.AddCell(new Phrase(IVAApp.Strings.T("Feeder"), tableContentsFont));
            }
            table1.AddCell(new Phrase(IVAApp.Strings.T("Operator"), tableContentsFont));

            // Value cells must follow the same column order as the header cells above. A null
            // field falls back to its translated "not set" text.
            table1.AddCell(new Phrase(String.Format("{0}", reportModel.Site != null ? reportModel.Site : IVAApp.Strings.T("Report_SiteNotSet")), footerFont1));
            if (showOtherTags)
            {
                table1.AddCell(new Phrase(String.Format("{0}", reportModel.Sector != null ? reportModel.Sector : IVAApp.Strings.T("Report_SectorNotSet")), footerFont1));
                table1.AddCell(new Phrase(String.Format("{0}", reportModel.Feeder != null ? reportModel.Feeder : IVAApp.Strings.T("Report_FeederNotSet")), footerFont1));
            }
            table1.AddCell(new Phrase(String.Format("{0}", reportModel.Operator != null ? reportModel.Operator : IVAApp.Strings.T("Report_OperatorNotSet")), footerFont1));

            pdfDoc.Add(table1);

            if (!string.IsNullOrEmpty(reportModel.Remarks))
            {
                Paragraph rem = new Paragraph(new Phrase(string.Format("{0}: {1}", IVAApp.Strings.T("Remarks"), reportModel.Remarks), heading1Font));
                rem.IndentationLeft = 54;
                rem.SpacingBefore = 5f;
                rem.Alignment = Element.ALIGN_LEFT;
                pdfDoc.Add(rem);
            }

            // A null Tests list yields a report with only site details. Each test adds a
            // parameters heading and table, then a results heading and table.
            if (reportModel.Tests != null)
            {
                foreach (Test test in reportModel.Tests)
                {
                    int RLCount = GetRLCount(test);

                    //Heading 2
                    Paragraph heading2 = new Paragraph(new Phrase("| ", heading2LightFont));
                    Paragraph heading2b = new Paragraph(new Phrase(IVAApp.Strings.T("Report_TestParameters").ToUpper(), heading2Font));
                    heading2.Add(heading2b);
                    heading2.IndentationLeft = 54;
                    heading2.Alignment = Element.ALIGN_LEFT;
                    heading2.SpacingBefore = 20f;
                    heading2.SpacingAfter = -26f;
                    pdfDoc.Add(heading2);

                    Paragraph breakPara1 = new Paragraph(new Phrase("___________________________________________", heading1LightFont));
                    breakPara1.IndentationLeft = 54;
                    breakPara1.SpacingAfter = 10f;
                    breakPara1.Alignment = Element.ALIGN_LEFT;
                    pdfDoc.Add(breakPara1);

                    PdfPTable table2;
                    // The RL threshold column exists only when the test has a threshold. The
                    // header row and the value row both check the same condition so their cell
                    // counts stay equal.
                    if (test.RLThreshold_dB != null)
                    {
                        table2 = new PdfPTable(new float[] { 30, 30, 30, 30 });
                    }
                    else
                    {
                        table2 = new PdfPTable(new float[] { 30, 30, 30 });
                    }

                    table2.DefaultCell.HorizontalAlignment = Element.ALIGN_CENTER; 
                    table2.DefaultCell.Padding = 2;
                    table2.DefaultCell.BorderColor = new iTextSharp.text.BaseColor(164, 165, 167);
                    table2.DefaultCell.BorderWidth = 1;

                    table2.AddCell(new Phrase(IVAApp.Strings.T("Tone1Frequency"), tableContentsFont));
                    table2.AddCell(new Phrase(IVAApp.Strings.T("Tone2Frequency"), tableContentsFont));
                    // The IMFrequency translation is a format string, and its {0} receives
                    // test.Product.
                    table2.AddCell(new Phrase(String.Format(IVAApp.Strings.T("IMFrequency"), test.Product), tableContentsFont));
                    if (test.RLThreshold_dB != null)
                    {
                        table2.AddCell(new Phrase(IVAApp.Strings.T("RLThreshold"), tableContentsFont));
                    }

                    // kHz values are divided by 1000 as doubles and shown with one decimal in the
                    // current culture; e.g. 1842500 kHz becomes "1842.5 MHz".
                    table2.AddCell(new Phrase(string.Format("{0:0.0} MHz", test.Tx1Frequency_kHz / 1000), footerFont1));
                    table2.AddCell(new Phrase(string.Format("{0:0.0} MHz", test.Tx2Frequency_kHz / 1000), footerFont1));
                    table2.AddCell(new Phrase(string.Format("{0:0.0} MHz", test.RxFrequency_kHz / 1000), footerFont1));
                    if (test.RLThreshold_dB != null)
                    {
                        // The threshold is shown with decimalPlaces digits and no unit text.
                        table2.AddCell(new Phrase(test.RLThreshold_dB.Value.ToString("N" + decimalPlaces), footerFont1));
                    }

                    pdfDoc.Add(table2);

                    Paragraph heading3 = new Paragraph(new Phrase("| ", heading2LightFont));
                    Paragraph heading3b = new Paragraph(new Phrase(IVAApp.Strings.T("Report_TestResults").ToUpper(), heading2Font));
                    heading3.Add(heading3b);
                    heading3.IndentationLeft = 54;
                    heading3.Alignment = Element.ALIGN_LEFT;
                    heading3.SpacingBefore = 20f;
                    heading3.SpacingAfter = -26f;
                    pdfDoc.Add(heading3);

                    Paragraph breakPara2 = new Paragraph(new Phrase("___________________________________________", heading1LightFont));
                    breakPara2.IndentationLeft = 54;
                    breakPara2.SpacingAfter = 10f;
                    breakPara2.Alignment = Element.ALIGN_LEFT;
                    pdfDoc.Add(breakPara2);

                    PdfPTable table3;
                    // The column count follows RLCount: 9 columns with RL1 and RL2, 8 with a
                    // single RL, and 7 with none. With no RL columns the test-point column widens
                    // to 30. The header cells below follow the same three cases.
                    if (RLCount == 2) {
                        table3 = new PdfPTable(new float[] { 20, 20, 18, 18, 18, 20, 20, 20, 14 });
                    } else if (RLCount == 1) {
                        table3 = new PdfPTable(new float[] { 20, 20, 18, 18, 20, 20, 20, 14 });
                    } else {
                        table3 = new PdfPTable(new float[] { 30, 20, 18, 20, 20, 20, 14 });
                    }

                    table3.DefaultCell.HorizontalAlignment = Element.ALIGN_CENTER;
                    table3.DefaultCell.Padding = 2;
                    table3.DefaultCell.BorderColor = new iTextSharp.text.BaseColor(164, 165, 167);
                    table3.DefaultCell.BorderWidth = 1;

                    table3.AddCell(new Phrase(IVAApp.Strings.T("TestPoint"), tableContentsFont));
                    table3.AddCell(new Phrase(IVAApp.Strings.T("Time"), tableContentsFont));

                    // P1 and P2 share one header cell on two lines, matching the two-line power
                    // cell in each row.
                    table3.AddCell(new Phrase(string.Format("{0}\n{1}", IVAApp.Strings.T("P1"), IVAApp.Strings.T("P2")), tableContentsFont));
                    if (RLCount == 2)
                    {
                        table3.AddCell(new Phrase(IVAApp.Strings.T("RL1"), tableContentsFont));
                        table3.AddCell(new Phrase(IVAApp.Strings.T("RL2"), tableContentsFont));
                    }
                    else if (RLCount == 1)
                    {
                        table3.AddCell(new Phrase(IVAApp.Strings.T("RL"), tableContentsFont));
                    }
                    table3.AddCell(new Phrase(IVAApp.Strings.T("PIMThreshold"), tableContentsFont));
                    table3.AddCell(new Phrase(IVAApp.Strings.T("PIM"), tableContentsFont));
                    table3.AddCell(new Phrase(IVAApp.Strings.T("PeakPIM"), tableContentsFont));
                    table3.AddCell(new Phrase(IVAApp.Strings.T("Result"), tableContentsFont));

                    // Adds one row per result. Each row must add exactly as many cells as the
                    // column count chosen above.
                    foreach (Original.Result result in test.Results)
                    {
                        // The test-point cell shows the tags joined by spaces. When a location
                        // exists, latitude and longitude are appended on separate lines in the
                        // small font as a clickable link.
                        Phrase phraseDescription = new Phrase(string.Join(" ", result.Tags), footerFont1);


                        // hyperlink to the location of the point
                        if(result.Location != null) {
                            // The visible coordinates use the current culture's default
                            // formatting. The link is built with the invariant culture, so its
                            // decimals are always '.' and the query stays valid; %2C is an encoded
                            // comma between the two values.
                            Chunk chunkLocation = new Chunk(string.Format("\n{0}\n{1}", result.Location.Latitude, result.Location.Longitude), footerFont2);
                            chunkLocation.SetAction(new PdfAction(string.Format(CultureInfo.InvariantCulture, "http://maps.google.com/?q={0}%2C{1}", result.Location.Latitude, result.Location.Longitude)));
                            phraseDescription.Add(chunkLocation);
                        }

                        table3.AddCell(phraseDescription);

                        //in the local time zone
                        string formattedDate = Instant.FromDateTimeUtc(result.Time)
                            .InZone(timeZone).ToString("yyyy-MM-dd\nHH:mm", culture.DateTimeFormat);

                        // formattedDate turns the stored time into an Instant, moves it to
                        // timeZone, and prints the date and hours:minutes on two lines using
                        // culture's DateTimeFormat. FromDateTimeUtc accepts only a Utc-kind
                        // DateTime, which Result.Time's setter produces for any value assigned
                        // through it.
                        table3.AddCell(new Phrase(formattedDate, footerFont1));

                        // A disabled transmitter shows "---" instead of its power but keeps the "
                        // dBm" suffix; e.g. Tx2 off and P1 43.04 give "43.0 dBm" over "--- dBm".
                        table3.AddCell(new Phrase(String.Format("{0} dBm\n{1} dBm",
                            result.Tx1Enabled ? result.P1_dBm.ToString("0.0") : "---", 
                            result.Tx2Enabled ? result.P2_dBm.ToString("0.0") : "---"), footerFont1)); // P1, P2
                        if (RLCount == 2) { 
                            // RL cells follow RLCount, which comes from the test's first result,
                            // not from this result's own RL values.
                            table3.AddCell(new Phrase(string.Format("{0:N" + decimalPlaces + "} dB", result.RL1_dB), footerFont1)); // RL1
                            table3.AddCell(new Phrase(string.Format("{0:N" + decimalPlaces + "} dB", result.RL2_dB), footerFont1)); // RL2
                        } else if (RLCount == 1)
                        {
                            table3.AddCell(new Phrase(string.Format("{0:N" + decimalPlaces + "} dB", result.RL1_dB), footerFont1)); // RL
                        }

                        // The test's single PIM threshold is converted with this row's setpoints
                        // and transmitter flags. In dBc mode the threshold text can therefore
                        // differ from row to row. The PIM and peak PIM cells below use the same
                        // conversion.
                        table3.AddCell(new Phrase(FormatPIM(decimalPlaces, pimUnits, test.PIMThreshold_dBm, result.P1Setpoint_dBm, result.P2Setpoint_dBm, result.Tx1Enabled, result.Tx2Enabled), footerFont1)); // PIM threshold
                        table3.AddCell(new Phrase(FormatPIM(decimalPlaces, pimUnits, result.PIM_dBm, result.P1Setpoint_dBm, result.P2Setpoint_dBm, result.Tx1Enabled, result.Tx2Enabled), footerFont1)); // PIM

                        table3.AddCell(new Phrase(FormatPIM(decimalPlaces, pimUnits, result.PIMPeak_dBm, result.P1Setpoint_dBm, result.P2Setpoint_dBm, result.Tx1Enabled, result.Tx2Enabled), footerFont1)); // peak PIM
                        // The Pass/Fail text comes straight from the stored Pass flag; no
                        // comparison with any threshold happens here.
                        if (result.Pass)
                            table3.AddCell(new Phrase(IVAApp.Strings.T("Pass"), footerFont1));
                        else
                            table3.AddCell(new Phrase(IVAApp.Strings.T("Fail"), footerFont1));
                    }

                    pdfDoc.Add(table3);
                }
            }

            // Closing completes the in-memory PDF. MemoryStream.ToArray still returns the bytes
            // even if the writer closed the stream along with the document.
            pdfDoc.Close();

            //Add Header

            PdfReader reader = new PdfReader(memoryStream.ToArray());

            // The stamper copies the finished bytes to reportPath with the additions;
            // FileMode.Create truncates an existing file. The output is complete only after
            // stamper1.Close.
            PdfStamper stamper1 = new PdfStamper(reader, new FileStream(reportPath, FileMode.Create, FileAccess.Write));

            // PdfReader numbers pages from 1, so the loop runs from 1 to pageCount inclusive.
            var pageCount = reader.NumberOfPages;
            for (int i = 1; i <= pageCount; i++)
            {
                PdfContentByte pdfContentByte;
                // Over-content is drawn on top of the page content laid out in the first pass.
                pdfContentByte = stamper1.GetOverContent(i);

                //Footer line, trademarks, logos

                iTextSharp.text.Image image_SMITHS_HIRES_LOGO = GetImage("smiths_hires_logo.png");
                // The logo is scaled to 127×20 points and placed bottom-left at x 30, y 95 - 20 =
                // 75, so its top sits at y 95, just under the rule at y 100. It is reloaded from
                // resources on every page.
                image_SMITHS_HIRES_LOGO.ScaleAbsolute(127, 20);
                image_SMITHS_HIRES_LOGO.SetAbsolutePosition(30, 95 - image_SMITHS_HIRES_LOGO.ScaledHeight);
                pdfContentByte.AddImage(image_SMITHS_HIRES_LOGO);

                //Gardezo Logo
                iTextSharp.text.Image image_GARDEZO_HIRES_LOGO = GetImage("gardezo_hires_logo.png");
                image_GARDEZO_HIRES_LOGO.ScaleAbsolute(150, 41);
                // This logo goes top-right: with A4 at 595×842 points, x = 595 - 150 - 60 = 385
                // and y = 842 - 20 - 41 = 781. That keeps it inside the 80-point top margin left
                // free in the first pass.
                image_GARDEZO_HIRES_LOGO.SetAbsolutePosition(iTextSharp.text.PageSize.A4.Width - image_GARDEZO_HIRES_LOGO.ScaledWidth - 60, iTextSharp.text.PageSize.A4.Height - 20 - image_GARDEZO_HIRES_LOGO.ScaledHeight);

                pdfContentByte.AddImage(image_GARDEZO_HIRES_LOGO);

                //Page footer 

                pdfContentByte.BeginText();

                // Text operators must sit between BeginText and EndText, and each SetTextMatrix
                // places the next ShowText at absolute page coordinates. The page number starts at
                // x = 595 / 2 - 30 = 297.5 on A4, y 85. The Report_PageNumber format takes {0} as
                // the page and {1} as the total.
                pdfContentByte.SetColorFill(new iTextSharp.text.BaseColor(0, 0, 0));
                pdfContentByte.SetFontAndSize(baseFont, 8);
                pdfContentByte.SetTextMatrix(reader.GetPageSize(i).Width / 2 - 30, 85);
                pdfContentByte.ShowText(string.Format(IVAApp.Strings.T("Report_PageNumber"), i,reader.NumberOfPages));

                pdfContentByte.SetColorFill(new iTextSharp.text.BaseColor(66,166,42));
                pdfContentByte.SetFontAndSize(baseFont, 11);
                // A second text line sits at the same height, 135 points in from the right edge,
                // with its own colour and size 11.
                pdfContentByte.SetTextMatrix(reader.GetPageSize(i).Width - 135, 85);
                pdfContentByte.ShowText("www.gardezo.com");

                pdfContentByte.SetFontAndSize(baseFont, 22);
                // A 22-point line of underscores from x 30 at y 100 forms the footer rule along
                // the top of the 100-point bottom margin.
                pdfContentByte.SetTextMatrix(30, 100);
                pdfContentByte.ShowText("________________________________________________");
                pdfContentByte.EndText();

                // The relative widths 90, 90, 160 and 110 add up to TotalWidth 450, so each column
                // gets exactly that many points. TotalWidth must be set for WriteSelectedRows to
                // lay out the table at an absolute position.
                PdfPTable table3 = new PdfPTable(new float[] { 90f, 90, 160f, 110f });
                table3.TotalWidth = 450f;
                table3.DefaultCell.Padding = 2;
                table3.DefaultCell.BorderColor = new iTextSharp.text.BaseColor(164, 165, 167);
                table3.DefaultCell.BorderWidth = 1;
                table3.DefaultCell.HorizontalAlignment = Element.ALIGN_CENTER;

                table3.AddCell(new Phrase(IVAApp.Strings.T("Report_Model"), tableContentsFont));
                table3.AddCell(new Phrase(IVAApp.Strings.T("SerialNumber"), tableContentsFont));
                table3.AddCell(new Phrase(IVAApp.Strings.T("CalibrationDue"), tableContentsFont));
                table3.AddCell(new Phrase(IVAApp.Strings.T("SoftwareFirmwareVersions"), tableContentsFont));

                table3.AddCell(new Phrase(reportModel.InstrumentName, footerFont1));
                table3.AddCell(new Phrase(reportModel.SerialNumber, footerFont1));
                table3.AddCell(new Phrase(reportModel.CalibrationDueDate, footerFont1));
                // Versions print as "software/firmware", or as the software version alone when
                // firmware is null or empty.
                if (!string.IsNullOrEmpty(reportModel.FirmwareVersion))
                {
                    table3.AddCell(new Phrase(reportModel.SoftwareVersion + "/" + reportModel.FirmwareVersion, footerFont1));
                }
                else
                {
                    table3.AddCell(new Phrase(reportModel.SoftwareVersion, footerFont1));
                }

                pdfContentByte.SetColorFill(new iTextSharp.text.BaseColor(0, 0, 0));
                pdfContentByte.SetFontAndSize(baseFont, 12);
                // Writes rows 0 and 1 (the end index is exclusive) with the table's top-left
                // corner at x 80, y 75. The table hangs below the bottom-left logo, whose lower
                // edge is at y 75.
                table3.WriteSelectedRows(0, 2, 80f, 75f, pdfContentByte);
            }

            // Closing the stamper writes out the stamped pages and closes the output file.
            stamper1.Close();
        }
    }
}
