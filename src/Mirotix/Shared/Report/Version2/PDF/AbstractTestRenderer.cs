/*
 * Lays out a state's settings and its test points as iTextSharp tables in a PDF report, leaving
 * headers, column weights and cell contents to subclasses through the abstract Get* hooks. Render
 * is the entry point: it may start a new page, draws the state table only on portrait pages, then
 * hands the test points to RenderTestPoints. Page orientation, read from the document's page size,
 * picks the layout. Portrait packs every test point into one outer table of nested per-point
 * tables, while landscape gives each test, image or plot its own page sized to the space left. The
 * calibration flag set at construction is read by both layouts.
 */
using iTextSharp.text;
using iTextSharp.text.pdf;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mirotix.Platform.Units;

namespace Mirotix.Shared.Report.Version2.PDF
{
   public abstract class AbstractTestRenderer : IContentRenderer
   {
      /// <summary>
      /// When true, every test gets a last-calibrated note, and in portrait this alone forces the
      /// extra plot/calibration row even when no plot file exists.
      /// </summary>
      private bool m_showCalibrated;

      protected abstract String GetStateTitle(State state, PdfStyle style, StringFormatter sf);

      /// <summary>
      /// Item1 holds the header cells and Item2 optional relative widths; RenderState ignores Item2
      /// unless it has at least four entries.
      /// </summary>
      protected abstract Tuple<Object[], Single[]> GetStateColumns(State state, PdfStyle style, StringFormatter sf);

      /// <summary>
      /// Called once per limit with that limit and its unit set, or once with a null limit and an
      /// empty set when the state has no limits.
      /// </summary>
      protected abstract Object[] GetStateData(State state, PdfStyle style, StringFormatter sf, Limit limit, HashSet<Unit> limitUnits, Object[] columns);

      /// <summary>
      /// Item2 may be null for equal widths; portrait layout writes each Item2 entry into the
      /// column after the header at the same position, so both arrays are expected to have the same
      /// length.
      /// </summary>
      protected abstract Tuple<Object[], Single[]> GetTestColumns(State state, PdfStyle style, StringFormatter sf, List<TestPoint> testPoints);

      /// <summary>
      /// Returns the cells that follow the location cell in one portrait row.
      /// </summary>
      protected abstract Object[] GetTestData(State state, PdfStyle style, StringFormatter sf, Test test, Object[] columns);

      protected abstract Tuple<Object[], Single[]> GetTestColumns_Landscape(State state, PdfStyle style, StringFormatter sf, Test test);

      /// <summary>
      /// Returns a rows-by-columns grid for one landscape test, without the location column, which
      /// the caller prepends.
      /// </summary>
      protected abstract Object[,] GetTestData_Landscape(State state, PdfStyle style, StringFormatter sf, Test test, Object[] columns);

      public AbstractTestRenderer(Boolean showCalibrated)
      {
         m_showCalibrated = showCalibrated;
      }

      public virtual void Render(PdfWriter writer, Document document, PdfStyle style, StringFormatter sf, State state, List<TestPoint> testPoints, String assetPath, List<HashSet<Unit>> limitUnits)
      {
         // GetVerticalPosition(true) gives the cursor's height above the page bottom, so the
         // output moves to a fresh page when less than a third of the page is left. Example: on an
         // 842-point-high page the threshold is about 280.7, so a cursor at 250 starts a new page.
         if (writer.GetVerticalPosition(true) < (document.PageSize.Height / 3)) // more than 2/3 consumed
            document.NewPage();

         // Landscape pages skip the state table and show only per-test tables.
         if (state != null && (document.PageSize.Height > document.PageSize.Width)) // portrait mode
            RenderState(document, style, sf, state, testPoints, limitUnits);

         RenderTestPoints(writer, document, style, sf, state, testPoints, assetPath);
      }

