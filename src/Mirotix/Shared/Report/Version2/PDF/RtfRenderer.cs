/*
 * Lays out the RTF section of the PDF report: a state table for the sweep setup and, per test, a
 * table of peak PIM and/or peak return-loss values, in portrait and landscape forms. Each column
 * method and its data method apply the same removals in the same order, so every cell stays under
 * its heading. Velocity factor goes when the state has none. The three tone-related cells go when
 * the first F1 and F2 entries are both empty; otherwise only the FormatIMxFrequencyString column
 * goes when there is no product. The landscape data reuses the portrait test cells rather than
 * formatting the peaks again.
 */
using iTextSharp.text;
using iTextSharp.text.pdf;
using System;
using System.Collections.Generic;
using System.Linq;
using Mirotix.Platform;
using Mirotix.Platform.Units;

namespace Mirotix.Shared.Report.Version2.PDF
{
    public class RtfRenderer : AbstractTestRenderer
    {
        public RtfRenderer() : base(false) { /* Nothing to do */ }

        protected override string GetStateTitle(State state, PdfStyle style, StringFormatter sf)
        {
            // The title is the translated RTF test-type name, upper-cased with the formatter's
            // culture so the casing follows the report language.
            return sf.T(Report.TestTypeName[TestType.RTF]).ToUpper(sf.Culture);
        }

        protected override Tuple<object[], float[]> GetStateColumns(State state, PdfStyle style, StringFormatter sf)
        {
            // Six headings, each with its relative width at the same index; the removals below
            // must keep the two lists the same length and aligned.
            var columns = new List<object>() { sf.T("Band"), sf.T("ToneFrequencies"), sf.T("PowerSetpoints"), sf.FormatIMxFrequencyString(state), sf.T("VelocityFactor"), sf.T("Range") };
            var widths = new List<float>() { 0.9f, 1.3f, 0.9f, 1.3f, 0.8f, 0.8f };

            // *** Remove columns ***
            if (!state.VF.HasValue)
            {
                // Remove velocity factor
                columns.RemoveAt(4);
                widths.RemoveAt(4);
            }
            // Velocity factor (index 4) is dropped before this check, so indices 1–3 still point
            // at their original headings when the tone block is removed.
            if (state.F1_kHz.First().IsEmpty && state.F2_kHz.First().IsEmpty)
            {
                // Remove tones
                columns.RemoveAt(3);
                // Indices are removed from highest to lowest so each RemoveAt still hits its
                // original slot; e.g. with all six columns, removing 3, 2, 1 leaves Band,
                // VelocityFactor, Range.
                columns.RemoveAt(2);
                columns.RemoveAt(1);
                widths.RemoveAt(3);
                widths.RemoveAt(2);
                widths.RemoveAt(1);
            }
            else if (state.Product == null)
            {
                // Remove product
                columns.RemoveAt(3);
                widths.RemoveAt(3);
            }

            // Example: no velocity factor and empty tones leave Band and Range, with widths 0.9
            // and 0.8.
            return new Tuple<object[], float[]>(columns.ToArray(), widths.ToArray());
        }

        protected override object[] GetStateData(State state, PdfStyle style, StringFormatter sf, Limit limit, HashSet<Unit> limitUnits, object[] columns)
        {
            // *** If sweeping dBc use dBm for tones ***
            var powUnits = new HashSet<Unit>(limitUnits);
            // HashSet.Remove returns true only if dBc was present, so dBm is added only then; e.g.
            // {dBc} becomes {dBm}, while {dBm} is left unchanged.
            if (powUnits.Remove(Unit.dBc))
            {
                powUnits.Add(Unit.dBm);
            }

            // Cells follow the heading order of GetStateColumns, so the identical removals below
            // keep them aligned.
            var data = new List<object>() {
                state.Band,
                sf.FormatToneFrequencies(state, "\n"),
                sf.FormatPowerSetpoints(state, powUnits, "\n", "/"),
                sf.FormatRxFrequency(limit, state, "\n"),
                sf.FormatVelocityFactor(state.VF),
                sf.FormatDistance(state)
            };

            if (!state.VF.HasValue)
            {
                data.RemoveAt(4);
            }
            if (state.F1_kHz.First().IsEmpty && state.F2_kHz.First().IsEmpty)
            {
                data.RemoveAt(3);
                data.RemoveAt(2);
                data.RemoveAt(1);
            }
            else if (state.Product == null)
            {
                data.RemoveAt(3);
            }
            return data.ToArray();
        }

