/*
 * Renders return-loss tests by supplying headings, widths and cell contents for the state table
 * and for each test, in portrait and landscape forms. A band column appears when any limit has a
 * name or the state has a band. Threshold and result columns appear only when the state has
 * limits. Without limits, each test shows one maximum value with its frequency. With limits, it
 * shows one value per limit and a pass/fail mark. Each heading builder and its matching data
 * builder apply the same column conditions, so the column counts line up.
 */
namespace Mirotix.Shared.Report.Version2.PDF {
	using Platform.Units;
	using Shared;
	using System;
	using System.Collections.Generic;
	using System.Linq;

	using iTextSharp.text;
	using iTextSharp.text.pdf;

	public class RlRenderer : AbstractTestRenderer {

		public RlRenderer()
			: base(true) {

		}

		protected override string GetStateTitle(State state, PdfStyle style, StringFormatter sf) {
			// The title is the translated RL type name in upper case, the same for every state.
			return sf.T(Report.TestTypeName[TestType.RL]).ToUpper(sf.Culture);
		}

		protected override Tuple<object[], float[]> GetStateColumns(State state, PdfStyle style, StringFormatter sf) {
			var headings = new List<object>();
			if (ShowBandColumn(state))
				headings.Add(sf.T("Band"));
			headings.Add(sf.T("SweepRange"));
			if (ShowThresholdsColumn(state))
				headings.Add(sf.T("Threshold"));

			// The state table gets no column widths.
			return new Tuple<object[], float[]>(headings.ToArray(), null);
		}

		protected override object[] GetStateData(State state, PdfStyle style, StringFormatter sf, Limit limit, HashSet<Unit> limitUnits, object[] columns) {
			var data = new List<object>();

			// Without limits the row holds the band, when shown, and the sweep range, with no
			// threshold.
			if (state.Limits.Count == 0) {
				if (ShowBandColumn(state))
					data.Add(state.Band);
				data.Add(sf.FormatRxFrequency(null, state, null));
			} else {
				// With limits, the band cell carries the given limit's name rather than the
				// state's band. The threshold is formatted over the units collected for this limit
				// across the group.
				if (ShowBandColumn(state))
					data.Add(limit.Name);

				data.Add(sf.FormatRxFrequency(limit, state, " "));
				data.Add(sf.FormatRefCoThreshold(limit, limitUnits, state.TestType, "\n"));
			}

			return data.ToArray();
		}

		protected override Tuple<object[], float[]> GetTestColumns(State state, PdfStyle style, StringFormatter sf, List<TestPoint> testPoints) {
			var headings = new List<object>() {
				sf.T("Time"), sf.T("Points"), sf.FormatResultsTitle(state.UniqueLimitTypes)
			};
			if (state.Limits.Count > 0) {
				headings.Add(sf.T("Result"));
			}

			// Widths are fixed only for the four-column form that includes a result column; the
			// three-column form passes null.
			float[] widths = state.Limits.Count > 0 ? new float[] { 0.5f, 0.3f, 1.5f, 0.5f } : null as float[];
			return new Tuple<object[], float[]>(headings.ToArray(), widths);
		}

		protected override object[] GetTestData(State state, PdfStyle style, StringFormatter sf, Test test, object[] columns) {
			var data = new List<object>() { sf.FormatDateTime(test.Time, " "), state.Points };

			if (state.Limits.Count == 0) {
				TestResult maxResult = test.Results.First();
				// The maximum value and its frequency are each split into lines and handed to
				// CreateSuperSub.
				data.Add(style.CreateSuperSub(
					sf.FormatRefCo(maxResult.Maximum, maxResult.Unit, state.TestType, maxResult.Unit, true).Split('\n'),
					sf.FormatFrequency(maxResult.Maximum).Split('\n')
				));
			} else {
				var table = style.CreateTable(new float[] { 2, 1.5f });

				// Results are paired with limits by index, so each result index needs a limit at
				// the same position.
				for (int i = 0; i < test.Results.Count; ++i) {
					var limit = state.Limits[i];
					var result = test.Results[i];

					var cell = style.CreateCell(!string.IsNullOrWhiteSpace(limit.Name) ? limit.Name : sf.FormatFrequency(limit.Range));
					if (i == 0)
						cell.DisableBorderSide(PdfPCell.TOP_BORDER);
					// The bottom border is dropped by the last limit's index, which is the last
					// row only when results and limits have the same count.
					if (i == state.Limits.Count - 1)
						cell.DisableBorderSide(PdfPCell.BOTTOM_BORDER);

					table.AddCell(cell);

					cell = style.CreateCell(style.CreateSuperSub(
						sf.FormatRefCoResult(limit, result, state.TestType).Split('\n'),
						sf.FormatFrequency(limit, result).Split('\n')
						));
					if (i == 0)
						cell.DisableBorderSide(PdfPCell.TOP_BORDER);
					if (i == state.Limits.Count - 1)
						cell.DisableBorderSide(PdfPCell.BOTTOM_BORDER);

					table.AddCell(cell);
				}

				data.Add(table);
				data.Add(new Phrase(sf.FormatPassFailString(test.Results, true), style.H1));
			}

			return data.ToArray();
		}

