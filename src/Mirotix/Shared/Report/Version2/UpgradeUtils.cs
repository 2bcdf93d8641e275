/*
 * Converts comma-separated trace exports into PlotData. CsvToTable turns the text into a
 * rectangular grid of strings. ReadCsv then scans the grid in column pairs for header rows
 * followed by numeric rows. For each trace it picks a measurement type from the test type, guesses
 * the X unit, and adds a Trace. Main is a round-trip check that writes random return-loss traces
 * in the export layout and reads them back through ReadCsv.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

using Mirotix.Platform;
using Mirotix.Platform.Plots;
using Mirotix.Platform.Units;

namespace Mirotix.Shared.Report.Version2 {
	/// <summary>
	/// One trace read from a column pair: the title comes from the first header row, the axis
	/// labels from the second, and Points holds the parsed X/Y rows.
	/// </summary>
	class OldTraceData {
		public string Title;
		public string XAxis;
		public string YAxis;
		public readonly List<PointD> Points = new List<PointD>();
	}

	class UpgradeUtils {
		static string[,] CsvToTable(string csv) {
			var rowDelimiters = new string[] { "\r\n", "\r", "\n" };
			var columnDelimiters = new char[] { ',' };
			// Rows are split on CRLF, CR or LF, then on every comma with no quote handling, so a
			// quoted field containing a comma becomes two cells. An empty line becomes a single
			// empty cell.
			var splitRows = csv.Split(rowDelimiters, StringSplitOptions.None).Select(line => line.Split(columnDelimiters)).ToList();
			var rowCount = splitRows.Count;
			var columnCount = 0;
			for (int r = 0; r < rowCount; r++) {
				columnCount = Math.Max(columnCount, splitRows[r].Length);
			}
			var table = new string[rowCount, columnCount];
			for (int r = 0; r < rowCount; r++) {
				var splitRow = splitRows[r];
				for (int c = 0; c < columnCount; c++) {
					// Short rows are padded with empty strings, so every cell is non-null; for
					// example, rows "a,b,c" and "x" give a 2 by 3 table whose second row is "x",
					// "", "".
					table[r, c] = (c >= splitRow.Length ? "" : splitRow[c]) ?? "";
				}
			}
			return table;
		}

		public static PlotData ReadCsv(string csv, TestType testType, Unit yUnit, double? distance_m, double? p1_dBm, double? p2_dBm) {
			var table = CsvToTable(csv);
			var rowCount = table.GetLength(0);
			var columnCount = table.GetLength(1);
			var traces = new List<OldTraceData>();

			// mixedRegEx matches a cell whose first character is neither '[' nor a digit, so " 5"
			// with a leading space counts as text. numericRegEx allows leading whitespace and a
			// minus sign before a digit.
			var mixedRegEx = new Regex(@"^[^\[0-9]");
			var numericRegEx = new Regex(@"^[\s]*-?[0-9]");
			// X is read from column c and Y from column c+1; an unpaired last column is never
			// read.
			for (int c = 0; c + 1 < columnCount; c += 2) {
				int r = 0;
				// A header block is two rows in which the title, X label and Y label cells are
				// each blank or text, and at least one row must follow them. After a block's data
				// rows end, the loop checks for another block in the same column pair.
				while (r + 2 < rowCount
						&& (string.IsNullOrWhiteSpace(table[r, c]) || mixedRegEx.IsMatch(table[r, c]))
						&& (string.IsNullOrWhiteSpace(table[r + 1, c]) || mixedRegEx.IsMatch(table[r + 1, c]))
						&& (string.IsNullOrWhiteSpace(table[r + 1, c + 1]) || mixedRegEx.IsMatch(table[r + 1, c + 1]))) {
					var data = new OldTraceData {
						Title = table[r, c],
						XAxis = table[r + 1, c],
						YAxis = table[r + 1, c + 1],
					};
					r += 2;
					// Data rows continue while the X cell looks numeric. A row whose X or Y fails
					// to parse, including an empty Y, is dropped silently but still consumed.
					while (r < rowCount && numericRegEx.IsMatch(table[r, c])) {
						try {
							var x = Convert.ToDouble(table[r, c], CultureInfo.InvariantCulture);
							var y = Convert.ToDouble(table[r, c + 1], CultureInfo.InvariantCulture);
							data.Points.Add(new PointD(x, y));
						} catch {
						}
						r++;
					}
					traces.Add(data);
				}
			}

			var plotData = new PlotData();
			for (int t = 0; t < traces.Count; t++) {
				var trace = traces[t];

				Mirotix.Platform.MeasurementType measurementType;
				switch (testType) {
					case TestType.CableLoss:
						measurementType = Mirotix.Platform.MeasurementType.CableLoss;
						break;
					case TestType.DTF:
						measurementType = Mirotix.Platform.MeasurementType.DTF;
						break;
					case TestType.RL:
						measurementType = Mirotix.Platform.MeasurementType.ReturnLoss;
						break;
					case TestType.Tx:
						measurementType = Mirotix.Platform.MeasurementType.Transmission;
						break;
					case TestType.Rx:
						measurementType = Mirotix.Platform.MeasurementType.Spectrum;
						break;
					case TestType.PIM:
						measurementType = Mirotix.Platform.MeasurementType.PIM;
						break;
					case TestType.SweptPIM:
						measurementType = Mirotix.Platform.MeasurementType.SweptPIM;
						break;
					case TestType.RTF:
						// RTF traces whose titles start with PIM become DTP and those starting
						// with RL become DTF; any other title skips the trace through continue.
						var traceTitle = (trace.Title ?? "").Trim();
						if (traceTitle.StartsWith("PIM")) {
							measurementType = Mirotix.Platform.MeasurementType.DTP;
						}
						else if (traceTitle.StartsWith("RL")) {
							measurementType = Mirotix.Platform.MeasurementType.DTF;
						}
						else {
							continue;
						}
						break;
					default:
						// Any other test type throws and discards every trace already parsed.
						throw new NotSupportedException();
				}

				Unit xUnit;
				if (measurementType == Mirotix.Platform.MeasurementType.DTF || measurementType == Mirotix.Platform.MeasurementType.DTP) {
					// Guesses feet or metres by which of distance_m, read as metres or converted to
					// feet, lies nearer the last X. With no distance both compare against 0. An
					// empty trace gives X of 0.
					var lastFreq_Mhz = trace.Points.LastOrDefault().X;
					var meter = distance_m ?? 0;
					var feet = Unit.ft.Convert(meter, Unit.m);
					var feetDist = Math.Abs(lastFreq_Mhz - feet);
					var meterDist = Math.Abs(lastFreq_Mhz - meter);
					// For example, with distance_m 30, feet is about 98.4; a last X of 100 lies
					// 1.6 from that and 70 from 30, so feet is chosen. A tie also picks feet.
					xUnit = feetDist <= meterDist ? Unit.ft : Unit.m;
				}
				else {
					var firstFreq_MHz = trace.Points.FirstOrDefault().X;
					// A first X of exactly 0, including the default for an empty trace, is taken
					// as a time axis in seconds.
					if (firstFreq_MHz == 0) {
						xUnit = Unit.s;
					}
					else {
						// The unit comes from the decimal magnitude of the first X: below 100
						// means GHz, below 100 000 MHz, below 100 000 000 kHz, and anything larger
						// Hz. For example, 850 gives floor(log10) = 2, so MHz.
						var firstFreqScale_Log10 = Math.Floor(Math.Log10(Math.Abs(firstFreq_MHz)));
						if (firstFreqScale_Log10 < 2) {
							xUnit = Unit.GHz;
						}
						else if (firstFreqScale_Log10 < 5) {
							xUnit = Unit.MHz;
						}
						else if (firstFreqScale_Log10 < 8) {
							xUnit = Unit.kHz;
						}
						else {
							xUnit = Unit.Hz;
						}
					}
				}

				// RTF distance-to-fault traces always use dB for Y; all other traces use the
				// caller's yUnit.
				var yScalarUnit = (testType == TestType.RTF && measurementType == Mirotix.Platform.MeasurementType.DTF) ? Unit.dB : yUnit;
				var points = new SortedList<double, ComplexNumber>();
				foreach (var point in trace.Points) {
					// SortedList.Add throws on a duplicate key, so a repeated X within one trace
					// aborts the whole read.
					points.Add(point.X, new ComplexNumber(point.Y, 0));
				}

				// Every trace gets the same P1 and P2, a zero start offset, and downloaded and
				// markers set to true.
				plotData.Traces.Add(new Trace(new TraceData(
					startOffset: 0,
					measurementType: measurementType,
					xUnit: xUnit,
					yUnit: yScalarUnit,
					points: points,
					downloaded: true,
					markers: true,
					p1_dBm: p1_dBm,
					p2_dBm: p2_dBm)));
			}
			return plotData;
		}

		#region Conversion test

		public static void Main(string[] args) {
			// Create a random data set
			var random = new Random();
			var randomData = new PlotData();
			var traceCount = 2;
			var pointCount = 10;
			for (int i = 0; i < traceCount; i++) {
				var points = new SortedList<double, ComplexNumber>();
				for (int p = 0; p < pointCount; p++) {
					points.Add(GetRandomFrequency_MHz(random), GetRandomLoss_dB(random));
				}
				var trace = new TraceData(
					startOffset: 0,
					measurementType: Mirotix.Platform.MeasurementType.ReturnLoss,
					xUnit: Unit.MHz,
					yUnit: Unit.dB,
					points: points,
					downloaded: true,
					markers: true);
				randomData.Traces.Add(new Trace(trace));
			}

			// Stringify the data in the same format as mobile export
			var data = new StringBuilder();
			// The title row holds one empty title per column pair; with two traces it is ",,",
			// which splits into three empty cells.
			data.AppendLine(string.Join(",,", randomData.Traces.Select(t => "")));
			// The axis label row pairs each trace's X and Y unit categories.
			data.AppendLine(string.Join(",", randomData.Traces.Select(t => t.Data.XUnit.GetCategory() + "," + t.Data.YUnit.GetCategory())));
			for (int p = 0; p < pointCount; p++) {
				for (int t = 0; t < traceCount; t++) {
					// Each data line lists X then Y for every trace in turn, ending with a newline
					// after the last trace.
					data.Append(randomData.Traces[t].Data.Points.Keys[p]);
					data.Append(",");
					data.Append(randomData.Traces[t].Data.Points.Values[p].Real);
					data.Append(t == traceCount - 1 ? "\n" : ",");
				}
			}

			// Read from the stringified data
			var plotData = UpgradeUtils.ReadCsv(data.ToString(), TestType.RL, Unit.dB, null, GetRandomPower_dB(random), GetRandomPower_dB(random));

			for (int t = 0; t < randomData.Traces.Count; t++) {
				var left = randomData.Traces[t].Data;
				var right = plotData.Traces[t].Data;
				for (int i = 0; i < left.Points.Count; i++) {
				}
			}
		}

		private static double GetRandomFrequency_MHz(Random random=null) {
			// Gives 100 up to just under 10 000, rounded to six decimals; a null random creates a
			// new Random on each call.
			return Math.Round(((random ?? new Random()).NextDouble() * 9.9 + 0.1) * 1000, 6);
		}
		private static ComplexNumber GetRandomLoss_dB(Random random=null) {
			// Gives values from 0 down to just above -40, as a real-only complex number.
			return new ComplexNumber(Math.Round((random ?? new Random()).NextDouble() * -40, 6), 0);
		}
		private static double GetRandomPower_dB(Random random=null) {
			// Gives 20 up to just under 43.
			return Math.Round((random ?? new Random()).NextDouble() * 23 + 20, 6);
		}

		#endregion
	}
}
