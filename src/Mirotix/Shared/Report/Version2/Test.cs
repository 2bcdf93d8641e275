/*
 * Test adds the measurement state id, device ids, calibration span, trace-math text and a list of
 * results to the shared test-point data. It can be built from values, read back from the XML that
 * Serialize writes (the element and attribute names match on both sides), or converted from
 * Version1 records. Those records are either a single test point or a plot image with its parsed
 * plot data. GenerateLabels starts from the base labels and adds device, tone, power, sweep, limit
 * and peak entries taken from the supplied State. Limit labels pair state.Limits[i] with
 * Results[i], so the two lists must line up by index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using NodaTime;
using Mirotix.Platform;
using Range = Mirotix.Platform.Range;
using Mirotix.Platform.Plots;
using Mirotix.Platform.Units;
using Mirotix.Platform.Xml;

namespace Mirotix.Shared.Report.Version2
{
    [Preserve(AllMembers = true)]
    public class Test : TestPoint
    {
        #region Fields & Properties

        /// <summary>
        /// Set from state.Id in the legacy constructors and written as the StateID attribute, so a
        /// stored test can refer back to its State.
        /// </summary>
        public Guid StateId;

        /// <summary>
        /// Filled only by the constructors. Serialize writes each id as a DeviceDetails element
        /// with an ID attribute.
        /// </summary>
        public readonly List<Guid> DeviceIds = new List<Guid>();

        /// <summary>
        /// Both legacy constructors leave this null; only the value constructor and XML reading can
        /// set it.
        /// </summary>
        public TimeSpan? Calibrated;
        public string TraceMath;

        /// <summary>
        /// Position matters: GenerateLabels reads Results[i] for the limit at state.Limits[i].
        /// Every result with a Maximum also contributes to the Peak label.
        /// </summary>
        public readonly List<TestResult> Results = new List<TestResult>();

        #endregion

        #region Public Constructors & Destructor

        /// <summary>
        /// Null devices or results leave the lists empty; otherwise their items are appended to the
        /// readonly lists.
        /// </summary>
        public Test(Guid id, IDictionary<string, string> assets, DateTime time, Location location, string comment, IEnumerable<string> tags, Guid stateId, IList<Guid> devices, TimeSpan? calibrated, string traceMath, IEnumerable<TestResult> results)
            : base(id, assets, time, location, comment, tags)
        {
            StateId = stateId;

            if (devices != null) DeviceIds.AddRange(devices);
            Calibrated = calibrated;
            TraceMath = traceMath;

            if (results != null) Results.AddRange(results);
        }

        #endregion

        #region Public Constructors & Destructor: Deserialization

        /// <summary>
        /// Reads back the names written by Serialize after the base reads the shared test-point
        /// data.
        /// </summary>
        public Test(XElement element)
            : base(element)
        {
            StateId = element.Attribute("StateID").Convert<Guid>();
            DeviceIds.Clear();
            // Each child of Devices gives its ID attribute, whatever the child element is called.
            DeviceIds.AddRange(element.Element("Devices").Elements().Select(el => el.Attribute("ID").Convert<Guid>()));
            element.TryConvertValue("Calibrated", out Calibrated);
            element.TryConvertValue("TraceMath", out TraceMath);

            Results.Clear();
            // Elements("Results") is a sequence, so when that element is absent the result list
            // stays empty instead of failing.
            Results.AddRange(element.Elements("Results").Elements().Select(el => new TestResult(el)));
        }

        #endregion

        #region Public Constructors & Destructor: Legacy Qt Deserialization

        /// <summary>
        /// Converts a Version1 test point into a test with exactly one result built from it. Unlike
        /// the value constructor, devices is used without a null check.
        /// </summary>
        public Test(State state, List<DeviceDetails> devices, Version1.TestPoint testPoint)
            : base(testPoint)
        {
            StateId = state.Id;
            DeviceIds.AddRange(devices.Select(d => d.Id));
            Calibrated = null;

            Results.Add(new TestResult(testPoint));
        }

        /// <summary>
        /// Converts a Version1 plot image, recording its image and CSV file names as the Plot and
        /// Data assets. Results are derived from the plot traces according to the image mode.
        /// </summary>
        public Test(State state, List<DeviceDetails> devices, Version1.PlotImage plotImage, PlotData plotData)
            : base(plotImage)
        {
            StateId = state.Id;
            DeviceIds.AddRange(devices.Select(d => d.Id));
            Calibrated = null;

            Assets["Plot"] = plotImage.Filename;
            Assets["Data"] = plotImage.CSVFilename;

            // Time, PIM and Rx give one dBm result; DTP gives two results; any other mode throws
            // NotSupportedException.
            switch (plotImage.Mode)
            {
                case "Time":
                case "PIM":
                case "Rx":
                    // Maximum starts unset and is filled only from the traces. A null plotData
                    // therefore leaves a result with no peak and no pass/fail.
                    var testResult = new TestResult(Unit.dBm, null, null, null, null, null, null, null, null);
                    if (plotData != null)
                    {
                        foreach (var trace in plotData.Traces)
                        {
                            var maximum = trace.Maximum;
                            // Keeps the trace maximum with the highest Y; a trace with no
                            // maximum is skipped. For example, peaks -90, none, -95 end at -90.
                            if (maximum.HasValue && (!testResult.Maximum.HasValue || maximum.Value.Y > testResult.Maximum.Value.Y)) testResult.Maximum = maximum;
                        }
                    }
                    // Pass is decided only when a peak exists and the first limit has a reference,
                    // and the comparison is strict. With a reference of -90, a peak of -95 passes,
                    // while -90 or -85 fails.
                    if (testResult.Maximum.HasValue && state.Limits.Count > 0)
                    {
                        var limit = state.Limits.First();
                        if (limit.Reference.HasValue) testResult.Pass = testResult.Maximum.Value.Y < limit.Reference.Value;
                    }
                    Results.Add(testResult);
                    break;
                // The DTP result is added before the return-loss result, so limit i in
                // GenerateLabels pairs with them in that order. The first matching trace of each
                // type is used, and Pass is left unset.
                case "DTP":
                    var dtpResult = new TestResult(Unit.dBm, null, null, null, null, null, null, null, null);
                    var returnLossResult = new TestResult(Unit.dB, null, null, null, null, null, null, null, null);
                    if (plotData != null)
                    {
                        var dtpTrace = plotData.Traces.Find(t => t.Data.Type == Mirotix.Platform.MeasurementType.DTP);
                        if (dtpTrace != null) dtpResult.Maximum = dtpTrace.Maximum;
                        var returnLossTrace = plotData.Traces.Find(t => t.Data.Type == Mirotix.Platform.MeasurementType.ReturnLoss);
                        if (returnLossTrace != null) returnLossResult.Maximum = returnLossTrace.Maximum;
                    }
                    Results.Add(dtpResult);
                    Results.Add(returnLossResult);
                    break;
                default:
                    throw new NotSupportedException("Unsupported test type " + plotImage.Mode);
            }
        }

        #endregion

        #region Public Methods: Serialization

        /// <summary>
        /// Extends the base element in place. Each name written here is one the XML constructor
        /// reads.
        /// </summary>
        public override XElement Serialize()
        {
            var element = base.Serialize();
            element.Insert(1, new XAttribute("StateID", StateId));
            element.Add(new XElement("Devices", DeviceIds.Select(id => new XElement("DeviceDetails", new XAttribute("ID", id)))));
            element.TryAdd("Calibrated", Calibrated);
            element.TryAdd("TraceMath", TraceMath);
            element.Add(new XElement("Results", Results.Select(result => result.Serialize())));
            return element;
        }

        #endregion

        #region Public Methods: Labels

        /// <summary>
        /// Builds on the base labels, adding an entry for each piece of state or result data that
        /// is present. A missing value produces no entry, not an empty one.
        /// </summary>
        public override Dictionary<Label, string> GenerateLabels(State state, List<Tuple<Device, DeviceDetails>> devices, FormatOptions format)
        {
            var output = base.GenerateLabels(state, devices, format);

            if (devices != null)
            {
                // One line per device, in the form "Model (SerialNumber)".
                output[Label.Devices] = string.Join("\n",
                    devices.Select(d => string.Format("{0} ({1})", d.Item1.Model, d.Item1.SerialNumber)));
            }

            // Tone and power set-point labels appear only when at least one power set point
            // exists.
            if (state.P1SP_dBm.HasValue || state.P2SP_dBm.HasValue)
            {
                if (state.F1_kHz.Count > 0 || state.F2_kHz.Count > 0)
                {
                    // Each value is formatted with an empty unit callback, so the unit is appended
                    // once at the end. For example, two F1 ranges and one F2 range give "a, b / c
                    // MHz".
                    string tone1Label = string.Join(", ",
                        state.F1_kHz.Select(
                            r =>
                                UnitExtensions.ConvertAndFormat(format.FrequencyUnit, r, Unit.kHz,
                                    format.DecimalPlaces, s => "", format.Culture, "-", "")));
                    string tone2Label = string.Join(", ",
                        state.F2_kHz.Select(
                            r =>
                                UnitExtensions.ConvertAndFormat(format.FrequencyUnit, r, Unit.kHz,
                                    format.DecimalPlaces, s => "", format.Culture, "-", "")));

                    output[Label.ToneFrequencies] = string.Format("{0} / {1} {2}", tone1Label, tone2Label,
                        format.T(format.FrequencyUnit.ToString()));
                }
                // dBc is relative, so a dBc choice falls back to dBm for absolute set points; a
                // null choice also means dBm.
                var unit = format.PowerUnit ?? Unit.dBm;
                if (unit == Unit.dBc) unit = Unit.dBm;
                // A missing set point shows format.NullValueLabel in its slot, so the "p1 / p2
                // unit" layout is kept.
                string p1Label = state.P1SP_dBm.HasValue
                    ? UnitExtensions.ConvertAndFormat(unit, state.P1SP_dBm.Value, Unit.dBm, format.DecimalPlaces, s => "", format.Culture, "")
                    : format.NullValueLabel;
                string p2Label = state.P2SP_dBm.HasValue
                    ? UnitExtensions.ConvertAndFormat(unit, state.P2SP_dBm.Value, Unit.dBm, format.DecimalPlaces, s => "", format.Culture, "")
                    : format.NullValueLabel;
                output[Label.PowerSetpoints] = string.Format("{0} / {1} {2}", p1Label, p2Label, format.T(unit.ToString()));
            }

            if (state.Band != null)
            {
                output[Label.Band] = state.Band;
            }

            // Skipped when the first receive range is empty, even if later ranges are not.
            if (state.Rx_kHz.Count > 0 && !state.Rx_kHz.First().IsEmpty)
            {
                string values = string.Join(", ",
                    state.Rx_kHz.Select(
                        r =>
                            UnitExtensions.ConvertAndFormat(format.FrequencyUnit, r, Unit.kHz,
                                format.DecimalPlaces, s => "", format.Culture, "-", "")));
                output[Label.ReceiveFrequency] = string.Format("{0} {1}", values, format.T(format.FrequencyUnit.ToString()));
            }

            // Product is shown only alongside tone frequencies, which need both a power set point
            // and at least one tone frequency.
            if (state.Product != null && output.ContainsKey(Label.ToneFrequencies))
            {
                output[Label.Product] = state.Product.ToString();
            }

            if (state.Points.HasValue)
            {
                output[Label.NumberOfPoints] = state.Points.ToString();
            }

            if (state.Step_kHz.HasValue)
            {
                output[Label.Step] = Frequency.FormatPretty(state.Step_kHz.Value, Unit.kHz, format.DecimalPlaces, format.T, format.Culture);
            }

            if (state.Distance_m.HasValue)
            {
                output[Label.Distance] = UnitExtensions.ConvertAndFormat(format.DistanceUnit, state.Distance_m.Value, Unit.m,
                    format.DecimalPlaces, format.T, format.Culture);
            }

            if (state.VF.HasValue)
            {
                output[Label.VelocityFactor] = state.VF.Value.ToString("N" + format.DecimalPlaces);
            }

            if (state.Window != null)
            {
                output[Label.Window] = state.Window;
            }

            if (state.CableLoss_dB_per_m.HasValue)
            {
                // The pattern "0." followed by DecimalPlaces '#' characters trims trailing zeros.
                // With 2 places, 0.50 is shown as "0.5 dB/m".
                output[Label.CableLoss] = string.Format("{0} {1}/{2}",
                    state.CableLoss_dB_per_m.Value.ToString("0." + new string('#', format.DecimalPlaces)), format.T(Unit.dB.ToString()),
                    format.T(Unit.m.ToString()));
            }

            if (state.Limits.Count > 0)
            {
                var limits = new List<string>();

                // Reads Results[i] for each limit, so Results needs at least as many entries as
                // state.Limits. Otherwise the indexer throws.
                for (int i = 0; i < state.Limits.Count; ++i)
                {
                    var result = Results[i];
                    var limit = state.Limits[i];

                    var str = new System.Text.StringBuilder();

                    Unit unit;
                    // Power with set points uses the PIM unit. Power without set points uses
                    // format.PowerUnit unless it is null or dBc, in which case the limit's own
                    // unit is used. So PowerUnit dBm shows dBm, while PowerUnit dBc shows
                    // limit.Unit.
                    switch (limit.MeasurementType)
                    {
                        case MeasurementType.Power:
                            if (state.P1SP_dBm.HasValue || state.P2SP_dBm.HasValue)
                            {
                                unit = format.PIMUnit ?? limit.Unit;
                            }
                            else
                            {
                                unit = (format.PowerUnit ?? Unit.dBc) != Unit.dBc ? (format.PowerUnit ?? limit.Unit) : limit.Unit;
                            }
                            break;
                        case MeasurementType.LossGain:
                            unit = format.LossGainUnit ?? limit.Unit;
                            break;
                        case MeasurementType.Phase:
                        case MeasurementType.Complex:
                            unit = limit.Unit;
                            break;
                        default:
                            throw new NotSupportedException("Unsupported measurement type " + limit.MeasurementType);
                    }

                    Unit rangeUnit, rangeBaseUnit;
                    // PIM limits span time, swept tests span frequency, and RTF/DTF span distance.
                    // Each range is converted from the matching Bundle base unit.
                    switch (state.TestType)
                    {
                        case TestType.PIM:
                            rangeUnit = Unit.s;
                            rangeBaseUnit = Bundle.BaseTimeUnit;
                            break;
                        case TestType.SweptPIM:
                        case TestType.Rx:
                        case TestType.RL:
                        case TestType.Tx:
                        case TestType.CableLoss:
                            rangeUnit = format.FrequencyUnit;
                            rangeBaseUnit = Bundle.BaseFreqUnit;
                            break;
                        case TestType.RTF:
                        case TestType.DTF:
                            rangeUnit = format.DistanceUnit;
                            rangeBaseUnit = Bundle.BaseDistUnit;
                            break;
                        default:
                            throw new NotSupportedException("Unsupported test type " + state.TestType);
                    }

                    if (limit.Name != null)
                    {
                        str.Append(limit.Name);
                        str.Append(": ");
                    }

                    switch (limit.Type)
                    {
                        case LimitType.Minimum:
                        case LimitType.Maximum:
                            string type = limit.Type == LimitType.Minimum ? "Min" : "Max";
                            // Conversions involving dBc also receive both power set points, since
                            // dBc is relative to carrier power.
                            string referenceLabel =
                                limit.Unit == Unit.dBc || unit == Unit.dBc
                                    ? UnitExtensions.ConvertAndFormat(unit, limit.Reference.Value, limit.Unit, 
                                        state.P1SP_dBm, state.P2SP_dBm, format.DecimalPlaces, format.T, format.Culture)
                                    : UnitExtensions.ConvertAndFormat(unit, limit.Reference.Value, limit.Unit,
                                        format.DecimalPlaces, format.T, format.Culture);
                            str.AppendFormat("{0} {1}", format.T(type), referenceLabel);
                            break;
                        case LimitType.Ripple:
                            str.AppendFormat("{0} {1}", UnitExtensions.ConvertAndFormat(limit.Unit, limit.Ripple.Value, limit.Unit, format.DecimalPlaces, format.T, format.Culture), format.T("Ripple"));
                            break;
                        case LimitType.Tolerance:
                            // Reference and tolerance are formatted without units, giving "ref ±
                            // tol unit" with the limit's unit written once.
                            string tolerance = UnitExtensions.ConvertAndFormat(limit.Unit, limit.Tolerance.Value, limit.Unit, format.DecimalPlaces, s => "", format.Culture, "");
                            str.AppendFormat("{0} ± {1} {2}", UnitExtensions.ConvertAndFormat(limit.Unit, limit.Reference.Value, limit.Unit, format.DecimalPlaces, s => "", format.Culture, ""), tolerance, format.T(limit.Unit.ToString()));
                            break;
                        default:
                            throw new NotImplementedException("Unsupported limit type " + limit.Type);
                    }

                    // The range is appended after ", " only when it is neither null nor empty.
                    if (!Range.IsNullOrEmpty(limit.Range))
                    {
                        str.Append(", ");
                        str.Append(rangeUnit.ConvertAndFormat(limit.Range, rangeBaseUnit, format.DecimalPlaces,
                            s => format.T(s), format.Culture));
                    }

                    // A pass/fail suffix appears only when the paired result has a verdict.
                    if (result.Pass.HasValue)
                    {
                        str.AppendFormat(" ({0})", result.Pass.Value ? format.T("Pass") : format.T("Fail"));
                    }

                    limits.Add(str.ToString());
                }

                output[Label.Limits] = string.Join("\n", limits);
            }

            if (Results.Count > 0)
            {
                var peaks = new List<string>();

                foreach (var result in Results)
                {
                    // Results without a peak add nothing, so Peak lists fewer values than there
                    // are results.
                    if (!result.Maximum.HasValue) continue;

                    Unit unit;
                    // Uses the same unit choice as for limits, applied to the result's own unit
                    // and set points.
                    switch (result.MeasurementType)
                    {
                        case MeasurementType.Power:
                            if (result.P1_dBm.HasValue || result.P2_dBm.HasValue)
                            {
                                unit = format.PIMUnit ?? result.Unit;
                            }
                            else
                            {
                                unit = (format.PowerUnit ?? Unit.dBc) != Unit.dBc ? (format.PowerUnit ?? result.Unit) : result.Unit;
                            }
                            break;
                        case MeasurementType.LossGain:
                            unit = format.LossGainUnit ?? result.Unit;
                            break;
                        case MeasurementType.Phase:
                        case MeasurementType.Complex:
                            unit = result.Unit;
                            break;
                        default:
                            throw new NotSupportedException("Unsupported measurement type " + result.MeasurementType);
                    }

                    if (unit == Unit.dBc || result.Unit == Unit.dBc)
                    {
                        peaks.Add(UnitExtensions.ConvertAndFormat(unit, result.Maximum.Value.Y, result.Unit, result.P1_dBm, result.P2_dBm, format.DecimalPlaces, format.T, format.Culture));
                    }
                    else
                    {
                        peaks.Add(UnitExtensions.ConvertAndFormat(unit, result.Maximum.Value.Y, result.Unit, format.DecimalPlaces, format.T, format.Culture));
                    }
                }

                // No Peak label is added when no result has a maximum.
                if (peaks.Count > 0)
                {
                    output[Label.Peak] = string.Join(", ", peaks);
                }
            }

            // Move comments to its own section at the bottom for clarity.

            if (output.ContainsKey(Label.Comment))
            {
                string comment = output[Label.Comment];
                output.Remove(Label.Comment);
                output.Add(Label.Comment, comment);
            }

            return output;
        }

        #endregion
    }
}