		private bool ShowThresholdsColumn(State state) {
			return state.Limits.Count > 0;
		}

		private bool ShowBandColumn(State state) {
			return state.Limits.Find(limit => !string.IsNullOrWhiteSpace(limit.Name)) != null || !string.IsNullOrWhiteSpace(state.Band);
		}

		private bool ShowResultsColumn(State state) {
			return state.Limits.Count > 0;
		}

		protected override Tuple<object[], float[]> GetTestColumns_Landscape(State state, PdfStyle style, StringFormatter sf, Test test) {
			var headings = new List<object>();
			var widths = new List<float>();

			headings.Add(sf.T("Time")); widths.Add(0.8f);
			headings.Add(sf.T("Points")); widths.Add(0.8f);

			if (ShowBandColumn(state)) {
				headings.Add(sf.T("Band")); widths.Add(1.3f);
			}

			headings.Add(sf.T("SweepRange")); widths.Add(1.3f);

			if (ShowThresholdsColumn(state)) {
				headings.Add(sf.T("Threshold")); widths.Add(1.3f);
			}

			headings.Add(sf.FormatResultsTitle(state.UniqueLimitTypes)); widths.Add(0.8f);

			if (ShowResultsColumn(state)) {
				headings.Add(sf.T("Result")); widths.Add(0.8f);
			}

			return new Tuple<object[], float[]>(headings.ToArray(), widths.ToArray());
		}

		protected override object[,] GetTestData_Landscape(State state, PdfStyle style, StringFormatter sf, Test test, object[] columns) {
			// One row per limit, or a single row without limits. There are 4 or 6 columns, plus
			// one for the band, matching GetTestColumns_Landscape. Example: two limits, one of
			// them named, give a 2 by 7 grid.
			var limitCount = Math.Max(1, state.Limits.Count);
			var columnCount = (state.Limits.Count > 0 ? /* Limit, Threshold, Value */ 6 : /* No Limit, Value */ 4) + (ShowBandColumn(state) ? 1 : 0);
			var data = new object[limitCount, columnCount];

			int limitIndex = 0, colIndex = 0;

			// Time and points fill only the first row; later limit rows leave those two cells
			// null.
			data[limitIndex, colIndex++] = sf.FormatDateTime(test.Time, " ");	// Time
			data[limitIndex, colIndex++] = state.Points;						// Points

			if (state.Limits.Count == 0) {
				if (ShowBandColumn(state)) {
					data[limitIndex, colIndex++] = state.Band;							// Band
				}

				data[limitIndex, colIndex++] = sf.FormatRxFrequency(null, state, null);							// FreqRange
				TestResult maxResult = test.Results.First();
				data[limitIndex, colIndex++] = style.CreateSuperSub(											// <Return_Loss>
					sf.FormatRefCo(maxResult.Maximum, maxResult.Unit, state.TestType, maxResult.Unit, true).Split('\n'),
					sf.FormatFrequency(maxResult.Maximum).Split('\n')
				);
			} else {
				for (; limitIndex < state.Limits.Count; ++limitIndex) {
					// Each limit row restarts just after the time and points columns.
					colIndex = 2;

					var limit = state.Limits[limitIndex];
					var result = test.Results[limitIndex];

					if (ShowBandColumn(state))
						data[limitIndex, colIndex++] = limit.Name;					// Threshold name

					data[limitIndex, colIndex++] = sf.FormatFrequency(limit.Range);	// Threshold freq. range
					data[limitIndex, colIndex++] = sf.FormatRefCoThreshold(limit, state.TestType, limit.Unit);	// Threshold limit

					data[limitIndex, colIndex++] = style.CreateSuperSub(
						sf.FormatRefCoResult(limit, result, state.TestType).Split('\n'),
						sf.FormatFrequency(limit, result).Split('\n')
					);
				}
				// After the loop colIndex points at the last column, so the overall pass/fail mark
				// goes there, on the first row only. In the 2 by 7 example the loop ends at 6.
				data[0, colIndex] = new Phrase(sf.FormatPassFailString(test.Results, true), style.H1);
			}

			return data;
		}
	}
}
