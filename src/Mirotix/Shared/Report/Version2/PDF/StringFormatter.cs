/*
 * Turns measured values, limits, dates and pass/fail flags into localized display strings for PDF
 * reports. The constructor fixes the culture, time zone, decimal places, per-test forced units and
 * the frequency and distance display units, and every Format method reads these settings. Numbers
 * go through UnitExtensions.ConvertAndFormat: frequency and distance convert from Bundle base
 * units, while power, PIM and reflection values convert from their input unit into a unit chosen
 * by GetMeasUnit. Missing values print as "---" followed by the translated unit name, and labels
 * pass through T. Limit-based methods switch on LimitType and throw NotSupportedException for any
 * type they do not handle.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using NodaTime;
using Mirotix.Platform;
using Range = Mirotix.Platform.Range;
using Mirotix.Platform.Extensions;
using Mirotix.Platform.Units;
using Mirotix.Shared.Report.Version2;

namespace Mirotix.Shared.Report.Version2.PDF
{
    public class StringFormatter
    {
        private const string WHITE_SPACE = " ";
        private const string RANGE_SEPERATOR = "-";

        /// <summary>
        /// Any failure to resolve timeZoneString is swallowed and leaves m_timeZone null, which
        /// makes date output fall back to UTC with a "(UTC)" suffix.
        /// </summary>
        public StringFormatter(CultureInfo culture, string timeZoneString, int decimalPlaces,
            Dictionary<TestType, Unit> testUnits, Unit timeUnit, Unit freqUnit, Unit distUnit)
        {
            try
            {
                m_timeZone = DateTimeUtil.GetTimeZoneFromID(timeZoneString);
            }
            catch { }
            m_culture = culture;

            m_decimalPlaces = decimalPlaces;
            // A null testUnits becomes an empty map, so the ContainsKey checks in the formatting
            // methods need no null test.
            m_forcedUnits = new ReadOnlyDictionary<TestType, Unit>(testUnits ?? new Dictionary<TestType, Unit>());
            m_timeUnit = timeUnit;
            m_freqUnit = freqUnit;
            m_distUnit = distUnit;
        }

        private CultureInfo m_culture;
        public CultureInfo Culture
        {
            get { return m_culture; }
        }

        private DateTimeZone m_timeZone;

        public ReadOnlyDictionary<MeasurementType, Unit> DefaultMeasurementDisplayUnits { get; private set; }

        /// <summary>
        /// These are the units forced per test type. When allowForcedUnit is true they override any
        /// requested unit, and their presence makes the multi-unit overloads produce a single
        /// value.
        /// </summary>
        public ReadOnlyDictionary<TestType, Unit> m_forcedUnits;

        private int m_decimalPlaces;

        private readonly Unit m_timeUnit;
        private readonly Unit m_freqUnit;
        private readonly Unit m_distUnit;

        /// <summary>
        /// Chooses the display unit. First the forced unit for the test type is used, if allowed;
        /// otherwise the requested unit; otherwise inputUnit. A choice whose measurement type
        /// differs from inputUnit's is replaced by inputUnit, so conversion always stays within one
        /// kind of quantity.
        /// </summary>
        private Unit GetMeasUnit(TestType testType, Unit inputUnit, Unit? requestedUnit, bool allowForcedUnit)
        {
            if (testType == TestType.RTF)
            {
                // RTF values whose input unit is outside LossGain.Units are looked up under RL's
                // forced unit instead of RTF's.
                testType = LossGain.Units.Contains(inputUnit) ? TestType.RTF : TestType.RL;
            }

            Unit unit;

            if (allowForcedUnit && m_forcedUnits.ContainsKey(testType))
            {
                unit = m_forcedUnits[testType];
            }
            else
            {
                unit = requestedUnit ?? inputUnit;
            }

            if (unit.GetMeasurementType() == inputUnit.GetMeasurementType())
            {
                return unit;
            }
            else
            {
                return inputUnit;
            }
        }

        public string FormatFrequency(double? value)
        {
            if (value != null)
            {
                // The value is taken as being in Bundle.BaseFreqUnit and converted to the
                // configured frequency unit.
                return UnitExtensions.ConvertAndFormat(m_freqUnit, value.Value, Bundle.BaseFreqUnit, m_decimalPlaces, T, m_culture, WHITE_SPACE);
            }
            return string.Format("--- {0}", T(m_freqUnit.ToString()));
        }
        public string FormatFrequency(PointD? value)
        {
            return FormatFrequency(value == null ? (double?)null : value.Value.X);
        }

        public string FormatFrequency(Range value)
        {
            if (value != null)
            {
                // A zero-span range prints as one value instead of "x-x".
                if (value.Span == 0)
                {
                    return FormatFrequency(value.Start);
                }
                else
                {
                    // Both ends are converted and joined with "-", followed by a single unit
                    // label.
                    return UnitExtensions.ConvertAndFormat(m_freqUnit, value, Bundle.BaseFreqUnit, m_decimalPlaces, T, m_culture, RANGE_SEPERATOR, WHITE_SPACE);
                }
            }
            return string.Format("--- {0}", T(m_freqUnit.ToString()));
        }

        public string FormatToneFrequencies(State state, string delim = WHITE_SPACE)
        {
            // Only the first F1 and first F2 entries are shown; an empty list yields the element
            // type's default.
            return string.Format("{0}{1}{2}", FormatFrequency(state.F1_kHz.FirstOrDefault()), delim, FormatFrequency(state.F2_kHz.FirstOrDefault()));
        }

        public string FormatRxFrequency(Limit limit, State state, string delim = " ")
        {
            // A non-empty limit range takes priority over the state's Rx frequencies, which are
            // otherwise printed one by one and joined by delim.
            if (limit != null && !Range.IsNullOrEmpty(limit.Range))
            {
                return FormatFrequency(limit.Range);
            }
            return string.Join(delim, state.Rx_kHz.Select(r => FormatFrequency(r)));
        }

        /// <summary>
        /// Chooses the unit from the raw value, before conversion from Bundle.BaseFreqUnit. For
        /// example, 2500 selects MHz and 0.5 selects Hz. A null value keeps the configured
        /// frequency unit for the "---" label.
        /// </summary>
        public string FormatFrequencyPretty(double? value)
        {
            Unit freqUnit = m_freqUnit;
            if (value != null)
            {
                double freqConverted = value.Value;
                if (freqConverted >= 1e6)
                {
                    freqUnit = Unit.GHz;
                }
                else if (freqConverted >= 1000)
                {
                    freqUnit = Unit.MHz;
                }
                else if (freqConverted >= 1)
                {
                    freqUnit = Unit.kHz;
                }
                else
                {
                    freqUnit = Unit.Hz;
                }

                return UnitExtensions.ConvertAndFormat(freqUnit, freqConverted, Bundle.BaseFreqUnit, m_decimalPlaces, T, m_culture, WHITE_SPACE);
            }
            return string.Format("--- {0}", T(freqUnit.ToString()));
        }

        /// <summary>
        /// Ripple limits have no frequency to report, so they give an empty string. Tolerance
        /// limits print the maximum and minimum on two lines.
        /// </summary>
        public string FormatFrequency(Limit limit, TestResult testResult)
        {
            switch (limit.Type)
            {
                case LimitType.Maximum:
                    return FormatFrequency(testResult.Maximum);
                case LimitType.Minimum:
                    return FormatFrequency(testResult.Minimum);
                case LimitType.Ripple:
                    return "";
                case LimitType.Tolerance:
                    return string.Format("{0}\n{1}", FormatFrequency(testResult.Maximum), FormatFrequency(testResult.Minimum));
                default:
                    throw new NotSupportedException("Unsupported limit type " + limit.Type);
            }
        }

        public string FormatPower(double? value, Unit inputUnit, TestType testType, Unit? requestedUnit, bool allowForcedUnit)
        {
            Unit measUnit = GetMeasUnit(testType, inputUnit, requestedUnit, allowForcedUnit);

            // Unit.none falls back to the input unit so the value is still shown without
            // conversion.
            if (measUnit == Unit.none)
            {
                measUnit = inputUnit;
            }

            if (value != null)
            {
                return UnitExtensions.ConvertAndFormat(measUnit, value.Value, inputUnit, m_decimalPlaces, T, m_culture, WHITE_SPACE);
            }
            return string.Format("--- {0}", T(measUnit.ToString()));
        }
        public string FormatPower(PointD? value, Unit inputUnit, State state, Unit? requestedUnit, bool allowForcedUnit)
        {
            // For a point, Y holds the power; X is ignored here.
            return FormatPower(value == null ? (double?)null : value.Value.Y, inputUnit, state.TestType, requestedUnit, allowForcedUnit);
        }

        public string FormatPowerSetpoints(State state, Unit? requestedUnit, string delim = " ")
        {
            return string.Format("{0}{1}{2}", FormatPower(state.P1SP_dBm, Unit.dBm, state.TestType, requestedUnit, true), delim, FormatPower(state.P2SP_dBm, Unit.dBm, state.TestType, requestedUnit, true));
        }

        /// <summary>
        /// A forced unit for the test type, or no requested units, gives one value per setpoint.
        /// Otherwise each setpoint is shown once per requested unit with forcing disabled and the
        /// parts joined by the separator. For example, with {dBm, W}, P1 shows its value in dBm,
        /// then "/", then in W, followed by delim and the same for P2.
        /// </summary>
        public string FormatPowerSetpoints(State state, HashSet<Unit> requestedUnits, string delim = WHITE_SPACE, string seperator = "/")
        {
            string p1;
            string p2;

            if (m_forcedUnits.ContainsKey(state.TestType) || requestedUnits == null || requestedUnits.Count == 0)
            {
                p1 = FormatPower(state.P1SP_dBm, Unit.dBm, state.TestType, null, true);
                p2 = FormatPower(state.P2SP_dBm, Unit.dBm, state.TestType, null, true);
            }
            else 
            {
                p1 = string.Join(seperator, requestedUnits.Select(unit => FormatPower(state.P1SP_dBm, Unit.dBm, state.TestType, unit, false)));
                p2 = string.Join(seperator, requestedUnits.Select(unit => FormatPower(state.P2SP_dBm, Unit.dBm, state.TestType, unit, false)));
            }

            return string.Format("{0}{1}{2}", p1, delim, p2);
        }

        public string FormatPowers(TestResult tr, TestType testType, string delim = WHITE_SPACE)
        {
            return string.Format("{0}{1}{2}", FormatPower(tr.P1_dBm, Unit.dBm, testType, null, true), delim, FormatPower(tr.P2_dBm, Unit.dBm, testType, null, true));
        }

        /// <summary>
        /// The carrier powers are passed to the conversion only when both are known. With either
        /// missing, the plain input-to-display conversion is used, and a Unit.none choice is first
        /// resolved to the requested unit and then, if still none, to inputUnit.
        /// </summary>
        private string FormatPim(double? value, Unit inputUnit, TestType testType, double? p1_dBm, double? p2_dBm, Unit? requestedUnit, bool allowForcedUnit)
        {
            Unit measUnit = GetMeasUnit(testType, inputUnit, requestedUnit, allowForcedUnit);

            if ((p1_dBm == null || p2_dBm == null) && measUnit == Unit.none)
            {
                measUnit = requestedUnit ?? inputUnit;
            }

            if ((p1_dBm == null || p2_dBm == null) && measUnit == Unit.none)
            {
                measUnit = inputUnit;
            }

            if (value != null)
            {
                if (p1_dBm != null && p2_dBm != null)
                {
                    return UnitExtensions.ConvertAndFormat(measUnit, value.Value, inputUnit, p1_dBm.Value, p2_dBm.Value, m_decimalPlaces, T, m_culture, WHITE_SPACE);
                }
                return UnitExtensions.ConvertAndFormat(measUnit, value.Value, inputUnit, m_decimalPlaces, T, m_culture, WHITE_SPACE);
            }

            return string.Format("--- {0}", T(measUnit.ToString()));
        }
        /// <summary>
        /// A disabled transmitter has its setpoint treated as unknown, which switches FormatPim to
        /// the conversion that ignores carrier powers.
        /// </summary>
        private string FormatPim(double? value, Unit inputUnit, State state, bool tx1Enabled, bool tx2Enabled, Unit? requestedUnit, bool allowForcedUnit)
        {
            double? p1 = tx1Enabled ? state.P1SP_dBm : null;
            double? p2 = tx2Enabled ? state.P2SP_dBm : null;

            return FormatPim(value, inputUnit, state.TestType, p1, p2, requestedUnit, allowForcedUnit);
        }
        private string FormatPim(PointD? value, Unit inputUnit, State state, bool tx1Enabled, bool tx2Enabled, Unit? requestedUnit, bool allowForcedUnit)
        {
            if (value != null)
            {
                return FormatPim(value.Value.Y, inputUnit, state, tx1Enabled, tx2Enabled, requestedUnit, allowForcedUnit);
            }
            return FormatPim((double?)null, inputUnit, state, tx1Enabled, tx2Enabled, requestedUnit, allowForcedUnit);
        }

        /// <summary>
        /// When a test result is given, its measured P1 and P2 decide which transmitters count as
        /// enabled; otherwise the state's setpoints decide. Either way, the setpoints are the
        /// powers passed on.
        /// </summary>
        public string FormatPim(double? value, Unit inputUnit, State state, Unit? requestedUnit, bool allowForcedUnit, TestResult testResult)
        {
            var tx1Enabled = testResult != null ? testResult.P1_dBm.HasValue : state.P1SP_dBm.HasValue;
            var tx2Enabled = testResult != null ? testResult.P2_dBm.HasValue : state.P2SP_dBm.HasValue;
            
            return FormatPim(value, inputUnit, state, tx1Enabled, tx2Enabled, requestedUnit, allowForcedUnit);
        }
        public string FormatPim(PointD? value, Unit inputUnit, State state, Unit? requestedUnit, bool allowForcedUnit, TestResult testResult)
        {
            if (value != null)
            {
                return FormatPim(value.Value.Y, inputUnit, state, requestedUnit, allowForcedUnit, testResult);
            }
            return FormatPim((double?)null, inputUnit, state, requestedUnit, allowForcedUnit, testResult);
        }

        /// <summary>
        /// Only Min and Max thresholds allow a forced unit. A ripple is formatted as a power, and a
        /// tolerance combines a PIM reference with a power-style tolerance, both in the requested
        /// unit.
        /// </summary>
        public string FormatPimThreshold(State state, Limit limit, Unit requestedUnit)
        {
            switch (limit.Type)
            {
                case LimitType.Minimum:
                case LimitType.Maximum:
                    return string.Format("{0} ({1})",
                    FormatPim(limit.Reference, limit.Unit, state, state.P1SP_dBm != null, state.P2SP_dBm != null, requestedUnit, true),
                    limit.Type == LimitType.Maximum ? T("Max") : T("Min"));
                case LimitType.Ripple:
                    return string.Format("{0} ({1})",
                        FormatPower(limit.Ripple, limit.Unit, state.TestType, requestedUnit, false),
                        T("Ripple"));
                case LimitType.Tolerance:
                    return string.Format("{0} +/- {1}",
                        FormatPim(limit.Reference, limit.Unit, state, state.P1SP_dBm != null, state.P2SP_dBm != null, requestedUnit, false),
                        FormatPower(limit.Tolerance, limit.Unit, state.TestType, requestedUnit, false));
                default:
                    throw new NotSupportedException("Unsupported limit type " + limit.Type);
            }
        }

        /// <summary>
        /// A forced unit, a ripple or a tolerance gives one threshold in the limit's own unit. Min
        /// and Max give one threshold per requested unit, joined by delim.
        /// </summary>
        public string FormatPimThreshold(State state, Limit limit, HashSet<Unit> limitUnits, string delim = WHITE_SPACE)
        {
            if (m_forcedUnits.ContainsKey(state.TestType) || limit.Type == LimitType.Ripple || limit.Type == LimitType.Tolerance)
            {
                return FormatPimThreshold(state, limit, limit.Unit);
            }

            return string.Join(delim, limitUnits.Select(unit => FormatPimThreshold(state, limit, unit)));
        }

        /// <summary>
        /// The result's own unit is both the input and the requested unit, so only a forced unit,
        /// allowed for Max and Min, can change it.
        /// </summary>
        public string FormatPimResult(State state, Limit limit, TestResult testResult)
        {
            switch (limit.Type)
            {
                case LimitType.Maximum:
                    return FormatPim(testResult.Maximum, testResult.Unit, state, testResult.Unit, true, testResult);
                case LimitType.Minimum:
                    return FormatPim(testResult.Minimum, testResult.Unit, state, testResult.Unit, true, testResult);
                case LimitType.Ripple:
                    return FormatPim(testResult.Ripple, testResult.Unit, state, testResult.Unit, false, testResult);
                case LimitType.Tolerance:
                    return string.Format("{0} {1}\n{2} {3}",
                        T("Max"), FormatPim(testResult.Maximum, testResult.Unit, state, testResult.Unit, false, testResult),
                        T("Min"), FormatPim(testResult.Minimum, testResult.Unit, state, testResult.Unit, false, testResult));
                default:
                    throw new NotSupportedException("Unsupported limit type " + limit.Type);
            }
        }


        /// <summary>
        /// Unlike FormatPower, there is no fallback for Unit.none here; the unit from GetMeasUnit
        /// is used as is.
        /// </summary>
        public string FormatRefCo(double? value, Unit inputUnit, TestType testType, Unit? requestedUnit, bool allowForcedUnit)
        {
            Unit measUnit = GetMeasUnit(testType, inputUnit, requestedUnit, allowForcedUnit);

            if (value != null)
            {
                return UnitExtensions.ConvertAndFormat(measUnit, value.Value, inputUnit, m_decimalPlaces, T, m_culture, WHITE_SPACE);
            }
            return string.Format("--- {0}", T(measUnit.ToString()));
        }
        public string FormatRefCo(PointD? value, Unit inputUnit, TestType testType, Unit? requestedUnit, bool allowForcedUnit)
        {
            return FormatRefCo(value == null ? (double?)null : value.Value.Y, inputUnit, testType, requestedUnit, allowForcedUnit);
        }

        public string FormatRefCoThreshold(Limit limit, TestType testType, Unit requestedUnit)
        {
            switch (limit.Type)
            {
                case LimitType.Minimum:
                case LimitType.Maximum:
                    return string.Format("{0} ({1})",
                    FormatRefCo(limit.Reference, limit.Unit, testType, requestedUnit, true),
                    limit.Type == LimitType.Maximum ? T("Max") : T("Min"));
                case LimitType.Ripple:
                    return string.Format("{0} ({1})",
                        FormatRefCo(limit.Ripple, limit.Unit, testType, requestedUnit, false),
                        T("Ripple"));
                case LimitType.Tolerance:
                    return string.Format("{0} +/- {1}",
                        FormatRefCo(limit.Reference, limit.Unit, testType, requestedUnit, false),
                        FormatRefCo(limit.Tolerance, limit.Unit, testType, requestedUnit, false));
                default:
                    throw new NotSupportedException("Unsupported limit type " + limit.Type);
            }
        }

        /// <summary>
        /// This follows the same rule as the PIM overload: a forced unit, a ripple or a tolerance
        /// gives a single output in the limit's unit.
        /// </summary>
        public string FormatRefCoThreshold(Limit limit, HashSet<Unit> limitUnits, TestType testType, string delim = " ")
        {
            if (m_forcedUnits.ContainsKey(testType) || limit.Type == LimitType.Ripple || limit.Type == LimitType.Tolerance)
            {
                return FormatRefCoThreshold(limit, testType, limit.Unit);
            }

            return string.Join(delim, limitUnits.Select(unit => FormatRefCoThreshold(limit, testType, unit)));
        }

        public string FormatRefCoResult(Limit limit, TestResult testResult, TestType testType)
        {
            switch (limit.Type)
            {
                case LimitType.Maximum:
                    return FormatRefCo(testResult.Maximum, testResult.Unit, testType, testResult.Unit, true);
                case LimitType.Minimum:
                    return FormatRefCo(testResult.Minimum, testResult.Unit, testType, testResult.Unit, true);
                case LimitType.Ripple:
                    return FormatRefCo(testResult.Ripple, testResult.Unit, testType, testResult.Unit, false);
                case LimitType.Tolerance:
                    return string.Format("{0} {1}\n{2} {3}",
                        T("Max"), FormatRefCo(testResult.Maximum, testResult.Unit, testType, testResult.Unit, false),
                        T("Min"), FormatRefCo(testResult.Minimum, testResult.Unit, testType, testResult.Unit, false));
                default:
                    throw new NotSupportedException("Unsupported limit type " + limit.Type);
            }
        }

        public string FormatDateTime(DateTime? value, string delim = " ")
        {
            if (value != null)
            {
                //'yyyy-MM-dd' + ' ' + 'HH:mm'
                var format = string.Format("{0}{1}{2}", "yyyy-MM-dd", delim, "HH:mm");
                // For example, delim "\n" puts the time on a second line below the date.
                return FormatDateTime(format, value);
            }

            return "---";
        }

        public string FormatDate(DateTime? value)
        {
            if (value != null)
            {
                //'dd MMMM yyyy'
                var format = "dd MMMM yyyy";
                return FormatDateTime(format, value);
            }

            return "---";
        }

        /// <summary>
        /// Callers have already checked value for null. NodaTime's Instant.FromDateTimeUtc accepts
        /// only a DateTime whose Kind is Utc.
        /// </summary>
        private string FormatDateTime(string format, DateTime? value)
        {
            if (m_timeZone == null)
            {
                // Without a resolved zone, the time is shown in UTC and labelled as such.
                return string.Format("{0} (UTC)", Instant.FromDateTimeUtc(value.Value).InUtc().ToString(format, m_culture.DateTimeFormat));
            }

            return Instant.FromDateTimeUtc(value.Value).InZone(m_timeZone).ToString(format, m_culture.DateTimeFormat);
        }

        public string FormatDistance(double? value)
        {
            if (value != null)
            {
                return UnitExtensions.ConvertAndFormat(m_distUnit, value.Value, Bundle.BaseDistUnit, m_decimalPlaces, T, m_culture, WHITE_SPACE);
            }
            return string.Format("--- {0}", T(m_distUnit.ToString()));
        }
        public string FormatDistance(Range value)
        {
            if (value != null)
            {
                if (value.Span == 0)
                {
                    return FormatDistance(value.Start);
                }
                else
                {
                    return UnitExtensions.ConvertAndFormat(m_distUnit, value, Bundle.BaseDistUnit, m_decimalPlaces, T, m_culture, RANGE_SEPERATOR, WHITE_SPACE);
                }
            }
            return string.Format("--- {0}", T(m_distUnit.ToString()));
        }
        public string FormatDistance(PointD? value)
        {
            return FormatDistance(value == null ? (double?)null : value.Value.X);
        }
        public string FormatDistance(State state)
        {
            return FormatDistance(state.Distance_m);
        }

        public string FormatVelocityFactor(double? value)
        {
            // The pattern gets one '#' per decimal place, so trailing zeros are dropped. With 3
            // places the pattern is "0.###", and 0.8 prints as "0.8".
            return value != null ? value.Value.ToString(string.Format("0.{0}", string.Concat(Enumerable.Repeat('#', m_decimalPlaces)))) : "---";
        }

        public string FormatCableLoss(double? value)
        {
            // The number uses group separators and up to m_decimalPlaces decimals, formatted with
            // the current thread's culture. A translated "dB/m" follows, or "---" before it when
            // the value is null.
            return string.Format("{0} {1}/{2}", value != null ? value.Value.ToString(string.Format("#,0.{0}", string.Concat(Enumerable.Repeat('#', m_decimalPlaces)))) : "---",
                                                T(Unit.dB.ToString()),
                                                T(Unit.m.ToString()));
        }
        public string FormatCableLoss(State state)
        {
            return FormatCableLoss(state.CableLoss_dB_per_m);
        }

        public string FormatDistance(Limit limit, TestResult testResult)
        {
            switch (limit.Type)
            {
                case LimitType.Maximum:
                    return FormatDistance(testResult.Maximum);
                case LimitType.Minimum:
                    return FormatDistance(testResult.Minimum);
                case LimitType.Ripple:
                    return "";
                case LimitType.Tolerance:
                    return string.Format("{0}\n{1}", FormatDistance(testResult.Maximum), FormatDistance(testResult.Minimum));
                default:
                    throw new NotSupportedException("Unsupported limit type " + limit.Type);
            }
        }

        /// <summary>
        /// This translates a label for the formatter's culture; every user-visible label in this
        /// class passes through here.
        /// </summary>
        public string T(string t)
        {
            return IVAApp.Strings.T(m_culture, t);
        }

        public string T(string t, params object[] parameters)
        {
            return IVAApp.Strings.T(m_culture, t, parameters);
        }

        public string FormatPassFailString(bool? value, bool upper = false)
        {
            if (value != null)
            {
                var str = value.Value ? T("Pass") : T("Fail");
                return upper ? str.ToUpper(Culture) : str;
            }
            return "---";
        }

        public string FormatPassFailString(TestResult tr, bool upper = false)
        {
            return FormatPassFailString(tr.Pass, upper);
        }

        /// <summary>
        /// The first non-null Pass seeds the overall result, and any later explicit false replaces
        /// it. For example, [true, null] gives Pass, [null, true, false] gives Fail, and an empty
        /// list gives "---".
        /// </summary>
        public string FormatPassFailString(List<TestResult> results, bool upper = false)
        {
            bool? overall = null;
            foreach (TestResult tr in results)
            {
                if (overall == null || (tr.Pass != null && !tr.Pass.Value))
                {
                    overall = tr.Pass;
                }
            }
            return FormatPassFailString(overall, upper);
        }

        public string FormatIMxFrequencyString(State state)
        {
            if (state != null && state.Product != null)
            {
                return string.Format("{0} {1}", state.Product.Name, T("Frequency"));
            }
            // With no product, the translated "IMFrequency" pattern is filled with an empty
            // argument.
            return string.Format(T("IMFrequency"), ""); 
        }

        /// <summary>
        /// No limits gives "Peak". A single Maximum, Minimum or Ripple gives "Peak", "Min" or
        /// "Ripple". A single Tolerance, or more than one limit, gives "Results".
        /// </summary>
        public string FormatResultsTitle(List<LimitType> list)
        {
            if (list.Count == 0)
            {
                return T("Peak", m_culture);
            }
            if (list.Count == 1)
            {
                switch (list.First())
                {
                    case LimitType.Maximum:
                        return T("Peak");
                    case LimitType.Minimum:
                        return T("Min");
                    case LimitType.Ripple:
                        return T("Ripple");
                }
            }
            return T("Results");
        }

        public String FormatLastCalibrated(Test test)
        {
            // Only a TimeSpan counts as a calibration age and is printed as a colloquial phrase
            // followed by "Prior". Anything else, including null, reads as uncalibrated.
            if (test.Calibrated is TimeSpan) {
                return string.Format("{0}: {1} {2}", T("LastCalibrated"), ((TimeSpan)(test.Calibrated)).GetColloquialPhrase(T), T("Prior"));
            }
            return string.Format("{0}: {1}", T("LastCalibrated"), T("Uncalibrated"));
        }

        public String FormatTraceMath(Test test)
        {
            // A null TraceMath leaves the text after the colon empty.
            return string.Format("{0}: {1}", T("TraceMath"), test.TraceMath != null ? test.TraceMath : "" );
        }

    }
}
