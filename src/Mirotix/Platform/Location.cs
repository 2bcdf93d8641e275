/*
 * Holds a latitude and longitude and turns them into invariant-culture text and back.
 * LocationConverter sends strings through Parse and Location values through ToString, so
 * string-based conversion and ToString/Parse both use one text form.
 */
using System;
using System.ComponentModel;
using System.Globalization;

namespace Mirotix.Platform
{
    /// <summary>
    /// A geographic position in degrees. XmlSerializer writes it as Latitude and Longitude
    /// elements; ToString writes the invariant text "latitude,longitude" that Parse and the type
    /// converter read back.
    /// </summary>
    [Serializable]
    [TypeConverter(typeof(LocationConverter))]
    public class Location
    {
        public Location()
        {
        }

        public Location(double latitude, double longitude)
        {
            this.Latitude = latitude;
            this.Longitude = longitude;
        }

        public double Latitude { get; set; }

        public double Longitude { get; set; }

        public static Location Parse(string s)
        {
            if (s == null)
            {
                throw new ArgumentNullException("s");
            }
            // Exactly one comma is allowed: "1,2,3" or "12" gives the wrong number of parts and
            // throws FormatException.
            var parts = s.Split(',');
            if (parts.Length != 2)
            {
                throw new FormatException("Not a location: " + s);
            }
            // Trim accepts "51.5, -0.12". The invariant culture means "." is always the decimal
            // mark, whatever the thread culture. A part that is not a number makes double.Parse
            // throw FormatException.
            return new Location(double.Parse(parts[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture),
                                double.Parse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture));
        }

        public override string ToString()
        {
            // "R" writes each double so that Parse gets the identical value back. Latitude 51.5
            // and longitude -0.12 give "51.5,-0.12".
            return string.Format(CultureInfo.InvariantCulture, "{0:R},{1:R}", this.Latitude, this.Longitude);
        }
    }

    public class LocationConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            return sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            var s = value as string;
            // Any other source type goes to the base converter, which throws
            // NotSupportedException.
            return s != null ? Location.Parse(s) : base.ConvertFrom(context, culture, value);
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType == typeof(string) && value is Location)
            {
                // The culture argument is ignored here, so the text is always invariant and Parse
                // can read it.
                return value.ToString();
            }
            return base.ConvertTo(context, culture, value, destinationType);
        }
    }
}
