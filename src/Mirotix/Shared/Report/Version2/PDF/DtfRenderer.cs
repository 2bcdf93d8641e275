/*
 * Renders distance-to-fault results by filling the base renderer's hooks and adding a second state
 * table of sweep settings. In portrait, Render prints the limit table only when limits exist, then
 * the sweep table, titled only when no limit table precedes it, then the shared test-point layout;
 * in landscape the sweep settings are folded into each test's own row. Column builders drop the
 * cable-loss column when the state has no cable-loss value and the band or name column when no
 * limit is named, and the matching data builders drop the same positions so cells stay under their
 * headers.
 */
using iTextSharp.text;
using iTextSharp.text.pdf;
using System;
using System.Collections.Generic;
using System.Linq;
using Mirotix.Platform.Units;

namespace Mirotix.Shared.Report.Version2.PDF
{
   public class DtfRenderer : AbstractTestRenderer
   {
      /// <summary>
      /// Passing true makes every test show its last-calibrated text and makes portrait layout
      /// always add the plot/calibration row.
      /// </summary>
      public DtfRenderer() : base(true)
      {
      }

      protected override String GetStateTitle(State state, PdfStyle style, StringFormatter sf)
      {
         // The translated DTF test type name, upper-cased with the formatter's culture.
         return sf.T(Report.TestTypeName[TestType.DTF]).ToUpper(sf.Culture);
      }

      public override void Render(PdfWriter writer, Document document, PdfStyle style, StringFormatter sf, State state, List<TestPoint> testPoints, String assetPath, List<HashSet<Unit>> limitUnits)
      {
         if (writer.GetVerticalPosition(true) < (document.PageSize.Height / 3)) // more than 2/3 consumed
            document.NewPage();

         if (state != null && (document.PageSize.Height > document.PageSize.Width)) // portrait mode
         {
            // The base limit table is drawn only when limits exist, so GetStateData is never
            // called from here with the null limit the base passes for a state without limits.
            Boolean hasLimits = state.Limits.Count > 0;
            if (hasLimits)
               RenderState(document, style, sf, state, testPoints, limitUnits);

            RenderSecondStateTable(writer, document, style, sf, state, testPoints, !hasLimits);
         }

         RenderTestPoints(writer, document, style, sf, state, testPoints, assetPath);
      }

      protected override Tuple<Object[], Single[]> GetStateColumns(State state, PdfStyle style, StringFormatter sf)
      {
         List<Object> stateHeaderData = new List<object>() { sf.T("Band"), sf.T("Range"), sf.T("Threshold") };

         // No widths are returned, so RenderState gives each column equal weight.
         if (!LimitsHaveNames(state))
            stateHeaderData.RemoveAt(0);

         return new Tuple<Object[], Single[]>(stateHeaderData.ToArray(), null);
      }

      protected override Object[] GetStateData(State state, PdfStyle style, StringFormatter sf, Limit limit, HashSet<Unit> limitUnits, Object[] columns)
      {
         // Cell order matches GetStateColumns: name, range, threshold, with the name removed under
         // the same condition.
         List<Object> limitRow = new List<Object>() { limit.Name, sf.FormatDistance(limit.Range), sf.FormatRefCoThreshold(limit, limitUnits, state.TestType, " ") };

         if (!LimitsHaveNames(state))
            limitRow.RemoveAt(0);

         return limitRow.ToArray();
      }

      protected override Tuple<Object[], Single[]> GetTestColumns(State state, PdfStyle style, StringFormatter sf, List<TestPoint> testPoints)
      {
         // In portrait the fixed weights 0.5, 1.5, 0.4 (sum 2.4, factor 1.25) scale to 0.625,
         // 1.875, 0.5 beside the location column's 1.0.
         if (state.Limits.Count > 0)
            return new Tuple<object[], Single[]>(new Object[] { sf.T("Time"), sf.FormatResultsTitle(state.UniqueLimitTypes), sf.T("Result") }, new[] { 0.5F, 1.5F, 0.4F });

         // Without limits only Time and Peak are shown, at equal widths.
         return new Tuple<Object[], Single[]>(new Object[] { sf.T("Time"), sf.T("Peak") }, null);
      }

