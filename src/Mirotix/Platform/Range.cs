/*
 * Models a numeric interval from Start to End with an optional Step, where a Step of zero means
 * continuous. It answers membership and closest-value questions by snapping to the Step grid,
 * lists the stepped values, intersects and reorders ranges, and round-trips through the text form
 * 'Start:End[:Step]' written by ToString and read by Parse, through XML attributes, and through a
 * JSON object handled by RangeJsonConverter. Start and End are not kept in order, so the methods
 * that assume Start <= End rely on callers or on Sort.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Mirotix.Platform
{
    [Serializable]
    [XmlRoot("Range"), TypeConverter(typeof(RangeConverter)), JsonConverter(typeof(RangeJsonConverter))]
    public class Range
    {
        /// <summary>
        /// Shared instance returned by Intersect for disjoint ranges; a default-constructed range
        /// is 0:0 with no step, so IsEmpty is true for it.
        /// </summary>
        public static Range Empty = new Range();

        private double m_start;
        private double m_end;
        private double m_step;

        public Range()
        {
        }

        /// <summary>
        /// Copies all three values; Copy and the divide operator use it so the operand itself is
        /// left unchanged.
        /// </summary>
        public Range(Range range) : this(range.Start, range.End, range.Step)
        {
        }

        /// <summary>
        /// A two-value range has Step 0, which ToString and WriteJson leave out and
        /// GetClosestValueInRange treats as continuous.
        /// </summary>
        public Range(double start, double end)
            : this(start, end, 0)
        {
        }

        public Range(double start, double end, double step)
        {
            m_start = start;
            m_end = end;
            m_step = step;
        }

        /// <summary>
        /// Divides only Start and End by d and keeps Step as it was: 10:20:5 divided by 2 gives
        /// 5:10:5.
        /// </summary>
        public static Range operator /(Range range, double d)
        {
            Range result = new Range(range);
            result.Start = result.Start/d;
            result.End = result.End/d;
            return result;
        }

        [XmlAttribute("Start")]
        public double Start
        {
            get { return m_start; }
            set { m_start = value; }
        }

        [XmlAttribute("End")]
        public double End
        {
            get { return m_end; }
            set { m_end = value; }
        }

        [XmlAttribute("Step")]
        public double Step
        {
            get { return m_step; }
            set { m_step = value; }
        }

        /// <summary>
        /// Signed: a reversed range such as 10:2 has a Span of -8.
        /// </summary>
        public double Span
        {
            get { return m_end - m_start; }
        }

        /// <summary>
        /// Only Start and End are checked, so 0:0:5 also counts as empty.
        /// </summary>
        public bool IsEmpty
        {
            get { return m_start == 0 && m_end == 0; }
        }

        public static bool IsNullOrEmpty(Range range)
        {
            return range == null || range.IsEmpty;
        }

        /// <summary>
        /// A value is contained when snapping it leaves it unchanged, so with a Step only grid
        /// points count: in 0:10:2, 4 is contained but 3 is not, since (3 - 0) / 2 = 1.5 rounds
        /// half-to-even to 2 and snaps to 4.
        /// </summary>
        public bool Contains(double value)
        {
            return value == GetClosestValueInRange(value);
        }

        public bool Contains(Range range)
        {
            // Both ends are tested against this range's own grid, so the other range's Step plays
            // no part.
            return Contains(range.Start) && Contains(range.End);
        }

        /// <summary>
        /// Ranges that only touch, such as 0:5 and 5:9, are not treated as disjoint and give the
        /// zero-span range 5:5; the result keeps this range's Step, and both ranges are assumed to
        /// run from low to high.
        /// </summary>
        public Range Intersect(Range range)
        {
            if (m_end < range.Start || range.End < m_start)
                return Range.Empty;

            return new Range(Math.Max(m_start, range.Start), Math.Min(m_end, range.End), m_step);
        }

        public override bool Equals(object obj)
        {
            return obj is Range && ((Range) obj).Start == Start && ((Range) obj).End == End &&
                   ((Range) obj).Step == Step;
        }

        /// <summary>
        /// Built from ToString, which prints exactly the three values that Equals compares, so
        /// equal ranges produce the same hash.
        /// </summary>
        public override int GetHashCode()
        {
            return ToString().GetHashCode();
        }

        public override string ToString()
        {
            return Step == 0
                       ? string.Format(CultureInfo.InvariantCulture, "{0}:{1}", Start, End)
                       : string.Format(CultureInfo.InvariantCulture, "{0}:{1}:{2}", Start, End, Step);
        }

        public Range Copy()
        {
            return new Range(this);
        }

        public void Swap()
        {
            double temp = m_end;
            m_end = m_start;
            m_start = temp;
        }

        /// <summary>
        /// Puts the ends in ascending or descending order and reports whether a swap happened; Step
        /// is not touched.
        /// </summary>
        public bool Sort(bool ascending)
        {
            if ((ascending && m_start > m_end) || (!ascending && m_start < m_end))
            {
                Swap();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Get the values that form the range
        /// </summary>
        /// <remarks>
        /// If 'm_end' is not included in the sequence, it will always be added to the end.
        /// </remarks>
        public List<double> GetValues()
        {
            return GetValues(Step, true);
        }

        /// <summary>
        /// Get the values that form the range
        /// </summary>
        /// <remarks>
        /// If 'm_end' is not included in the sequence, it will be added to the end when 'alwaysAddLast' is set.
        /// </remarks>
        public List<double> GetValues(bool alwaysAddLast)
        {
            return GetValues(Step, alwaysAddLast);
        }

        /// <summary>
        /// Get the values that form the range
        /// </summary>
        public List<double> GetValues(double increment)
        {
            return GetValues(increment, true);
        }

        /// <summary>
        /// Rounding each new value to the given decimals keeps the sequence on the decimal grid, so
        /// the n &lt;= end test and the final Contains(end) check compare like values. The sign of
        /// increment is dropped and the direction follows Start and End. Example: 0:1 with
        /// increment 0.3 and decimals 2 yields 0, 0.3, 0.6, 0.9, then 1 is appended when
        /// alwaysAddLast is set.
        /// </summary>
        public List<double> GetValues(double increment, bool alwaysAddLast, int? decimals = null)
        {
            var start = decimals.HasValue ? Math.Round(Start, decimals.Value) : Start;
            var end = decimals.HasValue ? Math.Round(End, decimals.Value) : End;
            increment = decimals.HasValue ? Math.Round(increment, decimals.Value) : increment;

            // A zero increment could never reach end, so it is accepted only when start equals
            // end, which yields that single value.
            if (increment == 0)
            {
                if (start == end)
                    return new List<double> { start };
                throw new ArgumentException("Cannot increment by zero");
            }

            var values = new List<double>();
            if (increment < 0)
                increment *= -1;

            if (start <= end)
                for (var n = start; n <= end; n = decimals.HasValue ? Math.Round(n + increment, decimals.Value) : n + increment)
                    values.Add(n);
            else
                for (var n = start; n >= end; n = decimals.HasValue ? Math.Round(n - increment, decimals.Value) : n - increment)
                    values.Add(n);

            if (alwaysAddLast && !values.Contains(end))
                values.Add(end);

            return values;
        }

        /// <summary>
        /// Clamps to Start and End first, which assumes Start &lt;= End, then with a nonzero Step
        /// rounds to the nearest grid point counted from Start using Math.Round's default
        /// half-to-even rule, and caps the result at End. Example: 0:5.5:2 and 5.4 gives Round(2.7)
        /// = 3, so 6, capped to 5.5.
        /// </summary>
        public double GetClosestValueInRange(double value)
        {
            if (value < m_start)
                return m_start;
            if (value > m_end)
                return m_end;

            if (m_step != 0)
                return Math.Min(Math.Round((value - m_start)/m_step)*m_step + m_start, m_end);

            return value;
        }

        /// <summary>
        /// Commas are turned into dots so '1,5:3' reads as 1.5 to 3, then the text is split on
        /// colons and each part is parsed with the invariant culture; any count other than two or
        /// three parts throws FormatException.
        /// </summary>
        public static Range Parse(string s)
        {
            var parts = s.Replace(',', '.').Split(':');
            if (parts.Length == 2)
                return new Range(double.Parse(parts[0], CultureInfo.InvariantCulture), double.Parse(parts[1], CultureInfo.InvariantCulture));

            if (parts.Length == 3)
                return new Range(double.Parse(parts[0], CultureInfo.InvariantCulture), double.Parse(parts[1], CultureInfo.InvariantCulture), double.Parse(parts[2], CultureInfo.InvariantCulture));

            throw new FormatException(string.Format("Unable to parse '{0}'. Range format is 'Start:End[:Step]'", s));
        }

        /// <summary>
        /// Null-tolerant comparison: two nulls are equal, and a null never equals a range.
        /// </summary>
        public static bool Equals(Range r1, Range r2)
        {
            if (ReferenceEquals(r1, r2))
                return true;
            if (r1 == null || r2 == null)
                return false;

            return r1.Equals(r2);
        }
    }

    /// <summary>
    /// Converts a <see cref="Range"/> to and from JSON 
    /// </summary>
    [Preserve(AllMembers=true)]
    public class RangeJsonConverter : JsonConverter
    {
        private const string START = "Start";
        private const string END = "End";
        private const string STEP = "Step";

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(Range);
        }

        public override bool CanWrite
        {
            get { return true; }
        }

        public override bool CanRead
        {
            get { return true; }
        }

        /// <summary>
        /// Step is written only when nonzero, matching ToString, so a continuous range becomes an
        /// object with just Start and End.
        /// </summary>
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var range = (Range)value;
            writer.WriteStartObject();
            writer.WritePropertyName(START);
            writer.WriteValue(range.Start);
            writer.WritePropertyName(END);
            writer.WriteValue(range.End);
            if (range.Step != 0)
            {
                writer.WritePropertyName(STEP);
                writer.WriteValue(range.Step);
            }
            writer.WriteEndObject();
        }

        /// <summary>
        /// A missing Step property gives Step 0, the same value WriteJson omitted.
        /// </summary>
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var jsonObj = JObject.Load(reader);
            return jsonObj.SelectToken(STEP) != null
                       ? new Range((double)jsonObj[START], (double)jsonObj[END], (double)jsonObj[STEP])
                       : new Range((double)jsonObj[START], (double)jsonObj[END]);
        }
    }
}
