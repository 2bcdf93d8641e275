/*
 * Lays out the Rx section of the PDF report: a state table for the sweep setup and, per test, a
 * results table in portrait and landscape forms. Which columns appear depends on the state. Band
 * appears when limits carry names, or, with no limits, when the state has a band. Threshold and a
 * pass/fail cell appear when limits exist, tone columns when either power setpoint is set, and
 * Step and Points when those values are present. The private Has* helpers and the inherited
 * LimitsHaveNames and StateHasBand answer these questions, and each data method must test them
 * exactly as its column method does. With limits, results are paired with limits by index.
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
    public class RxRenderer : AbstractTestRenderer
    {
        public RxRenderer() : base(false) { /* Nothing to do */ }

        protected override string GetStateTitle(State state, PdfStyle style, StringFormatter sf)
        {
            return sf.T(Report.TestTypeName[TestType.Rx]).ToUpper(sf.Culture);
        }

        protected override Tuple<object[], float[]> GetStateColumns(State state, PdfStyle style, StringFormatter sf)
        {
            var columns = new List<object>();

            bool hasLimits = state.Limits.Count > 0;

            var widths = new List<float>();
            // && binds tighter than ||, so Band appears when limits exist and have names, or when
            // there are no limits and the state has a band.
            if (hasLimits && LimitsHaveNames(state) || (!hasLimits && StateHasBand(state)))
            {
                columns.Add(sf.T("Band"));
                widths.Add(0.8f);
            }
            columns.Add(sf.T("SweepRange"));
            widths.Add(1.3f);
            if (state.Limits.Count > 0)
            {
                columns.Add(sf.T("Threshold"));
                widths.Add(0.8f);
            }
            // Either setpoint being set adds both tone columns together.
            if (HasTones(state))
            {
                columns.Add(sf.T("ToneFrequencies"));
                widths.Add(1.3f);
                columns.Add(sf.T("PowerSetpoints"));
                widths.Add(0.8f);
            }

            return new Tuple<object[], float[]>(columns.ToArray(), widths.ToArray());
        }

        protected override object[] GetStateData(State state, PdfStyle style, StringFormatter sf, Limit limit, HashSet<Unit> limitUnits, object[] columns)
        {
            var data = new List<object>();

            // The row matches GetStateColumns only when limit is null exactly for a state without
            // limits; with named limits, the Band cell holds the limit's name instead of the state
            // band.
            if (limit == null && StateHasBand(state))
            {
                data.Add(state.Band);
            }
            if (limit != null && LimitsHaveNames(state))
            {
                data.Add(limit.Name);
            }
            data.Add(sf.FormatRxFrequency(limit, state, "\n"));
            if (limit != null)
            {
                data.Add(sf.FormatPimThreshold(state, limit, limitUnits, " "));
            }
            if (HasTones(state))
            {
                // *** If sweeping dBc use dBm for tones ***
                var powUnits = new HashSet<Unit>(limitUnits);
                // As in the RTF table, a dBc set reports tone powers in dBm instead.
                if (powUnits.Remove(Unit.dBc))
                {
                    powUnits.Add(Unit.dBm);
                }

                data.Add(sf.FormatToneFrequencies(state, "\n"));
                data.Add(sf.FormatPowerSetpoints(state, powUnits, "\n", "/"));
            }

            return data.ToArray();
        }

        protected override Tuple<object[], float[]> GetTestColumns(State state, PdfStyle style, StringFormatter sf, List<TestPoint> testPoints)
        {
            var columns = new List<object>();
            var widths = new List<float>();

            // Each column is added with its width on the same line, so the two lists stay the same
            // length.
            columns.Add(sf.T("Time")); widths.Add(0.7f);
            if (HasStep(state))
            {
                columns.Add(sf.T("Step")); widths.Add(0.6f);
            }
            if (HasPoints(state))
            {
                columns.Add(sf.T("Points")); widths.Add(0.4f);
            }
            columns.Add(sf.FormatResultsTitle(state.UniqueLimitTypes)); widths.Add(2.0f);
            if (state.Limits.Count > 0)
            {
                columns.Add(sf.T("Result")); widths.Add(0.6f);
            }

            // Widths are returned only with more than three columns or with limits. For example,
            // Time plus results gives null, while Time, Step, Points and results give four widths.
            return new Tuple<object[], float[]>(columns.ToArray(), widths.Count > 3 || state.Limits.Count > 0 ? widths.ToArray() : null);
        }

        protected override object[] GetTestData(State state, PdfStyle style, StringFormatter sf, Test test, object[] columns)
        {
            var data = new List<object>();
            data.Add(sf.FormatDateTime(test.Time, "\n"));

            if (HasStep(state))
            {
                data.Add(sf.FormatFrequencyPretty(state.Step_kHz));
            }

            if (HasPoints(state))
            {
                data.Add(state.Points.Value);
            }

            // Without limits, only the first result is shown, as its formatted maximum.
            if (state.Limits.Count == 0)
            {
                // *** Add result ***
                var result = test.Results.First();
                data.Add(sf.FormatPim(result.Maximum, result.Unit, state, result.Unit, true, result));
            }
            else
            {
                // *** Sort out headings ***
                var tbl = style.CreateTable(new float[] { 2.0f, 1.7f });
                bool multiBand = LimitsHaveNames(state);
                for (int i = 0; i < test.Results.Count; i++)
                {
                    // Results and limits are paired by index, so the state needs at least as many
                    // limits as the test has results.
                    var limit = state.Limits[i];
                    var result = test.Results[i];

                    // *** Frequency range / name ***
                    var cell = style.CreateCell(!String.IsNullOrWhiteSpace(limit.Name) ? limit.Name : sf.FormatFrequency(limit.Range));
                    // The first row loses its top border and the last limit's row its bottom
                    // border, so only the lines between rows remain at the nested table's top and
                    // bottom edges.
                    if (i == 0)
                    {
                        cell.DisableBorderSide(Rectangle.TOP_BORDER);
                    }
                    if (i == state.Limits.Count - 1)
                    {
                        cell.DisableBorderSide(Rectangle.BOTTOM_BORDER);
                    }
                    tbl.AddCell(cell);

                    // *** Result ***
                    cell = style.CreateCell(style.CreateSuperSub(sf.FormatPimResult(state, limit, result).Split('\n'), sf.FormatFrequency(limit, result).Split('\n')));
                    if (i == 0)
                    {
                        cell.DisableBorderSide(Rectangle.TOP_BORDER);
                    }
                    if (i == state.Limits.Count - 1)
                    {
                        cell.DisableBorderSide(Rectangle.BOTTOM_BORDER);
                    }
                    tbl.AddCell(cell);
                }
                data.Add(tbl);
                // The pass/fail string over all results, in the H1 font, fills the final Result
                // column.
                data.Add(new Phrase(sf.FormatPassFailString(test.Results, true), style.H1));
            }

            return data.ToArray();
        }

        private bool HasTones(State state)
        {
            return state.P1SP_dBm.HasValue || state.P2SP_dBm.HasValue;
        }

        private bool HasStep(State state)
        {
            return state.Step_kHz.HasValue;
        }

        private bool HasPoints(State state)
        {
            return state.Points.HasValue;
        }

        protected override Tuple<object[], float[]> GetTestColumns_Landscape(State state, PdfStyle style, StringFormatter sf, Test test)
        {
            var columns = new List<object>();
            var widths = new List<float>();
            columns.Add(sf.T("Time")); widths.Add(0.8f);
            // Without limits, the sweep range sits near the front; with limits, it moves after
            // Points as part of the per-limit block.
            if (state.Limits.Count == 0)
            {
                if (StateHasBand(state))
                {
                    columns.Add(sf.T("Band")); widths.Add(0.8f);
                }
                columns.Add(sf.T("SweepRange")); widths.Add(1.2f);
            }
            if (HasTones(state))
            {
                columns.Add(sf.T("ToneFrequencies")); widths.Add(1.1f);
                columns.Add(sf.T("PowerSetpoints")); widths.Add(0.8f);
            }
            if (HasStep(state))
            {
                columns.Add(sf.T("Step")); widths.Add(0.7f);
            }
            if (HasPoints(state))
            {
                columns.Add(sf.T("Points")); widths.Add(0.9f);
            }
            if (state.Limits.Count == 0)
            {
                columns.Add(sf.T("Peak")); widths.Add(0.8f);
            }
            else
            {
                if (LimitsHaveNames(state))
                {
                    columns.Add(sf.T("Band")); widths.Add(1.3f);
                }
                columns.Add(sf.T("SweepRange")); widths.Add(1.3f);
                columns.Add(sf.T("Threshold")); widths.Add(1.3f);
                columns.Add(sf.FormatResultsTitle(state.UniqueLimitTypes)); widths.Add(1.3f);
                columns.Add(sf.T("Results")); widths.Add(0.8f);
            }

            // Fewer than four columns get equal widths; e.g. Time, SweepRange, Peak yields 1.0,
            // 1.0, 1.0 instead of 0.8, 1.2, 0.8.
            return new Tuple<object[], float[]>(columns.ToArray(), widths.Count >= 4 ? widths.ToArray() : widths.Select(w => 1.0f).ToArray());
        }

        protected override object[,] GetTestData_Landscape(State state, PdfStyle style, StringFormatter sf, Test test, object[] columns)
        {
            // *** Construct data table ***
            int rows = Math.Max(1, state.Limits.Count), cols = 1;
            if (HasTones(state))
            {
                cols += 2;
            }
            if (HasStep(state))
            {
                cols += 1;
            }
            if (HasPoints(state))
            {
                cols += 1;
            }
            if (state.Limits.Count == 0)
            {
                if (StateHasBand(state))
                {
                    cols += 3; // Band, Row, Peak
                }
                else
                {
                    cols += 2; // Row, Peak
                }
            }
            else
            {
                if (LimitsHaveNames(state))
                {
                    cols += 1; // Band
                }
                // For example, named limits with tones and no step or points give 1 + 2 + 1 + 4 =
                // 8 columns.
                cols += 4; // Row, Thres, Results, Result
            }
            var data = new object[rows, cols];

            int r = 0, c = 0;
            // The first result supplies the tone setpoint unit and, without limits, the peak;
            // First needs at least one result.
            var result = test.Results.First();
            data[r, c++] = sf.FormatDateTime(test.Time, "\n");

            if (state.Limits.Count == 0)
            {
                if (StateHasBand(state))
                {
                    data[r, c++] = state.Band;
                }
                data[r, c++] = sf.FormatRxFrequency(null, state, ", ");
            }
            if (HasTones(state))
            {
                data[r, c++] = sf.FormatToneFrequencies(state, "\n");
                data[r, c++] = sf.FormatPowerSetpoints(state, result.Unit, "\n");
            }
            if (HasStep(state))
            {
                data[r, c++] = sf.FormatFrequencyPretty(state.Step_kHz);
            }
            if (HasPoints(state))
            {
                data[r, c++] = state.Points.Value;
            }
            if (state.Limits.Count == 0)
            {
                data[r, c++] = sf.FormatPim(result.Maximum, result.Unit, state, result.Unit, true, result);
            }
            else
            {
                // Per-limit rows restart at this column. The shared leading cells (time, tones,
                // step, points) are written only in row 0, so later rows stay null there.
                int nonCompliantPointColumn = c;

                for (; r < state.Limits.Count; r++)
                {
                    c = nonCompliantPointColumn;
                    var limit = state.Limits[r];
                    result = test.Results[r];

                    if (LimitsHaveNames(state))
                    {
                        data[r, c++] = limit.Name;
                    }
                    data[r, c++] = sf.FormatRxFrequency(limit, state, "\n");
                    // The threshold uses the unit of that limit's own result.
                    data[r, c++] = sf.FormatPimThreshold(state, limit, result.Unit);
                    data[r, c++] = style.CreateSuperSub(sf.FormatPimResult(state, limit, result).Split('\n'), sf.FormatFrequency(limit, result).Split('\n'));
                }
                // After the loop, c is the last column, so the verdict is written once, in row 0's
                // final cell.
                data[0, c] = new Phrase(sf.FormatPassFailString(test.Results, true), style.H1);
            }
            return data;
        }
    }
}
