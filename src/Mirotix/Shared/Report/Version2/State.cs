/*
 * Holds the settings of one test in a version-2 report: test type, carrier and receive frequency
 * ranges in kHz, power setpoints, ports, band, product, distance-to-fault parameters and limits. A
 * State is built from explicit values, read back from a "State" XML element, or converted from a
 * version-1 state together with a test point or a plot image. Serialize writes the element that
 * the XElement constructor reads, and range lists pass through SerializeRanges and
 * DeserializeRanges as comma-separated text. Matches compares two states field by field, with
 * limits compared in order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Mirotix.Platform;
using Range = Mirotix.Platform.Range;
using Mirotix.Platform.PIM;
using Mirotix.Platform.Units;
using Mirotix.Platform.Plots;
using Mirotix.Platform.Xml;

namespace Mirotix.Shared.Report.Version2
{
    public class State
    {
        /// <summary>
        /// Identifies the state; Matches treats two states with equal Id as matching without
        /// checking any other field.
        /// </summary>
        public Guid Id;

        public TestType TestType;

        /// <summary>
        /// A single frequency is kept as a range whose start equals its end, which is how the
        /// version-1 conversion stores fixed carriers.
        /// </summary>
        public readonly List<Range> F1_kHz = new List<Range>();
        public readonly List<Range> F2_kHz = new List<Range>();
        /// <summary>
        /// Left null by the version-1 conversion when the matching carrier is disabled.
        /// </summary>
        public double? P1SP_dBm;
        public double? P2SP_dBm;

        public string TxPort;
        public string Band;
        public Product Product;

        public readonly List<Range> Rx_kHz = new List<Range>();
        public double? Distance_m;
        public int? Points;
        public double? Step_kHz;

        public double? VF;
        public string Window;
        public double? CableLoss_dB_per_m;

        public string RxPort;

        public readonly List<Limit> Limits = new List<Limit>();

        /// <summary>
        /// Null enumerables leave the corresponding lists empty; every other argument is copied as
        /// given, including nulls.
        /// </summary>
        public State(TestType testType, IEnumerable<Range> f1_kHz = null, IEnumerable<Range> f2_kHz = null, double? p1SP_dBm = null, double? p2SP_dBm = null,
            string txPort = null, string band = null, Product product = null, IEnumerable<Range> rx_kHz = null, string rxPort = null, int? points = null,
            double? step_kHz = null, double? distance_m = null, double? vf = null, string window = null, double? cableLoss_dB_per_m = null, IEnumerable<Limit> limits = null)
        {
            // A new Id is drawn on each construction, so two states built from the same values
            // only match through the field comparison in Matches.
            Id = Guid.NewGuid();
            TestType = testType;
            if (f1_kHz != null)
            {
                F1_kHz.AddRange(f1_kHz);
            }
            if (f2_kHz != null)
            {
                F2_kHz.AddRange(f2_kHz);
            }
            P1SP_dBm = p1SP_dBm;
            P2SP_dBm = p2SP_dBm;
            TxPort = txPort;
            Band = band;
            Product = product;
            if (rx_kHz != null)
            {
                Rx_kHz.AddRange(rx_kHz);
            }
            RxPort = rxPort;
            Points = points;
            Step_kHz = step_kHz;
            Distance_m = distance_m;
            VF = vf;
            Window = window;
            CableLoss_dB_per_m = cableLoss_dB_per_m;
            if (limits != null)
            {
                Limits.AddRange(limits);
            }
        }

        /// <summary>
        /// Throws ArgumentException when the element is not named "State".
        /// </summary>
        public State(XElement element)
        {
            if (element.Name.LocalName != "State")
            {
                throw new ArgumentException();
            }

            Id = element.Attribute("ID").Convert<Guid>();
            TestType = element.Attribute("TestType").Convert<TestType>();
            // The initialised lists are replaced here by lists from DeserializeRanges, which are
            // empty when the attribute is missing or blank.
            F1_kHz = DeserializeRanges(element.Attribute("F1_kHz"));
            F2_kHz = DeserializeRanges(element.Attribute("F2_kHz"));
            element.TryConvertValue("P1SP_dBm", out P1SP_dBm);
            element.TryConvertValue("P2SP_dBm", out P2SP_dBm);
            element.TryConvertValue("TxPort", out TxPort);
            element.TryConvertValue("Band", out Band);
            element.TryConvertValue("Product", out Product);
            Rx_kHz = DeserializeRanges(element.Attribute("Rx_kHz"));
            element.TryConvertValue("RxPort", out RxPort);
            element.TryConvertValue("Points", out Points);
            element.TryConvertValue("Step_kHz", out Step_kHz);
            element.TryConvertValue("Distance_m", out Distance_m);
            element.TryConvertValue("VF", out VF);
            element.TryConvertValue("Window", out Window);
            element.TryConvertValue("CableLoss_dB_per_m", out CableLoss_dB_per_m);
            // The Limits child is optional; each of its child elements becomes one Limit in
            // document order, and Matches depends on that order.
            if (element.Element("Limits") != null)
            {
                Limits.AddRange(element.Element("Limits").Elements().Select(el => new Limit(el)));
            }
        }

        /// <summary>
        /// A test point carries no plot data, so in "PIM" and "Rx" modes the receive range list
        /// stays empty.
        /// </summary>
        public State(Version1.State state, Version1.TestPoint testPoint)
            : this(state, testPoint, testPoint.Mode, null)
        {
        }

        public State(Version1.State state, Version1.PlotImage plotImage, PlotData plotData)
            : this(state, plotImage, plotImage.Mode, plotData)
        {
        }

        /// <summary>
        /// The mode string picks the test type: "Time" gives PIM, "PIM" gives SweptPIM, "Rx" gives
        /// Rx and "DTP" gives RTF; any other mode throws NotSupportedException. In every mode a
        /// power setpoint is copied only when its carrier is enabled.
        /// </summary>
        private State(Version1.State state, Version1.AbstractReportItem item, string mode, PlotData plotData)
        {
            Id = Guid.NewGuid();

            switch (mode)
            {
                case "Time":                        
                    TestType = TestType.PIM;
                    Band = state.Band;
                    F1_kHz.Add(new Range(state.Tx1Frequency_kHz, state.Tx1Frequency_kHz));
                    F2_kHz.Add(new Range(state.Tx2Frequency_kHz, state.Tx2Frequency_kHz));
                    if (state.Tx1Enabled)
                    {
                        P1SP_dBm = state.PowerSetpoint1_dBm;
                    }
                    if (state.Tx2Enabled)
                    {
                        P2SP_dBm = state.PowerSetpoint2_dBm;
                    }
                    Rx_kHz.Add(new Range(state.IMFrequency_kHz, state.IMFrequency_kHz));
                    // An intermodulation frequency below Tx1 gives the lower product, otherwise
                    // the upper one. For example, with Tx1 at 935000 kHz and IM at 890000 kHz the
                    // side is Low.
                    Product = Product.ByOrderAndSide(state.Product, state.IMFrequency_kHz < state.Tx1Frequency_kHz ? ProductSide.Low : ProductSide.High);
                    // The threshold comes from the item's own state, not from the state argument.
                    Limits.Add(new Limit(LimitType.Maximum, Unit.dBm) { Reference = item.State.PIMThreshold_dBm });
                    break;

                case "PIM":
                    TestType = TestType.SweptPIM;
                    Band = state.Band;
                    F1_kHz.Add(state.Tx1FrequencyRange_kHz);
                    F2_kHz.Add(state.Tx2FrequencyRange_kHz);
                    if (state.Tx1Enabled)
                    {
                        P1SP_dBm = state.PowerSetpoint1_dBm;
                    }
                    if (state.Tx2Enabled)
                    {
                        P2SP_dBm = state.PowerSetpoint2_dBm;
                    }
                    if (plotData != null)
                    {
                        // Takes the data range of each trace in trace order, skipping traces whose
                        // range is null or empty.
                        Rx_kHz.AddRange(plotData.Traces.Select(t => new { t, t.Data.Range }).Where(a => !Range.IsNullOrEmpty(a.Range)).Select(a => a.Range));
                    }
                    // The side can only be chosen when both lists have a range. It compares the
                    // start of the first receive range with the start of the first F1 range: a
                    // receive start of 1700000 kHz against an F1 start of 1805000 kHz gives Low.
                    // Otherwise Product stays null.
                    if (F1_kHz.Count > 0 && Rx_kHz.Count > 0)
                    {
                        var ps = Rx_kHz.First().Start < F1_kHz.First().Start ? ProductSide.Low : ProductSide.High;
                        Product = Product.ByOrderAndSide(state.Product, ps);
                    }
                    Limits.Add(new Limit(LimitType.Maximum, Unit.dBm) { Reference = item.State.PIMThreshold_dBm });
                    break;

                case "Rx":
                    TestType = TestType.Rx;
                    F1_kHz.Add(new Range(state.Tx1Frequency_kHz, state.Tx1Frequency_kHz));
                    F2_kHz.Add(new Range(state.Tx2Frequency_kHz, state.Tx2Frequency_kHz));
                    if (state.Tx1Enabled)
                    {
                        P1SP_dBm = state.PowerSetpoint1_dBm;
                    }
                    if (state.Tx2Enabled)
                    {
                        P2SP_dBm = state.PowerSetpoint2_dBm;
                    }
                    if (plotData != null)
                    {
                        Rx_kHz.AddRange(plotData.Traces.Select(t => new { t, t.Data.Range }).Where(a => !Range.IsNullOrEmpty(a.Range)).Select(a => a.Range));
                    }
                    // Band is not set in this mode; the band name is kept as the limit's name
                    // instead.
                    Limits.Add(new Limit(LimitType.Maximum, Unit.dBm) { Reference = item.State.PIMThreshold_dBm, Name = state.Band });
                    break;

                case "DTP":
                    TestType = TestType.RTF;
                    Band = state.Band;
                    F1_kHz.Add(state.Tx1FrequencyRange_kHz);
                    F2_kHz.Add(state.Tx2FrequencyRange_kHz);
                    if (state.Tx1Enabled)
                    {
                        P1SP_dBm = state.PowerSetpoint1_dBm;
                    }
                    if (state.Tx2Enabled)
                    {
                        P2SP_dBm = state.PowerSetpoint2_dBm;
                    }
                    // Distance-to-fault states get no limit.
                    Distance_m = state.RTFRange_m;
                    break;

                default:
                    throw new NotSupportedException("Unsupported test point mode " + mode);
            }
        }

        /// <summary>
        /// ID and TestType are always written; the names passed to TryAdd must match those the
        /// XElement constructor reads back.
        /// </summary>
        public XElement Serialize()
        {
            var xe = new XElement("State", new XAttribute("ID", Id), new XAttribute("TestType", TestType));
            // An empty list gives null from SerializeRanges, and the reader turns a missing value
            // back into an empty list.
            xe.TryAdd("F1_kHz", SerializeRanges(F1_kHz));
            xe.TryAdd("F2_kHz", SerializeRanges(F2_kHz));
            xe.TryAdd("P1SP_dBm", P1SP_dBm);
            xe.TryAdd("P2SP_dBm", P2SP_dBm);
            xe.TryAdd("TxPort", TxPort);
            xe.TryAdd("Band", Band);
            xe.TryAdd("Product", Product);
            xe.TryAdd("Rx_kHz", SerializeRanges(Rx_kHz));
            xe.TryAdd("RxPort", RxPort);
            xe.TryAdd("Points", Points);
            xe.TryAdd("Step_kHz", Step_kHz);
            xe.TryAdd("Distance_m", Distance_m);
            xe.TryAdd("VF", VF);
            xe.TryAdd("Window", Window);
            xe.TryAdd("CableLoss_dB_per_m", CableLoss_dB_per_m);
            // The Limits element is written only when there are limits; the reader treats its
            // absence as no limits.
            if (Limits.Count > 0)
            {
                xe.Add(new XElement("Limits", Limits.Select(limit => limit.Serialize())));
            }
            return xe;
        }

        /// <summary>
        /// A zero-span range is written as its start alone and any other as "start:end", joined by
        /// commas. For example, 935000..935000 and 925000..960000 become "935000,925000:960000".
        /// Invariant culture keeps '.' as the decimal point, so the text never contains a
        /// culture-specific separator.
        /// </summary>
        private string SerializeRanges(List<Range> ranges)
        {
            // Returns null rather than an empty string for an empty list.
            if (ranges.Count == 0)
            {
                return null;
            }
            var strs = new List<string>();
            foreach (var range in ranges)
            {
                if (range.Span == 0)
                {
                    strs.Add(range.Start.ToString(CultureInfo.InvariantCulture));
                }
                else
                {
                    strs.Add(string.Format(CultureInfo.InvariantCulture, "{0}:{1}", range.Start, range.End));
                }
            }
            return string.Join(",", strs);
        }

        /// <summary>
        /// Reverses SerializeRanges: a null or whitespace attribute gives an empty list, and each
        /// comma-separated piece becomes one range.
        /// </summary>
        private List<Range> DeserializeRanges(XAttribute attribute)
        {
            var ranges = new List<Range>();
            if (attribute != null && !string.IsNullOrWhiteSpace(attribute.Value))
            {
                var strs = attribute.Value.Split(',');
                foreach (var str in strs)
                {
                    // Skips empty pieces, such as those left by a trailing or doubled comma.
                    if (str.Length == 0)
                    {
                        continue;
                    }
                    var valStrs = str.Split(':');
                    // A single number becomes a zero-span range. With a colon, only the first two
                    // parts are used and any further parts are ignored. Text that is not a number
                    // makes double.Parse throw FormatException.
                    if (valStrs.Length == 1)
                    {
                        ranges.Add(new Range(double.Parse(valStrs[0], CultureInfo.InvariantCulture), double.Parse(valStrs[0], CultureInfo.InvariantCulture)));
                    }
                    else
                    {
                        ranges.Add(new Range(double.Parse(valStrs[0], CultureInfo.InvariantCulture), double.Parse(valStrs[1], CultureInfo.InvariantCulture)));
                    }
                }
            }
            return ranges;
        }

        public List<LimitType> UniqueLimitTypes
        {
            get
            {
                // Builds a new list on each call, so changes to it do not affect Limits.
                return new List<LimitType>(Limits.Select(l => l.Type).Distinct());
            }
        }

        /// <summary>
        /// convertLimits and decimalPlaces are only passed on to Limit.Matches for each limit pair.
        /// </summary>
        public bool Matches(State state, bool convertLimits = false, int? decimalPlaces = null)
        {
            if (state == null)
            {
                return false;
            }
            // Equal Id short-circuits the comparison, so a state whose fields were changed after
            // copying still matches by Id.
            if (this == state || Id == state.Id)
            {
                return true;
            }

            // Range lists must have equal counts and every range here must occur in the other
            // list, so their order does not matter.
            if (TestType != state.TestType || F1_kHz.Count != state.F1_kHz.Count || F2_kHz.Count != state.F2_kHz.Count ||
                F1_kHz.Except(state.F1_kHz).Count() != 0 || F2_kHz.Except(state.F2_kHz).Count() != 0)
            {
                return false;
            }
            // Nullable fields compare as equal only when both are null or both hold the same
            // value.
            if (P1SP_dBm != state.P1SP_dBm || P2SP_dBm != state.P2SP_dBm || TxPort != state.TxPort || Band != state.Band || Product != state.Product ||
                Rx_kHz.Count != state.Rx_kHz.Count || Rx_kHz.Except(state.Rx_kHz).Count() != 0)
            {
                return false;
            }
            if (Points != state.Points || Step_kHz != state.Step_kHz || Distance_m != state.Distance_m || VF != state.VF || Window != state.Window ||
                CableLoss_dB_per_m != state.CableLoss_dB_per_m || Limits.Count != state.Limits.Count)
            {
                return false;
            }
            // Limits are compared pairwise by index, so the same limits in a different order do
            // not match.
            for (var i = 0; i < Limits.Count; i++)
            {
                if (!Limits[i].Matches(state.Limits[i], convertLimits, decimalPlaces))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
