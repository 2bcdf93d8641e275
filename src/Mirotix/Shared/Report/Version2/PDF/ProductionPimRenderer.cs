/*
 * Supplies PIM report columns and cells for production tests, with the stimulus and response ports
 * in place of the test time. Each data method must match its column method in order and count. The
 * optional P1/P2 column is dropped from both when no power values exist. GetTestData and both
 * landscape methods read the first limit and first result with First. A state with no limits or a
 * test with no results therefore throws InvalidOperationException there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Mirotix.Platform.Units;

namespace Mirotix.Shared.Report.Version2.PDF
{
  public class ProductionPimRenderer : AbstractTestRenderer
  {
    public ProductionPimRenderer()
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
      HashSet<Unit> units = new HashSet<Unit>(limitUnits);
      // Works on a copy of limitUnits. dBc is shown as dBm in the setpoints, while the threshold
      // keeps the original units.
      if (units.Remove(Unit.dBc)) units.Add(Unit.dBm);

      return new object[] {
        state.Band,
        sf.FormatToneFrequencies(state, "\n"),
        sf.FormatPowerSetpoints(state, units, "\n", "/"),

        sf.FormatRxFrequency(limit, state, "\n"),
        sf.FormatPimThreshold(state, limit, limitUnits, " ")
      };
    }

    protected override Tuple<object[], float[]> GetTestColumns(State state, PdfStyle style, StringFormatter sf, List<TestPoint> testPoints)
    {
      List<object> columns = new List<object>() {
            sf.T("Stimulus"), sf.T("Response"),
            string.Format("{0}\n{1}", sf.T("P1"), sf.T("P2")),
            sf.FormatResultsTitle(state == null ? new List<LimitType>() : state.UniqueLimitTypes),
            sf.T("Result")
        };

      // Drops P1/P2 at index 2 when no Test in testPoints has a result with either power.
      // GetTestData relies on the resulting count of 4, so adding a column here means changing
      // that check.
      if (testPoints.Find(t => t is Test && ((Test)t).Results.Find(r => r.P1_dBm.HasValue || r.P2_dBm.HasValue) != null) == null)
      {
        columns.RemoveAt(2);
      }

      return new Tuple<object[], float[]>(columns.ToArray(), null);

    }

    protected override object[] GetTestData(State state, PdfStyle style, StringFormatter sf,
      Test test, object[] columns)
    {
      // First throws on an empty list instead of falling back to empty strings.
      Limit limit = state.Limits.First();
      TestResult result = test.Results.First();
      List<object> data = new List<object>() {
          state.TxPort, state.RxPort,
          // P1-P2
          (result.P1_dBm.HasValue || result.P2_dBm.HasValue) ? sf.FormatPowers(result, TestType.PIM, "\n") : "",
          // PIM results
          sf.FormatPimResult(state, limit, result),
          // Result String
          new Phrase(sf.FormatPassFailString(result, true), style.H1)
        };
      if (columns.Length == 4)
      {
        // P1-P2 missing
        data.RemoveAt(2);
      }

      return data.ToArray();
    }

    protected override Tuple<object[], float[]> GetTestColumns_Landscape(State state, PdfStyle style, StringFormatter sf, Test test)
    {
      Limit limit = state.Limits.First();
      TestResult result = test.Results.First();

      List<object> columns = new List<object>() {
                sf.T("Stimulus"), sf.T("Response"), sf.T("Band"), sf.T("ToneFrequencies"), sf.T("PowerSetpoints"),
                sf.FormatIMxFrequencyString(state), string.Format("{0}\n{1}", sf.T("P1"), sf.T("P2")),
                sf.FormatResultsTitle(state.UniqueLimitTypes), sf.T("Threshold"), sf.T("Result")
            };

      List<float> widths = new List<float>() { 0.5f, 0.5f, 0.5f, 1.16f, 0.6f, 0.66f, 0.6f, 0.66f, 0.66f, 0.5f };

      // Decided from this test's first result only. Index 6 is removed from both columns and
      // widths so they stay the same length.
      if (!result.P1_dBm.HasValue && !result.P2_dBm.HasValue)
      {
        columns.RemoveAt(6);
        widths.RemoveAt(6);
      }

      return new Tuple<object[], float[]>(columns.ToArray(), widths.ToArray());
    }

    protected override object[,] GetTestData_Landscape(State state, PdfStyle style, StringFormatter sf, Test test, object[] columns)
    {
      Limit limit = state.Limits.First();
      TestResult result = test.Results.First();

      List<object> columnData = new List<object>() {
            state.TxPort, state.RxPort, state.Band, sf.FormatToneFrequencies(state, "\n"),
            sf.FormatPowerSetpoints(state, result.Unit, "\n"), sf.FormatRxFrequency(limit, state, "\n"),
            // RF Level -> P1/P2
            (result.P1_dBm.HasValue || result.P2_dBm.HasValue) ? sf.FormatPowers(result, TestType.PIM, "\n") : "",
            // PIM Results
            sf.FormatPimResult(state, limit, result),
            // PIM Pass/Fail
            sf.FormatPimThreshold(state, limit, result.Unit),
            // Result string
            new Phrase(sf.FormatPassFailString(result, true), style.H1)
        };

      // Matches the condition and index in GetTestColumns_Landscape, so cells stay under their
      // headings.
      if (!result.P1_dBm.HasValue && !result.P2_dBm.HasValue)
      {
        columnData.RemoveAt(6);
      }

      // The values are returned as the single row of a two-dimensional array.
      object[,] data = new object[1, columnData.Count];
      for (int i = 0; i < columnData.Count; i++)
      {
        data[0, i] = columnData[i];
      }

      return data;
    }
  }
}
