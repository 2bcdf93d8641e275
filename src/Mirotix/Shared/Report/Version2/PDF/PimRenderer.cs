/*
 * Supplies column headings, relative widths and cell values for PIM results, as overrides of
 * AbstractTestRenderer. It covers one summary row per state, one row per test in portrait, and a
 * single-row block per test in landscape. Each data method must return its values in the same
 * order and count as its matching column method. When no result carries either power, the P1/P2
 * heading is dropped, and the data methods drop the cell at the same position. Only a state's
 * first limit and a test's first result are shown, and missing ones give empty strings.
 */
using iTextSharp.text;
using iTextSharp.text.pdf;
using System;
using System.Collections.Generic;
using System.Linq;
using Mirotix.Platform.Units;

namespace Mirotix.Shared.Report.Version2.PDF
{
  public class PimRenderer : AbstractTestRenderer
  {
    public PimRenderer()
      : base(false)
    {

    }

    protected override string GetStateTitle(State state, PdfStyle style, StringFormatter sf)
    {
      return sf.T(Report.TestTypeName[TestType.PIM]);
    }

    protected override Tuple<object[], float[]> GetStateColumns(State state, PdfStyle style, StringFormatter sf)
    {
      return new Tuple<object[], float[]>(
          new object[] {
            sf.T("Band"),
            sf.T("ToneFrequencies"),
            sf.T("PowerSetpoints"),
            sf.FormatIMxFrequencyString(state),
            sf.T("Threshold"),
        },

    new float[] { 0.8f, 1.3f, 0.8f, 1.3f, 0.8f }
    );
    }

    protected override object[] GetStateData(State state, PdfStyle style, StringFormatter sf, Limit limit, HashSet<Unit> limitUnits, object[] columns)
    {
      // Works on a copy, so the caller's limitUnits set is not changed, and a dBc unit is shown as
      // dBm in the setpoints. Example: {dBc} becomes {dBm}, and {dBm, dBc} becomes {dBm}. The
      // threshold still receives the original units.
      HashSet<Unit> units = new HashSet<Unit>(limitUnits);
      if (units.Remove(Unit.dBc)) units.Add(Unit.dBm);

      return new object[] {
        state.Band,
        sf.FormatToneFrequencies(state, "\n"),
        sf.FormatPowerSetpoints(state, units, "\n", "/"),

        sf.FormatRxFrequency(limit, state, " "),
        limit != null ? sf.FormatPimThreshold(state, limit, limitUnits, " ") : ""
      };
    }

    protected override Tuple<object[], float[]> GetTestColumns(State state, PdfStyle style, StringFormatter sf, List<TestPoint> testPoints)
    {
      List<object> columns = new List<object>() {
            sf.T("Time"),
            string.Format("{0}\n{1}", sf.T("P1"), sf.T("P2")),
            sf.FormatResultsTitle(state == null ? new List<LimitType>() : state.UniqueLimitTypes),
            sf.T("Result")
        };

      // Drops P1/P2 at index 1 only when no Test in testPoints has a result with P1 or P2; other
      // TestPoint kinds are ignored. GetTestData detects the drop by a column count of 3, so
      // adding a column here means changing that check.
      if (testPoints.Find(t => t is Test && ((Test)t).Results.Find(r => r.P1_dBm.HasValue || r.P2_dBm.HasValue) != null) == null)
      {
        columns.RemoveAt(1);
      }

      return new Tuple<object[], float[]>(columns.ToArray(), null);
    }

    protected override object[] GetTestData(State state, PdfStyle style, StringFormatter sf, Test test, object[] columns)
    {
      Limit limit = state.Limits.FirstOrDefault();
      TestResult result = test.Results.FirstOrDefault();

      List<object> data = new List<object>() {
          sf.FormatDateTime(test.Time, "\n"),
            // P1 - P2
            (result != null && (result.P1_dBm.HasValue || result.P2_dBm.HasValue)) ? sf.FormatPowers(result, TestType.PIM, "\n") : "",
            // PIM results
            (limit != null && result != null) ? sf.FormatPimResult(state, limit, result) : "",
            // Constraint
            result != null ? new Phrase(sf.FormatPassFailString(result, true), style.H1) : ""
        };

      List<object> rowData = data;
      if (columns.Length == 3)
      {
        rowData.RemoveAt(1);
      }

      return rowData.ToArray();
    }

    protected override Tuple<object[], float[]> GetTestColumns_Landscape(State state, PdfStyle style, StringFormatter sf, Test test)
    {
      TestResult result = test.Results.FirstOrDefault();

      List<object> columns = new List<object>() { 
                sf.T("Time"), sf.T("Band"), sf.T("ToneFrequencies"), sf.T("PowerSetpoints"),
                sf.FormatIMxFrequencyString(state), string.Format("{0}\n{1}", sf.T("P1"), sf.T("P2")),
                sf.FormatResultsTitle(state.UniqueLimitTypes), sf.T("Threshold"), sf.T("Result")
            };

      List<float> widths = new List<float>() { 0.66f, 0.5f, 1.16f, 0.6f, 0.66f, 0.6f, 0.66f, 0.66f, 0.5f };

      // Decided from this test's first result alone, so another test in the same report may still
      // show the column. Index 5 is removed from columns and widths together so the two lists keep
      // the same length.
      if (result == null || (!result.P1_dBm.HasValue && !result.P2_dBm.HasValue))
      {
        columns.RemoveAt(5);
        widths.RemoveAt(5);
      }

      return new Tuple<object[], float[]>(columns.ToArray(), widths.ToArray());
    }

    protected override object[,] GetTestData_Landscape(State state, PdfStyle style, StringFormatter sf, Test test, object[] columns)
    {
      Limit limit = state.Limits.FirstOrDefault();
      TestResult result = test.Results.FirstOrDefault();

      List<object> columnData = new List<object>() {
            sf.FormatDateTime(test.Time, "\n"), state.Band, sf.FormatToneFrequencies(state, "\n"),
            sf.FormatPowerSetpoints(state, result == null ? default(Unit?) : result.Unit, "\n"),
            sf.FormatRxFrequency(limit, state, "\n"),
            // RF Level -> P1/P2
            (result != null && (result.P1_dBm.HasValue || result.P2_dBm.HasValue)) ? sf.FormatPowers(result, TestType.PIM, "\n") : "",
            // PIM Results
            (limit != null && result != null) ? sf.FormatPimResult(state, limit, result) : "",
            // PIM Pass/Fail
            (limit != null && result != null) ? sf.FormatPimThreshold(state, limit, result.Unit) : "",
            // Result string
            result != null ? new Phrase(sf.FormatPassFailString(result, true), style.H1) : ""
        };

      // Uses the same condition and index as GetTestColumns_Landscape, which keeps each cell under
      // its heading.
      if (result == null || (!result.P1_dBm.HasValue && !result.P2_dBm.HasValue))
      {
        columnData.RemoveAt(5);
      }

      // The values are returned as the single row of a two-dimensional array.
      object[,] data = new object[1, columnData.Count];
      for(int i = 0; i < columnData.Count; i ++)
      {
        data[0, i] = columnData[i];
      }

      return data;
    }
  }
}