      /// <summary>
      /// Builds one titled table with a row per limit, pairing each limit with the unit set at the
      /// same index in limitUnits, so limitUnits needs at least as many entries as state.Limits.
      /// </summary>
      protected virtual void RenderState(Document document, PdfStyle style, StringFormatter sf, State state, List<TestPoint> testPoints, List<HashSet<Unit>> limitUnits)
      {
         Tuple<Object[], Single[]> stateColumns = GetStateColumns(state, style, sf);
         // Weights given for fewer than four columns are ignored: three headers with weights {2,
         // 1, 1} still get {1, 1, 1}.
         Single[] columnWeights = ((stateColumns.Item2 == null) || (stateColumns.Item2.Length < 4)) ? stateColumns.Item1.Select(i => 1.0F).ToArray() : stateColumns.Item2;
         PdfPTable table = style.CreateTable(GetStateTitle(state, style, sf), stateColumns.Item1, columnWeights);

         // With no limits a single row is still drawn, passing a null limit and an empty unit set.
         if (state.Limits.Count == 0)
            style.AddTableRow(table, GetStateData(state, style, sf, null, new HashSet<Unit>(), stateColumns.Item1));
         else
            for (int i = 0; i < state.Limits.Count; i++)
            {
               var limit = state.Limits[i];
               var limitUnit = limitUnits[i];

               var data = GetStateData(state, style, sf, limit, limitUnit, stateColumns.Item1);
               // A null return leaves that limit out of the table.
               if (data != null)
                  style.AddTableRow(table, data);
            }

         document.Add(table);
      }

