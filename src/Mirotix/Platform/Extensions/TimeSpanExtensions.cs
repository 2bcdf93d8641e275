using System;

namespace Mirotix.Platform.Extensions
{
    public static class TimeSpanExtensions
    {
        /// <summary>
        /// The span as a count of its largest whole unit, such as "3 Days" or "1 Hour". The unit
        /// word (Year(s), Month(s), Week(s), Day(s), Hour(s), Minute(s), Second(s)) goes through
        /// translate when one is given. A negative span is phrased by its length.
        /// </summary>
        public static string GetColloquialPhrase(this TimeSpan span, Func<string, string> translate)
        {
            span = span.Duration();

            int count;
            string unit;
            if (span.TotalDays >= 365)
            {
                count = (int)(span.TotalDays / 365);
                unit = "Year";
            }
            else if (span.TotalDays >= 30)
            {
                count = (int)(span.TotalDays / 30);
                unit = "Month";
            }
            else if (span.TotalDays >= 7)
            {
                count = (int)(span.TotalDays / 7);
                unit = "Week";
            }
            else if (span.TotalDays >= 1)
            {
                count = (int)span.TotalDays;
                unit = "Day";
            }
            else if (span.TotalHours >= 1)
            {
                count = (int)span.TotalHours;
                unit = "Hour";
            }
            else if (span.TotalMinutes >= 1)
            {
                count = (int)span.TotalMinutes;
                unit = "Minute";
            }
            else
            {
                count = (int)span.TotalSeconds;
                unit = "Second";
            }

            if (count != 1)
            {
                unit += "s";
            }
            if (translate != null)
            {
                unit = translate(unit);
            }
            return String.Format("{0} {1}", count, unit);
        }
    }
}