      protected override Object[] GetTestData(State state, PdfStyle style, StringFormatter sf, Test test, object[] columns)
      {
         List<Object> testData = null;
         if (state.Limits.Count > 0)
         {
            testData = new List<object>();
            testData.Add(sf.FormatDateTime(test.Time, " "));

            // Per-limit results sit in a nested two-column table inside one cell: a label (the
            // limit's name, or its range when unnamed) and the result over its distance.
            var refCoTable = style.CreateTable(new[] { 2.0F, 1.5F });
            // Results are paired with limits by index, so Results must not outnumber Limits.
            for (int i = 0; i < test.Results.Count; i++)
            {
               var limit = state.Limits[i];
               var result = test.Results[i];
               var cell = style.CreateCell(!String.IsNullOrWhiteSpace(limit.Name) ? limit.Name : sf.FormatDistance(limit.Range));
               // The first row loses its top border and the last limit's row its bottom border,
               // leaving the enclosing cell's border as the outer edge.
               if (i == 0)
                  cell.DisableBorderSide(PdfPCell.TOP_BORDER);
               if (i == (state.Limits.Count - 1))
                  cell.DisableBorderSide(PdfPCell.BOTTOM_BORDER);
               refCoTable.AddCell(cell);
               cell = style.CreateCell(style.CreateSuperSub(sf.FormatRefCoResult(limit, result, state.TestType).Split('\n'), sf.FormatDistance(limit, result).Split('\n')));
               if (i == 0)
                  cell.DisableBorderSide(PdfPCell.TOP_BORDER);
               if (i == (state.Limits.Count - 1))
                  cell.DisableBorderSide(PdfPCell.BOTTOM_BORDER);
               refCoTable.AddCell(cell);
            }

            testData.Add(refCoTable);

            // Overall pass/fail across all results, in the H1 font.
            testData.Add(new Phrase(sf.FormatPassFailString(test.Results, true), style.H1));
         }
         else
         {
            // Only the first result's maximum is shown; an empty Results list makes First throw
            // InvalidOperationException.
            var result = test.Results.First();

            var evenColumns = new List<Object>();
            evenColumns.Add(sf.FormatDateTime(test.Time, " "));
            evenColumns.Add(style.CreateSuperSub(sf.FormatRefCo(result.Maximum, result.Unit, state.TestType, result.Unit, true).Split('\n'), sf.FormatDistance(result.Maximum).Split('\n')));

            testData = evenColumns;
         }

         return testData.ToArray();
      }

      /// <summary>
      /// Single-row table of sweep range, cable loss, window, velocity factor and range.
      /// </summary>
      private void RenderSecondStateTable(PdfWriter writer, Document document, PdfStyle style, StringFormatter sf, State state, List<TestPoint> testPoints, Boolean showTitle)
      {
         Object[] headerData = null;
         var stateTitle = showTitle ? sf.T("DistanceToFault").ToUpper(sf.Culture) : null;

         List<Object> d = new List<Object>()
         {
            sf.T("SweepRange"),
            sf.T("CableLoss"),
            sf.T("Window"),
            sf.T("VelocityFactor"),
            sf.T("Range")
         };
         List<Single> cellWidths = new List<Single>() { 1.3F, 1.0F, 1.0F, 1.0F, 1.0F };
         // Without a cable-loss value, index 1 is removed from both headers and widths, and from
         // the data row further down.
         if (!state.CableLoss_dB_per_m.HasValue)
         {
            d.RemoveAt(1);
            cellWidths.RemoveAt(1);
         }
         headerData = d.ToArray();

         PdfPTable stateTable = style.CreateTable(stateTitle, headerData, cellWidths.ToArray());
         List<Object> stateData = new List<object>()
         {
            sf.FormatRxFrequency(null, state, "\n"),
            sf.FormatCableLoss(state),
            state.Window,
            sf.FormatVelocityFactor(state.VF),
            sf.FormatDistance(state)
         };
         if (!state.CableLoss_dB_per_m.HasValue)
            stateData.RemoveAt(1);

         style.AddTableRow(stateTable, stateData.ToArray());

         document.Add(stateTable);
      }