      /// <summary>
      /// Test points that are neither Test, Image nor Plot produce no output in either layout.
      /// </summary>
      protected virtual void RenderTestPoints(PdfWriter writer, Document document, PdfStyle style, StringFormatter sf, State state, List<TestPoint> testPoints, String assetPath)
      {
         if (document.PageSize.Height > document.PageSize.Width) // portrait mode
         {
            Tuple<Object[], Single[]> stateColumns = GetTestColumns(state, style, sf, testPoints);

            Object[] testsHeaderData = null;

            List<Object> d = new List<Object>(stateColumns.Item1);
            // The location column is prepended, so the table has one more column than the subclass
            // headers.
            d.Insert(0, sf.T("TestPoint"));

            testsHeaderData = d.ToArray();
            Single[] columnWeights = new Single[testsHeaderData.Length];
            columnWeights[0] = 1.0F;

            // Null weights mean equal widths: two headers become 1.5 each after scaling.
            Single[] weights = stateColumns.Item2 ?? stateColumns.Item1.Select(col => 1.0F).ToArray();
            // Subclass weights are rescaled to sum to 3.0 while the location column keeps 1.0, so
            // it takes a quarter of the width. Example: {1, 1, 2} sums to 4, factor 0.75, giving
            // {1, 0.75, 0.75, 1.5}.
            Single total = weights.Sum(), factor = (3.0F / total);
            for (int i = 0; i < weights.Length; i++)
              columnWeights[i + 1] = weights[i] * factor;

            // Outer table: each test point becomes one row holding a nested table that spans every
            // column.
            PdfPTable testPointTable = style.CreateTable(testsHeaderData, columnWeights);

            foreach (var testPoint in testPoints)
            {
               var test = testPoint as Test;
               if (test != null)
               {
                  // The nested table reuses the outer weights so its cells line up under the outer
                  // headers.
                  var testTable = style.CreateTable(columnWeights);
                  // Counts sub-rows so the location cell can span them all: the data row, plus a
                  // plot/calibration row, plus a comment row. Example: a plot on disk and a
                  // comment give 3.
                  var rows = 1;

                  // This condition has to match the one guarding the plot row below, or the
                  // location cell's row span would differ from the rows actually added.
                  if ((test.Assets.ContainsKey("Plot") && !String.IsNullOrEmpty(test.Assets["Plot"]) && File.Exists(Path.Combine(assetPath, test.Assets["Plot"]))) || m_showCalibrated)
                     rows++;
                  if (!String.IsNullOrWhiteSpace(test.Comment))
                     rows++;

                  List<Object> testData = new List<Object>();
                  List<Int32> rowSpan = new List<Int32>();

                  testData.Add(style.CreateLocationPhrase(String.Join(", ", testPoint.Tags), testPoint.Location));
                  rowSpan.Add(rows);
                  // Only the location cell spans several rows; the loop gives every data cell a
                  // span of one.
                  testData.AddRange(GetTestData(state, style, sf, test, stateColumns.Item1));
                  for (int i = 1; i < testData.Count; i++)
                     rowSpan.Add(1);

                  style.AddTableRow(testTable, testData.ToArray(), rowSpans: rowSpan.ToArray());

                  if ((test.Assets.ContainsKey("Plot") && !String.IsNullOrEmpty(test.Assets["Plot"]) && File.Exists(Path.Combine(assetPath, test.Assets["Plot"]))) || m_showCalibrated)
                  {
                     Paragraph p = new Paragraph();
                     p.Font = style.P;

                     // The plot image itself is optional inside this row, since showCalibrated
                     // alone can create the row.
                     if (test.Assets.ContainsKey("Plot") && !String.IsNullOrEmpty(test.Assets["Plot"]) && File.Exists(Path.Combine(assetPath, test.Assets["Plot"])))
                     {
                        iTextSharp.text.Image image = iTextSharp.text.Image.GetInstance(Path.Combine(assetPath, test.Assets["Plot"]));
                        // Fits the plot within 310 by 800 points, keeping its aspect ratio.
                        image.ScaleToFit(310F, 800F);

                        // With a Data file on disk the image goes through EmbedAndAnnotateImage
                        // with that file's path; otherwise it is placed as a plain inline chunk.
                        if (test.Assets.ContainsKey("Data") && File.Exists(Path.Combine(assetPath, test.Assets["Data"])))
                           p.Add(style.EmbedAndAnnotateImage(image, writer, Path.Combine(assetPath, test.Assets["Data"])));
                        else
                           p.Add(new Chunk(image, 0, 0, true));

                        p.Add(Chunk.Newline);
                     }

                     // Trace-math and last-calibrated texts share one line, joined by a comma and
                     // three spaces; trace math therefore only appears when this row exists.
                     var calibrated = new List<String>();
                     if (!String.IsNullOrWhiteSpace(test.TraceMath))
                        calibrated.Add(sf.FormatTraceMath(test));
                     if (m_showCalibrated)
                        calibrated.Add(sf.FormatLastCalibrated(test));

                     if (calibrated.Count > 0)
                        p.Add(new Phrase(String.Join(",   ", calibrated), style.P));

                     // Spans every column except the location column, which the location cell's
                     // row span already covers.
                     style.AddTableRow(testTable, new PdfPCell[] { style.CreateCell(p) }, colSpans: new[] { testsHeaderData.Length - 1 });
                  }

                  if (!String.IsNullOrWhiteSpace(test.Comment))
                  {
                     var cell = style.CreateCommentCell(test.Comment);
                     cell.Colspan = testsHeaderData.Length - 1;
                     testTable.AddCell(cell);
                  }

                  // The nested table becomes a single outer cell spanning every column.
                  style.AddTableRow(testPointTable, new PdfPTable[] { testTable }, colSpans: new[] { testsHeaderData.Length });
               }
               else
               {
                  // Image points get a location cell, the picture or an 'ImageUnavailable' text
                  // when the file is missing, a timestamp caption and an optional comment.
                  Image image = testPoint as Image;
                  if (image != null)
                  {
                     var imageTable = style.CreateTable(columnWeights);
                     var rows = 2;

                     if (!String.IsNullOrWhiteSpace(image.Comment))
                        rows++;

                     PdfPCell cell = style.CreateCell(style.CreateLocationPhrase(String.Join(", ", testPoint.Tags), testPoint.Location));
                     cell.Rowspan = rows;
                     imageTable.AddCell(cell);

                     var filePath = Path.Combine(assetPath, image.FileName);
                     if (File.Exists(filePath))
                        cell = style.CreateCell(Image.GetReduced(filePath, 600, 800));
                     else
                        cell = style.CreateCell(sf.T("ImageUnavailable"));
                     cell.Border = 0;
                     cell.Colspan = testsHeaderData.Length;
                     imageTable.AddCell(cell);

                     // The timestamp is a small borderless centered caption in the Subscript font
                     // under the picture.
                     imageTable.AddCell(new PdfPCell(new Phrase(sf.FormatDateTime(testPoint.Time, " "), style.Subscript)) { Border = 0, Colspan = testsHeaderData.Length - 1, HorizontalAlignment = PdfPCell.ALIGN_CENTER, Padding = 0, PaddingBottom = 3 });

                     if (!String.IsNullOrWhiteSpace(image.Comment))
                     {
                        var cc = style.CreateCommentCell(image.Comment);
                        cc.Colspan = testsHeaderData.Length - 1;
                        imageTable.AddCell(cc);
                     }

                     style.AddTableRow(testPointTable, new PdfPTable[] { imageTable }, colSpans: new[] { testsHeaderData.Length });
                  }
                  else
                  {
                     Plot plot = testPoint as Plot;
                     // A plot without its image on disk is skipped, as in landscape.
                     if (plot != null && plot.Assets.ContainsKey("Plot") && File.Exists(Path.Combine(assetPath, plot.Assets["Plot"])))
                     {
                        // Same layout as an image point, but the picture comes from the Plot asset
                        // at up to 310 by 800 points and may carry an embedded Data file.
                        var plotTable = style.CreateTable(columnWeights);
                        var rows = 2;

                        if (!String.IsNullOrWhiteSpace(plot.Comment))
                           rows++;

                        PdfPCell cell = style.CreateCell(style.CreateLocationPhrase(String.Join(", ", testPoint.Tags), testPoint.Location));
                        cell.Rowspan = rows;
                        plotTable.AddCell(cell);

                        Paragraph p = new Paragraph();
                        p.Font = style.P;
                        iTextSharp.text.Image pi = iTextSharp.text.Image.GetInstance(Path.Combine(assetPath, plot.Assets["Plot"]));
                        pi.ScaleToFit(310F, 800F);

                        if (plot.Assets.ContainsKey("Data") && File.Exists(Path.Combine(assetPath, plot.Assets["Data"])))
                           p.Add(style.EmbedAndAnnotateImage(pi, writer, Path.Combine(assetPath, plot.Assets["Data"])));
                        else
                           p.Add(new Chunk(pi, 0, 0, true));

                        style.AddTableRow(plotTable, new PdfPCell[] { style.CreateCell(p) }, colSpans: new[] { testsHeaderData.Length - 1 });

                        plotTable.AddCell(new PdfPCell(new Phrase(sf.FormatDateTime(testPoint.Time, " "), style.Subscript)) { Border = 0, Colspan = testsHeaderData.Length - 1, HorizontalAlignment = PdfPCell.ALIGN_CENTER, Padding = 0, PaddingBottom = 3 });

                        if (!String.IsNullOrWhiteSpace(plot.Comment))
                        {
                           var cc = style.CreateCommentCell(plot.Comment);
                           cc.Colspan = testsHeaderData.Length - 1;
                           plotTable.AddCell(cc);
                        }

                        style.AddTableRow(testPointTable, new PdfPTable[] { plotTable }, colSpans: new[] { testsHeaderData.Length });
                     }
                  }
               }
            }

            // The outer table is added to the document only once all points are in it.
            document.Add(testPointTable);
         }
         else // landscape mode - one page per test point
         {
            foreach (var testPoint in testPoints)
            {
               Test test = testPoint as Test;
               if (test != null)
               {
                  // Each test starts on its own page.
                  document.NewPage();

                  var stateColumns = GetTestColumns_Landscape(state, style, sf, test);
                  Object[] testsHeaderData = null;
                  List<Object> d = new List<Object>(stateColumns.Item1);
                  d.Insert(0, sf.T("TestPoint"));
                  testsHeaderData = d.ToArray();
                  Single[] columnWeights = new Single[testsHeaderData.Length];
                  columnWeights[0] = 1.0F;
                  // Landscape uses subclass weights only when they exist and there are more than
                  // four headers, then scales them to sum to 6.0 beside the location column's 1.0,
                  // which therefore takes a seventh of the width.
                  Single[] weights = ((stateColumns.Item2 != null) && stateColumns.Item1.Length > 4) ? stateColumns.Item2 : stateColumns.Item1.Select(col => 1.0F).ToArray();
                  Single total = weights.Sum(), factor = (6.0F / total);
                  for (int i = 0; i < weights.Length; i++)
                     columnWeights[i + 1] = weights[i] * factor;

                  var testData = GetTestData_Landscape(state, style, sf, test, stateColumns.Item1);
                  // Copies the subclass grid one column to the right; only row 0 gets the location
                  // phrase, and later rows keep a null there. Example: a 2 by 9 grid becomes 2 by
                  // 10.
                  var tableData = new Object[testData.GetLength(0), testData.GetLength(1) + 1];
                  tableData[0, 0] = style.CreateLocationPhrase(String.Join(", ", testPoint.Tags), testPoint.Location);
                  for (int r = 0; r < testData.GetLength(0); r++)
                     for (int c = 0; c < testData.GetLength(1); c++)
                        tableData[r, c + 1] = testData[r, c];
                  testData = null;

                  // Unlike portrait, each landscape test table carries the state title.
                  PdfPTable testPointTable = style.CreateTable(GetStateTitle(state, style, sf), testsHeaderData, columnWeights);
                  style.AddTableRow(testPointTable, tableData);
                  document.Add(testPointTable);

                  // The comment follows the table as its own paragraph.
                  if (!String.IsNullOrWhiteSpace(test.Comment))
                     document.Add(style.CreateComment(test.Comment));

                  // Collected before the plot so the plot height can reserve room for this line.
                  var calibrated = new List<String>();
                  if (!String.IsNullOrWhiteSpace(test.TraceMath))
                     calibrated.Add(sf.FormatTraceMath(test));
                  if (m_showCalibrated)
                     calibrated.Add(sf.FormatLastCalibrated(test));

                  if (test.Assets.ContainsKey("Plot") && !String.IsNullOrEmpty(test.Assets["Plot"]) && File.Exists(Path.Combine(assetPath, test.Assets["Plot"])))
                  {
                     float spacingBefore = 5.0f;
                     // Plot height is what remains below the table: cursor minus bottom margin
                     // minus the 5-point spacing, less 40 more when calibration text follows.
                     // Example: cursor 400 and bottom margin 36 give 359, or 319 with text.
                     float v = writer.GetVerticalPosition(true);
                     // Width is the page width less the margin on each side.
                     float w = document.PageSize.Width - (2 * style.Margin);
                     float h = (v - style.MarginBottom - spacingBefore);
                     // there must be room leftover for the results to be printed (40 units)
                     if (calibrated.Any()) // are potential calibrated results to be printed
                        h -= (40);

                     iTextSharp.text.Image pi = iTextSharp.text.Image.GetInstance(Path.Combine(assetPath, test.Assets["Plot"]));
                     pi.ScaleToFit(w, h);

                     Paragraph piP;
                     if (test.Assets.ContainsKey("Data") && File.Exists(Path.Combine(assetPath, test.Assets["Data"])))
                       piP = new Paragraph(style.EmbedAndAnnotateImage(pi, writer, Path.Combine(assetPath, test.Assets["Data"])));
                     else
                       piP = new Paragraph(new Chunk(pi, 0, 0, true) { Font = style.P });
                     piP.SpacingBefore = spacingBefore;
                     piP.Alignment = PdfPCell.ALIGN_CENTER;

                     document.Add(piP);
                  }

                  if (calibrated.Any())
                  {
                     Paragraph p = new Paragraph();
                     p.Add(new Phrase(String.Join(",   ", calibrated), style.P));
                     p.Alignment = iTextSharp.text.Rectangle.ALIGN_CENTER;
                     document.Add(p);
                  }
               }
               else
               {
                  // Image points whose file is missing get no page in landscape, whereas portrait
                  // prints 'ImageUnavailable'.
                  Image image = testPoint as Image;
                  if (image != null && File.Exists(Path.Combine(assetPath, image.FileName)))
                  {
                     document.NewPage();
                     // The comment goes above the picture, so it is already subtracted from the
                     // remaining height read below.
                     if (!String.IsNullOrWhiteSpace(image.Comment))
                        document.Add(style.CreateComment(image.Comment));

                     float headerHeight = 5.0F;
                     float spacingBefore = 8.0F;
                     float spacingBetween = 3.0F;
                     float footerSpacing = 5.0f;

                     float v = writer.GetVerticalPosition(true);
                     float w = document.PageSize.Width - (2 * style.Margin);
                     // Available height takes 21 points of fixed spacing (5 + 8 + 3 + 5) off the
                     // space between the cursor and the bottom margin.
                     float h = (v - style.MarginBottom - headerHeight - spacingBefore - spacingBetween - footerSpacing);

                     // The picture is requested at twice the target width and height, then scaled
                     // to fit w by h.
                     iTextSharp.text.Image pi = Image.GetReduced(Path.Combine(assetPath, image.FileName), (int)w * 2, (int)h * 2);
                     pi.ScaleToFit(w, h);

                     // Paragraph leading is 3 points, with 5 points of spacing before it.
                     Paragraph p = new Paragraph(spacingBetween);
                     p.Font = style.P;
                     p.Alignment = PdfPCell.ALIGN_CENTER;
                     p.SpacingBefore = headerHeight;
                     p.Add(new Chunk(pi, 0, 0, true) { Font = style.P });
                     p.Add(new Chunk("\n", style.P));
                     p.Add(new Chunk("\n", style.P));
                     p.Add(new Chunk("\n", style.P));
                     // spacingBefore (8) doubles as the timestamp's font size; the timestamp sits
                     // three line breaks below the picture.
                     p.Add(new Phrase(spacingBetween, sf.FormatDateTime(testPoint.Time, " "), new iTextSharp.text.Font(style.BaseFont, spacingBefore)));

                     document.Add(p);
                  }
                  else
                  {
                     Plot plot = testPoint as Plot;
                     // Plots without a Plot asset file on disk get no page.
                     if (plot != null && plot.Assets.ContainsKey("Plot") && File.Exists(Path.Combine(assetPath, plot.Assets["Plot"])))
                     {
                        document.NewPage();
                        if (!String.IsNullOrWhiteSpace(plot.Comment))
                           document.Add(style.CreateComment(plot.Comment));

                        float headerHeight = 5.0F;
                        float spacingBefore = 8.0F;
                        float spacingBetween = 3.0F;
                        float footerSpacing = 5.0f;

                        float v = writer.GetVerticalPosition(true);
                        float w = document.PageSize.Width - (2 * style.Margin);
                        float h = (v - style.MarginBottom - headerHeight - spacingBefore - spacingBetween - footerSpacing);

                        // Unlike image points, plots are loaded without reduction and may carry
                        // the Data attachment.
                        iTextSharp.text.Image pi = iTextSharp.text.Image.GetInstance(Path.Combine(assetPath, plot.Assets["Plot"]));
                        pi.ScaleToFit(w, h);

                        var p = new Paragraph(spacingBetween);
                        p.Font = style.P;
                        p.Alignment = PdfPCell.ALIGN_CENTER;
                        p.SpacingBefore = headerHeight;
                        if (plot.Assets.ContainsKey("Data") && File.Exists(Path.Combine(assetPath, plot.Assets["Data"])))
                           p.Add(style.EmbedAndAnnotateImage(pi, writer, Path.Combine(assetPath, plot.Assets["Data"])));
                        else
                           p.Add(new Chunk(pi, 0, 0, true) { Font = style.P });
                        p.Add(new Chunk("\n", style.P));
                        p.Add(new Chunk("\n", style.P));
                        p.Add(new Chunk("\n", style.P));
                        p.Add(new Phrase(spacingBetween, sf.FormatDateTime(testPoint.Time, " "), new iTextSharp.text.Font(style.BaseFont, spacingBefore)));

                        document.Add(p);
                     }
                  }
               }
            }
         }
      }

      protected static Boolean StateHasBand(State state)
      {
         // True when Band holds any non-blank text.
         return !String.IsNullOrWhiteSpace(state.Band);
      }

      protected static Boolean LimitsHaveNames(State state)
      {
         // True when at least one limit has a non-blank name, so a single named limit is enough to
         // add a name column for every row.
         return state.Limits.Find(limit => !String.IsNullOrWhiteSpace(limit.Name)) != null;
      }
   }
}