        protected override Tuple<object[], float[]> GetTestColumns(State state, PdfStyle style, StringFormatter sf, List<TestPoint> testPoints)
        {
            // *** Detect test types ***
            TestResult pResult = null;
            TestResult lResult = null;
            PointD? pMax = null;
            PointD? lMax = null;

            // The layout rests on the first Test among the points. With no Test, both maxima stay
            // null and the two-column RL layout is used.
            var test = (Test)testPoints.Find(t => t is Test);
            if (test != null)
            {
                pResult = test.Results.FirstOrDefault(r => r.MeasurementType == MeasurementType.Power);
                lResult = test.Results.FirstOrDefault(r => r.MeasurementType == MeasurementType.LossGain);

                pMax = pResult?.Maximum;
                lMax = lResult?.Maximum;
            }

            // The power maximum decides the layout. Without it, only time and peak RL are shown,
            // even when there is no loss/gain maximum either. Widths are null in all three
            // layouts.
            if (!pMax.HasValue)
            {
                // Time, peak RL
                return new Tuple<object[], float[]>(new object[] { sf.T("Time"), sf.T("PeakRL") }, null);
            }
            else if (!lMax.HasValue)
            {
                // Time, peak PIM
                return new Tuple<object[], float[]>(new object[] { sf.T("Time"), sf.T("PeakPIM") }, null);
            }
            else
            {
                // Time, peak PIM, peak RL
                return new Tuple<object[], float[]>(new object[] { sf.T("Time"), sf.T("PeakPIM"), sf.T("PeakRL") }, null);
            }
        }

        protected override object[] GetTestData(State state, PdfStyle style, StringFormatter sf, Test test, object[] columns)
        {
            // *** Detect test types ***
            TestResult pResult = test.Results.FirstOrDefault(r => r.MeasurementType == MeasurementType.Power);
            TestResult lResult = test.Results.FirstOrDefault(r => r.MeasurementType == MeasurementType.LossGain);

            PointD? pMax = pResult?.Maximum;
            PointD? lMax = lResult?.Maximum;

            // This is the same three-way choice as GetTestColumns, made per test; each peak cell
            // is the formatted value, a line break, then its distance.
            if (!pMax.HasValue)
            {
                // Time, peak RL
                if (lResult == null)
                {
                    // With no power maximum and no loss/gain result, an empty peak cell keeps the
                    // row at two cells.
                    return new object[] { sf.FormatDateTime(test.Time, " "), string.Empty };
                }
                return new object[] { sf.FormatDateTime(test.Time, " "), $"{sf.FormatRefCo(lMax, lResult.Unit, state.TestType, lResult.Unit, true)}\n{sf.FormatDistance(lMax)}" };
            }
            else if (!lMax.HasValue)
            {
                // Time, peak PIM
                return new object[] { sf.FormatDateTime(test.Time, " "), $"{sf.FormatPim(pMax, pResult.Unit, state, pResult.Unit, true, pResult)}\n{sf.FormatDistance(pMax)}" };
            }
            else
            {
                // Time, peak PIM, peak RL
                return new object[] { sf.FormatDateTime(test.Time, " "), $"{sf.FormatPim(pMax, pResult.Unit, state, pResult.Unit, true, pResult)}\n{sf.FormatDistance(pMax)}", $"{sf.FormatRefCo(lMax, lResult.Unit, state.TestType, lResult.Unit, true)}\n{sf.FormatDistance(lMax)}" };
            }
        }