      protected override Tuple<Object[], Single[]> GetTestColumns_Landscape(State state, PdfStyle style, StringFormatter sf, Test test)
      {
         List<Object> headerData = null;
         List<Single> cellWidths = null;

         // Both lists keep more than four entries even after removals (at least 8 with limits, 6
         // without), so the base always applies these widths in landscape.
         if (state.Limits.Count > 0)
         {
            headerData = new List<object>() { sf.T("Time"), sf.T("SweepRange"), sf.T("CableLoss"), sf.T("Window"), sf.T("VF"), sf.T("Name"), sf.T("Range"), sf.T("Threshold"),
               sf.FormatResultsTitle(state.UniqueLimitTypes), sf.T("Result")};
            cellWidths = new List<Single>() { 1.0F, 1.2F, 0.8F, 1.0F, 0.7F, 1.4F, 1.4F, 1.4F, 1.2F, 0.8F };

            // Name (index 5) is removed before cable loss (index 2), since removing index 2 first
            // would shift Name to index 4.
            if (!LimitsHaveNames(state))
            {
               headerData.RemoveAt(5);
               cellWidths.RemoveAt(5);
            }

            if (!state.CableLoss_dB_per_m.HasValue)
            {
               headerData.RemoveAt(2);
               cellWidths.RemoveAt(2);
            }
         }
         else
         {
            headerData = new List<object>() { sf.T("Time"), sf.T("SweepRange"), sf.T("CableLoss"), sf.T("Window"), sf.T("VF"), sf.T("Range"), sf.T("Peak") };
            cellWidths = new List<Single>() { 0.8F, 1.2F, 0.8F, 1.0F, 0.8F, 0.8F, 0.8F };

            if (!state.CableLoss_dB_per_m.HasValue)
            {
               headerData.RemoveAt(2);
               cellWidths.RemoveAt(2);
            }
         }

         return new Tuple<Object[], float[]>(headerData.ToArray(), cellWidths.ToArray());
      }

      protected override Object[,] GetTestData_Landscape(State state, PdfStyle style, StringFormatter sf, Test test, Object[] columns)
      {
         // Column count mirrors GetTestColumns_Landscape: 8 fixed columns with limits or 6
         // without, plus one each for cable loss and limit names. Example: two named limits with
         // cable loss give a 2 by 10 grid.
         int numberOfRows = Math.Max(1, state.Limits.Count);
         int length = state.Limits.Count > 0 ? 8 : 6;
         if (state.CableLoss_dB_per_m.HasValue)
            length++;
         if (LimitsHaveNames(state))
            length++;
         var tableData = new Object[numberOfRows, length];
         var row = 0;
         var col = 0;

         // State-wide cells fill row 0 only; later rows leave them null.
         var firstResult = test.Results.First();
         tableData[row, col++] = sf.FormatDateTime(test.Time, " ");
         tableData[row, col++] = sf.FormatRxFrequency(null, state, "\n");
         if (state.CableLoss_dB_per_m.HasValue)
            tableData[row, col++] = sf.FormatCableLoss(state);
         tableData[row, col++] = state.Window;
         tableData[row, col++] = sf.FormatVelocityFactor(state.VF);

         if (state.Limits.Count == 0)
         {
            tableData[row, col++] = sf.FormatDistance(state.Distance_m);
            tableData[row, col++] = style.CreateSuperSub(sf.FormatRefCo(firstResult.Maximum, firstResult.Unit, state.TestType, firstResult.Unit, true), sf.FormatDistance(firstResult.Maximum));
         }
         else
         {
            var first_col = col;
            for (; row < state.Limits.Count; row++)
            {
               // Each limit row restarts at the first per-limit column.
               col = first_col;
               var limit = state.Limits[row];
               var result = test.Results[row];

               if (LimitsHaveNames(state))
                  tableData[row, col++] = limit.Name;

               tableData[row, col++] = sf.FormatDistance(limit.Range);
               // This threshold uses the limit's own unit rather than the per-limit unit set used
               // by the portrait state table.
               tableData[row, col++] = sf.FormatRefCoThreshold(limit, state.TestType, limit.Unit);
               tableData[row, col++] = style.CreateSuperSub(sf.FormatRefCoResult(limit, result, state.TestType).Split('\n'), sf.FormatDistance(limit, result).Split('\n'));
            }

            // After the loop col points at the last column, where the pass/fail verdict goes, in
            // row 0 only. Example: in the 2 by 10 grid above it lands at [0, 9].
            tableData[0, col] = new Phrase(sf.FormatPassFailString(test.Results, true), style.H1);
         }

         return tableData;
      }
   }
}
