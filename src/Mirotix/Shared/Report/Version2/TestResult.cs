/*
 * Holds one measured result: its unit, optional P1 and P2 powers, lead, maximum and minimum
 * points, average, ripple and a pass flag. It can be built directly, from an XML element, or from
 * a version 1 time-mode test point. Serialize writes the measurement type and unit as attributes
 * and hands each optional value to TryAdd. Deserialize reads only the unit attribute and derives
 * the measurement type from it, so a stored MeasurementType attribute is not read back.
 */
using System;
using System.Xml.Linq;

using Mirotix.Platform;
using Mirotix.Platform.Units;
using Mirotix.Platform.Xml;
using Mirotix.Shared.Report.Version1;

namespace Mirotix.Shared.Report.Version2 {
	public class TestResult {
		public MeasurementType MeasurementType;
		public Unit Unit;
		public double? P1_dBm;
		public double? P2_dBm;
		public PointD? Lead;
		public PointD? Maximum;
		public PointD? Minimum;
		public double? Average;
		public double? Ripple;
		public bool? Pass;

		public TestResult(Unit unit, double? p1_dBm=null, double? p2_dBm=null, PointD? lead=null, PointD? maximum=null, PointD? minimum=null, double? average=null, double? ripple=null, bool? pass=null) {
			MeasurementType = unit.GetMeasurementType();
			Unit = unit;
			P1_dBm = p1_dBm;
			P2_dBm = p2_dBm;
			Lead = lead;
			Maximum = maximum;
			Minimum = minimum;
			Average = average;
			Ripple = ripple;
			Pass = pass;
		}

		public TestResult(XElement element) {
			Deserialize(element);
		}

		public TestResult(Version1.TestPoint testPoint) {
			// Only time-mode points convert; any other mode throws before any field is set.
			if (testPoint.Mode != "Time") {
				throw new InvalidOperationException($"A version 1 to 2 converter for '{testPoint.Mode}' mode test points has not be implemented due to the fact that it's not used in any products.");
			}

			MeasurementType = MeasurementType.Power;
			Unit = Unit.dBm;
			// Powers that are not above zero are stored as null, so a P1 of 0 or -5 ends up
			// absent.
			P1_dBm = testPoint.P1_dBm > 0 ? testPoint.P1_dBm : (double?)null;
			P2_dBm = testPoint.P2_dBm > 0 ? testPoint.P2_dBm : (double?)null;
			// X is set to NaN and only Y carries the level: PIM for Lead, peak PIM for Maximum.
			Lead = new PointD(double.NaN, testPoint.PIM_dBm);
			Maximum = new PointD(double.NaN, testPoint.PeakPIM_dBm);
			Minimum = null;
			Average = null;
			Ripple = null;
			Pass = testPoint.Pass;
		}

		public XElement Serialize() {
			var element = new XElement(nameof(TestResult),
				new XAttribute(nameof(MeasurementType), MeasurementType),
				new XAttribute(nameof(Unit), Unit));
			element.TryAdd("P1", P1_dBm);
			element.TryAdd("P2", P2_dBm);
			element.TryAdd("Lead", Lead);
			element.TryAdd("Maximum", Maximum);
			element.TryAdd("Minimum", Minimum);
			element.TryAdd("Average", Average);
			element.TryAdd("Ripple", Ripple);
			element.TryAdd("Pass", Pass);
			return element;
		}
		public void Deserialize(XElement element) {
			// Throws ArgumentException with no message when the element's local name is not
			// TestResult; namespaces are ignored.
			if (element.Name.LocalName != nameof(TestResult))
				throw new ArgumentException();

			Unit = element.Attribute(nameof(Unit)).Convert<Unit>();
			MeasurementType = Unit.GetMeasurementType();

			element.TryConvertValue("P1", out P1_dBm);
			element.TryConvertValue("P2", out P2_dBm);
			element.TryConvertValue("Lead", out Lead);
			element.TryConvertValue("Maximum", out Maximum);
			element.TryConvertValue("Minimum", out Minimum);
			element.TryConvertValue("Average", out Average);
			element.TryConvertValue("Ripple", out Ripple);
			element.TryConvertValue("Pass", out Pass);
		}
	}
}