        protected override Tuple<object[], float[]> GetTestColumns_Landscape(State state, PdfStyle style, StringFormatter sf, Test test)
        {
            // These are the portrait state headings with Time in front and both peak columns
            // after, so every removal index below is one higher than in GetStateColumns.
            var columns = new List<object>() { sf.T("Time"), sf.T("Band"), sf.T("ToneFrequencies"), sf.T("PowerSetpoints"), sf.FormatIMxFrequencyString(state), sf.T("VelocityFactor"), sf.T("Range"), sf.T("PeakPIM"), sf.T("PeakRL") };
            var widths = new List<float>() { 0.66f, 0.66f, 1.0f, 0.73f, 0.66f, 0.53f, 0.53f, 0.6f, 0.6f };

            // *** Remove columns ***
            if (!state.VF.HasValue)
            {
                // Remove velocity factor
                columns.RemoveAt(5);
                widths.RemoveAt(5);
            }
            // The tone block is indices 2–4 here, removed high to low for the same reason as in
            // the portrait layout.
            if (state.F1_kHz.First().IsEmpty && state.F2_kHz.First().IsEmpty)
            {
                // Remove tones
                columns.RemoveAt(4);
                columns.RemoveAt(3);
                columns.RemoveAt(2);
                widths.RemoveAt(4);
                widths.RemoveAt(3);
                widths.RemoveAt(2);
            }
            else if (state.Product == null)
            {
                // Remove product
                columns.RemoveAt(4);
                widths.RemoveAt(4);
            }

            return new Tuple<object[], float[]>(columns.ToArray(), widths.ToArray());
        }

        /// <summary>
        /// Reuses the portrait cells: result[0] is the time, the remaining cells the peak values
        /// that the run has.
        /// </summary>
        protected override object[,] GetTestData_Landscape(State state, PdfStyle style, StringFormatter sf, Test test, object[] columns)
        {
            // *** Detect test types ***
            TestResult pResult = test.Results.FirstOrDefault(r => r.MeasurementType == MeasurementType.Power);
            TestResult lResult = test.Results.FirstOrDefault(r => r.MeasurementType == MeasurementType.LossGain);
            // Reusing the portrait cells keeps the landscape peak text identical to the portrait
            // table.
            var result = GetTestData(state, style, sf, test, columns);
            PointD? pMax = pResult?.Maximum;

            // result[2] only exists when the run has both power and loss/gain results; otherwise
            // the missing peak is left empty.
            var peakPim = pMax.HasValue ? result[1] : string.Empty;
            // Without a power maximum, result[1] is the RL cell (or empty), so it becomes the RL
            // value and the PIM cell is left empty.
            var peakRl = pMax.HasValue ? (result.Length > 2 ? result[2] : string.Empty) : result[1];
            // Power setpoints use the power result's unit, falling back to dBm when the run has no
            // power result; the Rx frequency is formatted without a limit.
            var data = new List<object>() { result[0], state.Band, sf.FormatToneFrequencies(state, "\n"), sf.FormatPowerSetpoints(state, pResult != null ? pResult.Unit : Unit.dBm, "\n"), sf.FormatRxFrequency(null, state, "\n"), sf.FormatVelocityFactor(state.VF), sf.FormatDistance(state), peakPim, peakRl };

            // These removals mirror GetTestColumns_Landscape index for index.
            if (!state.VF.HasValue)
            {
                data.RemoveAt(5);
            }
            if (state.F1_kHz.First().IsEmpty && state.F2_kHz.First().IsEmpty)
            {
                data.RemoveAt(4);
                data.RemoveAt(3);
                data.RemoveAt(2);
            }
            else if (state.Product == null)
            {
                data.RemoveAt(4);
            }

            // Landscape data is a 2D grid, and this renderer always fills a single row.
            var arr = new object[1, data.Count];
            for (int i = 0; i < data.Count; i++)
            {
                arr[0, i] = data[i];
            }

            return arr;
        }
    }
}
