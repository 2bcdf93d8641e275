/*
 * Builds a production-test PDF. The constructor fixes the page size, the margins, culture-aware
 * formatting and one renderer per test type. Write attaches a page-event stamper to a new writer
 * on the given stream, opens the document, renders the header and then the body, and closes it.
 * RenderHeader writes the report, device-under-test and deduplicated instrument tables, then a
 * summary computed over the test items and an overall pass/fail mark, and ends with a page break.
 * RenderBody splits the items into runs whose instruments agree, and each run into groups of
 * consecutive tests with matching states. Each group goes to the renderer for its test type. The
 * document is created once in the constructor and closed at the end of Write, so each instance
 * writes one report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace Mirotix.Shared.Report.Version2.PDF {
	using Platform.Units;
	using Platform;

	using iTextSharp.text;
	using iTextSharp.text.pdf;

	public class ProductionTestReport : AbstractPdfReport {
		Bundle m_bundle;
		Report m_report;
		int m_decimalPlaces;
		PdfStyle m_style;
		StringFormatter m_sf;

		PdfWriter m_writer;
		iTextSharp.text.Document m_document;

		/// <summary>
		/// Maps a test type to the renderer for its groups. RenderBody throws NotSupportedException
		/// for a state whose type has no entry here, so only PIM and swept PIM states can be
		/// rendered.
		/// </summary>
		Dictionary<Mirotix.Shared.TestType, IContentRenderer> m_contentRenderers;

		public ProductionTestReport(Bundle bundle, Report report, Orientation layout, System.Globalization.CultureInfo culture, string timeZone, int decimalPlaces, Dictionary<Mirotix.Shared.TestType, Unit> forcedUnits, Unit timeUnit, Unit freqUnit, Unit distUnit) {
			m_bundle = bundle;
			m_report = report;
			m_decimalPlaces = decimalPlaces;

			m_style = new PdfStyle(layout, culture);
			m_sf = new StringFormatter(culture, timeZone, decimalPlaces, forcedUnits, timeUnit, freqUnit, distUnit);

			// Both layouts use A4, rotated for landscape. The left and right margins share one
			// value, while the top and bottom margins have their own.
			m_document = new iTextSharp.text.Document(layout == Orientation.Portrait ? PageSize.A4 : PageSize.A4.Rotate(), 
				m_style.Margin, m_style.Margin, m_style.MarginTop, m_style.MarginBottom);

			m_contentRenderers = new Dictionary<Mirotix.Shared.TestType, IContentRenderer>() {
				{ Mirotix.Shared.TestType.PIM, new ProductionPimRenderer() },
				{ Mirotix.Shared.TestType.SweptPIM, new ProductionSweptPimRenderer() }
			};
		}

		public override void Write(Stream stream) {
			// The writer is bound and the page event assigned before Open, because the stamper's
			// OnOpenDocument adds the contractor lines at the moment the document opens.
			m_writer = PdfWriter.GetInstance(m_document, stream);

			var stamper = new ProductionTestReportStamper(m_style, m_sf);

			// The logo path is relative to the bundle root. A blank name or a file missing on disk
			// leaves the stamper with no logo and does not fail.
			if (!string.IsNullOrWhiteSpace(m_report.ContractorLogo)) {
				string imgPath = Path.Combine(m_bundle.Root, m_report.ContractorLogo);
				if (File.Exists(imgPath)) {
					stamper.ContractorLogo = GetImage(imgPath);
				}
			}

			stamper.ContractorName = m_report.Contractor;
			stamper.ContractorDetails = m_report.ContractorDetails;

			m_writer.PageEvent = stamper;

			m_document.Open();

			RenderHeader();
			RenderBody();

			// Closing completes the final page, which triggers the last end-of-page stamp.
			m_document.Close();
		}

		private void RenderHeader() {
			// Title
			m_document.Add(m_style.CreateTitle(m_sf.T("Report_ProductionTitle") + "\n"));

			// Test Details
			var testName = !string.IsNullOrWhiteSpace(m_report.TestName) ? m_report.TestName : (object)new Phrase(m_sf.T("Report_TestNameNotSet"), m_style.I);
			// Each blank text field becomes an italic placeholder phrase, so the row arrays mix
			// strings and phrases, hence the object cast.
			var op = !string.IsNullOrWhiteSpace(m_report.Operator) ? m_report.Operator : (object)new Phrase(m_sf.T("Report_OperatorNotSet"), m_style.I);
			// A missing date prints an empty cell rather than a placeholder.
			var date = m_report.Date == null ? string.Empty : m_sf.FormatDateTime(m_report.Date.Value, " ");

			var headingsTable = m_style.CreateTable(m_sf.T("Report_ReportDetails").ToUpper(m_sf.Culture), new[] {
				m_sf.T("Report_ProductionTest"), m_sf.T("Operator"), m_sf.T("Date")
			});

			m_style.AddTableRow(headingsTable, new[] { testName, op, date });

			m_document.Add(headingsTable);

			if (!string.IsNullOrWhiteSpace(m_report.Description)) {
				m_document.Add(m_style.CreateComment(m_report.Description));
			}
			// The description needs visible text, but the comment is added whenever it is
			// non-empty, even if it is only whitespace.
			if (!String.IsNullOrEmpty(m_report.Comment)) {
				m_document.Add(m_style.CreateComment(m_report.Comment));
			}

			// DUT
			var dut = !string.IsNullOrWhiteSpace(m_report.DUTModel) ? m_report.DUTModel : (object)new Phrase(m_sf.T("Report_DUTModelNotSet"), m_style.I);
			var dutSn = !string.IsNullOrWhiteSpace(m_report.DUTSerialNumber) ? m_report.DUTSerialNumber : (object)new Phrase(m_sf.T("Report_DUTSerialNotSet"), m_style.I);

			var dutTable = m_style.CreateTable(m_sf.T("Report_DeviceUnderTest").ToUpper(m_sf.Culture), new[] {
				m_sf.T("Report_Model"), m_sf.T("SerialNumber")
			});

			m_style.AddTableRow(dutTable, new[] { dut, dutSn });

			m_document.Add(dutTable);

			// Instruments

			var devices = new List<Device>();
			// Keeps the first device of each group that Matches one another, in bundle order, and
			// drops later matches, so each instrument is listed once.
			foreach (var d in m_bundle.Devices) {

				bool duplicate = false;
				foreach (var rd in devices) {
					if (rd.Matches(d))
						duplicate = true;
				}

				if (!duplicate)
					devices.Add(d);
			}

			var instrumentsTable = m_style.CreateTable(m_sf.T("Report_InstrumentDetails").ToUpper(m_sf.Culture), new[] {
				m_sf.T("Report_Model"), m_sf.T("SerialNumber"), m_sf.T("CalibrationDate"), m_sf.T("CalibrationDue")
			});

			foreach (var device in devices) {
				var instrument = !string.IsNullOrWhiteSpace(device.Model) ? device.Model : (object)new Phrase(m_sf.T("Report_InstrumentModelNotSet"), m_style.I);
				var instrumentSn = !string.IsNullOrWhiteSpace(device.SerialNumber) ? device.SerialNumber : (object)new Phrase(m_sf.T("Report_InstrumentSerialNotSet"), m_style.I);

				DateTime? calDate = null, calDue = null;

				// When several detail entries carry dates, the last non-null one wins. Date and
				// due date are taken independently, so they may come from different entries.
				foreach (var details in device.Details) {
					if (details.CalibrationDate != null) {
						calDate = details.CalibrationDate.Value;
					}
					if (details.CalibrationDue != null) {
						calDue = details.CalibrationDue.Value;
					}
				}

				var calibrationDate = calDate == null ? (object)new Phrase(m_sf.T("NotAvailable"), m_style.I) : m_sf.FormatDate(calDate);
				// With no due date but a known calibration date, the due date shown is one year
				// after calibration. With neither, both cells read not available.
				var calibrationDue = calDue == null ? calDate == null ? (object)new Phrase(m_sf.T("NotAvailable"), m_style.I) : m_sf.FormatDate(calDate.Value.AddYears(1))
					: m_sf.FormatDate(calDue);

				m_style.AddTableRow(instrumentsTable, new object[] { instrument, instrumentSn, calibrationDate, calibrationDue });
			}

			m_document.Add(instrumentsTable);
			#region Test Result Table
			// Calc Summary Table Data
			int testSteps = m_report.Items.Count;
			double? minFreq = null;
			double? maxFreq = null;
			double? maxTx1Dbm = null;
			double? maxTx2Dbm = null;
			bool passed = true;
			int? lowestOrder = null;
			double? peakLevel = null;

			{
				// Placeholder result and state passed to FormatPim when no test has a maximum; in
				// that case peakLevel stays null.
				var maxResult = new TestResult(Unit.dBm, null, null, null, null, null, null, null, null);
				var maxState = new State(Mirotix.Shared.TestType.PIM, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null);

				foreach (var item in m_report.Items) {
					var tp = item as TestPoint;
					if (tp != null && tp is Test) {
						var state = m_bundle.FindState(((Test)tp).StateId);

						// Only the start of the first F1 sweep range and the end of the first F2
						// range are used, so the minimum comes from transmitter 1 and the maximum
						// from transmitter 2.
						if (!minFreq.HasValue || state.F1_kHz.FirstOrDefault().Start < minFreq.Value)
							minFreq = state.F1_kHz.FirstOrDefault().Start;

						if (!maxFreq.HasValue || state.F2_kHz.FirstOrDefault().End > maxFreq.Value)
							maxFreq = state.F2_kHz.FirstOrDefault().End;

						// A test whose power is null leaves the maximum unset, so a later test
						// seeds it; the HasValue check guards the comparisons.
						if (!maxTx1Dbm.HasValue || (state.P1SP_dBm.HasValue && state.P1SP_dBm.Value > maxTx1Dbm.Value))
							maxTx1Dbm = state.P1SP_dBm;
						if (!maxTx2Dbm.HasValue || (state.P2SP_dBm.HasValue && state.P2SP_dBm.Value > maxTx2Dbm.Value))
							maxTx2Dbm = state.P2SP_dBm;

						// Example: tests of order 3, 5 and 7 give 3.
						if (!lowestOrder.HasValue || state.Product.Order < lowestOrder.Value)
							lowestOrder = state.Product.Order;

						var rres = ((Test)tp).Results.First();

						// Only the first result decides, and only an explicit false fails; a null
						// Pass counts as passed. Pass values true, null, false give a failed
						// report, while true, null give passed.
						if (rres.Pass.HasValue && !rres.Pass.Value) {
							passed = false;
						}

						if (((Test)tp).Results.First().Maximum != null) {

							// A peak equal to the current one does not replace it, so ties keep
							// the earliest test. maxResult and maxState stay paired with the test
							// that set peakLevel, for FormatPim.
							if (peakLevel.HasValue && ((Test)tp).Results.First().Maximum.Value.Y <= peakLevel.Value)
								continue;

							peakLevel = ((Test)tp).Results.First().Maximum.Value.Y;
							maxResult = ((Test)tp).Results.First();
							maxState = state;
						}
					}
				}

				// Format Summary Table
				var tx1Max = m_sf.FormatPower(maxTx1Dbm, Unit.dBm, Mirotix.Shared.TestType.PIM, Unit.dBm, true);
				var tx2Max = m_sf.FormatPower(maxTx2Dbm, Unit.dBm, Mirotix.Shared.TestType.PIM, Unit.dBm, true);
				// With no tests the lowest order prints as three dashes.
				var loPimOrder = lowestOrder.HasValue ? lowestOrder.Value.ToString() : "---";
				var peakPim = m_sf.FormatPim(peakLevel, Unit.dBm, maxState, Unit.dBm, true, maxResult);

				// Output Summary Table
				var sumNoOfStepsPhrase = new Phrase(m_sf.T("Report_NumberOfTestSteps"), m_style.TH);
				var sumMinFreqPhrase = new Phrase(m_sf.T("Report_Transmitter1MinimumFrequency_MHz"), m_style.TH);
				var sumMaxTx1Phrase = new Phrase(m_sf.T("Report_Transmitter1MaximumPower_dBm"), m_style.TH);
				var sumMaxFreqPhrase = new Phrase(m_sf.T("Report_Transmitter2MaximumFrequency_MHz"), m_style.TH);
				var sumMaxTx2Phrase = new Phrase(m_sf.T("Report_Transmitter2MaximumPower_dBm"), m_style.TH);
				var sumLowestPimOrderPhrase = new Phrase(m_sf.T("Report_LowestPIMOrder"), m_style.TH);
				var sumPeakPimPhrase = new Phrase(m_sf.T("PeakPIM"), m_style.TH);

				var summaryTable = m_style.CreateTable(m_sf.T("Report_TestSummary").ToUpper(m_sf.Culture), 2);

				m_style.AddTableRow(summaryTable, new object[] { sumNoOfStepsPhrase, testSteps.ToString() });
				m_style.AddTableRow(summaryTable, new object[] { sumMinFreqPhrase, m_sf.FormatFrequency(minFreq) });
				m_style.AddTableRow(summaryTable, new object[] { sumMaxTx1Phrase, tx1Max });
				m_style.AddTableRow(summaryTable, new object[] { sumMaxFreqPhrase, m_sf.FormatFrequency(maxFreq) });
				m_style.AddTableRow(summaryTable, new object[] { sumMaxTx2Phrase, tx2Max });
				m_style.AddTableRow(summaryTable, new object[] { sumLowestPimOrderPhrase, loPimOrder });
				m_style.AddTableRow(summaryTable, new object[] { sumPeakPimPhrase, peakPim });

				m_document.Add(summaryTable);

				// Pass/Fail
				var passfailPhrase = new Phrase(m_sf.FormatPassFailString(passed, true), m_style.PassFailLarge);
				var passfail = new Paragraph(passfailPhrase);
				passfail.Alignment = Element.ALIGN_RIGHT;
				// The paragraph is right-aligned and set 54 points in from the right margin.
				passfail.IndentationRight = 54;
				m_document.Add(passfail);
			}
			#endregion 
			// Start on next page
			m_document.NewPage();
		}

		private void RenderBody() {
			// The outer loop never advances i itself. The inner loop advances it and stops at the
			// end of the items or at the first test whose instruments conflict with the run; that
			// test then starts the next run.
			for (int i = 0; i < m_report.Items.Count; ) {
				var instruments = new Dictionary<Device, DeviceDetails>();
				var queue = new Queue<TestPoint>();
				for (; i < m_report.Items.Count; i++) {
					var tp = m_report.Items[i] as TestPoint;
					if (tp != null) {
						var test = tp as Test;

						if (test != null) {
							bool instrumentConflict = false;
							foreach (var guid in test.DeviceIds) {
								var deviceTuple = m_bundle.FindDevice(guid);
								// A conflict is a device already seen in this run with a different
								// details object, as judged by the type's != operator, so no run
								// holds two sets of details for one device.
								if (instruments.ContainsKey(deviceTuple.Item1) && instruments[deviceTuple.Item1] != deviceTuple.Item2) {
									instrumentConflict = true;
									break;
								}
							}

							if (instrumentConflict)
								break;

							// Devices are recorded only after every id has passed the check, so a
							// test that ends the run adds nothing to it.
							foreach (var guid in test.DeviceIds) {
								var deviceTuple = m_bundle.FindDevice(guid);
								instruments[deviceTuple.Item1] = deviceTuple.Item2;
							}
						}

						// Test points that are not Test join the run without any instrument check.
						queue.Enqueue(tp);
					}
				}

				// An empty queue means only non-test items were left. In that case i is at the end
				// and the outer loop exits.
				if (queue.Count == 0)
					continue;

				bool doneStates = false;

				while (!doneStates) {
					State state = null;
					var tps = new List<TestPoint>();
					var unitsPerLimit = new List<HashSet<Unit>>();

					// A group keeps taking points while no state is fixed, while the next point is
					// not a Test, or while the next test's state Matches the group's first state
					// at the report's decimal places. The first test that does not match ends the
					// group and starts the next one.
					while (queue.Count > 0 && (state == null || !(queue.Peek() is Test) || m_bundle.FindState(((Test)queue.Peek()).StateId).Matches(state, true, m_decimalPlaces))) {
						var tp = queue.Dequeue();
						tps.Add(tp);

						var test = tp as Test;
						if (test != null) {
							var qstate = m_bundle.FindState(test.StateId);
							if (state == null) {
								state = qstate;
							}

							// unitsPerLimit[k] collects the units of limit k across every test in
							// the group. For example, two tests whose first limits use dBm and dBc
							// give a first set of {dBm, dBc}, and a test with more limits
							// lengthens the list.
							for (int limitIndex = 0; limitIndex < qstate.Limits.Count; limitIndex++) {
								if (unitsPerLimit.Count <= limitIndex) {
									unitsPerLimit.Add(new HashSet<Unit>());
								}
								unitsPerLimit[limitIndex].Add(qstate.Limits[limitIndex].Unit);
							}
						}
					}

					IContentRenderer contentRenderer;
					// A group made only of non-test points has no state and goes to the first
					// renderer the dictionary yields.
					if (state == null) {
						contentRenderer = m_contentRenderers.Values.First();
					} else if (!m_contentRenderers.TryGetValue(state.TestType, out contentRenderer)) {
						throw new NotSupportedException("Unsupported test type: " + state.TestType);
					}

					contentRenderer.Render(m_writer, m_document, m_style, m_sf, state, tps, m_bundle.Root, unitsPerLimit);

					doneStates = queue.Count <= 0;
				}

			}
		}
	}
}
