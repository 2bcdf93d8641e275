/*
 * TestPoint is the abstract base for test items. It holds an optional time, a location, a comment
 * and tags on top of the id and assets from AbstractItem. It can be built from values, from XML,
 * or from a Version1 item, which gets a new Guid and empty assets. Serialize stores the time as
 * UTC to the minute, and the XML constructor marks the parsed value as UTC, so seconds do not
 * survive a round trip. GenerateLabels yields time, location and comment labels that derived
 * classes extend.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using NodaTime;
using Mirotix.Platform;
using Mirotix.Platform.Xml;

namespace Mirotix.Shared.Report.Version2
{
    [Preserve(AllMembers = true)]
    public abstract class TestPoint : AbstractItem
    {
        #region Fields & Properties

        public DateTime? Time;
        public Location Location;
        public string Comment;
        public List<string> Tags = new List<string>();

        #endregion

        #region Public Constructors & Destructor

        /// <summary>
        /// A null tags argument leaves Tags empty.
        /// </summary>
        public TestPoint(Guid id, IDictionary<string, string> assets, DateTime time, Location location, string comment, IEnumerable<string> tags)
            :
            base(id, assets)
        {
            Time = time;
            Location = location;
            Comment = comment;
            if (tags != null) Tags.AddRange(tags);
        }

        #endregion

        #region Public Constructors & Destructor: Deserialization

        public TestPoint(XElement element)
            : base(element)
        {
            if (element.TryConvertValue("Time", out Time))
            {
                // Dates must always be stored as UTC, so mark the value as such.
                Time = DateTime.SpecifyKind(Time.Value, DateTimeKind.Utc);
            }

            element.TryConvertValue("Location", out Location);
            element.TryConvertValue("Comment", out Comment);

            // Tags are replaced only when a Tags element exists. Each child's text is trimmed and
            // blank ones are dropped, so " a ", "" and "b" become "a" and "b".
            if (element.Element("Tags") != null)
            {
                Tags.Clear();
                Tags.AddRange(
                    element.Element("Tags")
                    .Elements()
                    .Where(el => el != null && el.Value != null)
                    .Select(el => new { el, tag = el.Value.Trim() })
                    .Where(a => !string.IsNullOrEmpty(a.tag))
                    .Select(a => a.tag)
                );
            }
        }

        #endregion

        #region Public Constructors & Destructor: Legacy Qt Deserialization

        /// <summary>
        /// item.Tags is added without a null check.
        /// </summary>
        public TestPoint(Version1.AbstractReportItem item)
            : base(Guid.NewGuid(), new Dictionary<string, string>())
        {
            Time = item.Time;
            Location = item.Location;
            Comment = item.Comment;
            Tags.AddRange(item.Tags);
        }

        #endregion

        #region Public Methods: Serialization

        public override XElement Serialize()
        {
            var element = base.Serialize();

            // ToUniversalTime converts Local and Unspecified kinds from local time, then the
            // format drops seconds. For example, 10:15:42 UTC is written as "… 10:15".
            element.TryAdd("Time", Time == null ? null : Time.Value.ToUniversalTime().ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture));
            element.TryAdd("Location", Location);
            element.TryAdd("Comment", Comment);

            if (Tags.Count > 0)
                element.Add(new XElement("Tags", Tags.Select(tag => new XElement("Tag", tag))));

            return element;
        }

        #endregion

        #region Public Methods: Labels

        public override Dictionary<Label, string> GenerateLabels(State state, List<Tuple<Device, DeviceDetails>> devices, FormatOptions format)
        {
            var output = new Dictionary<Label, string>();

            // Shows the time in format.TimeZone. If any step throws, it falls back to UTC and
            // marks the text with "(UTC)".
            if (Time.HasValue)
            {
                var zone = DateTimeZone.Utc;
                try
                {
                    zone = DateTimeUtil.GetTimeZoneFromID(format.TimeZone);  // could throw exception
                    output[Label.Time] = Instant.FromDateTimeUtc(Time.Value).InZone(zone).ToString("yyyy-MM-dd HH:mm", format.Culture.DateTimeFormat);
                }
                catch
                {
                    output[Label.Time] = String.Format("{0} (UTC)", Instant.FromDateTimeUtc(Time.Value).InUtc().ToString("yyyy-MM-dd HH:mm", format.Culture.DateTimeFormat));
                }
            }

            if (Location != null)
            {
                // Latitude and longitude are shown with six decimals each, for example "12.500000,
                // 45.000000".
                output[Label.Location] = string.Format("{0:N6}, {1:N6}", Location.Latitude, Location.Longitude);
            }

            if (Comment != null)
            {
                output[Label.Comment] = Comment;
            }

            return output;
        }

        #endregion
    }
}
