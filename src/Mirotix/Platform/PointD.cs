/*
 * A two-double value type with exact equality and an invariant "x,y" text form. PointDConverter
 * sends strings through Parse and PointD values through ToString, so string-based conversion reads
 * back exactly what was written.
 */
using System;
using System.ComponentModel;
using System.Globalization;

namespace Mirotix.Platform
{
    /// <summary>
    /// A point of two doubles. ToString writes the invariant text "x,y" that Parse and the type
    /// converter read back, so points written to XML attributes round-trip.
    /// </summary>
    [TypeConverter(typeof(PointDConverter))]
    public struct PointD
    {
        public PointD(double x, double y)
        {
            this.X = x;
            this.Y = y;
        }

        public double X { get; set; }
        public double Y { get; set; }

        public static bool operator ==(PointD a, PointD b)
        {
            // The doubles are compared exactly. A point that holds NaN is therefore never == to
            // itself, because NaN == NaN is false.
            return a.X == b.X && a.Y == b.Y;
        }

        public static bool operator !=(PointD a, PointD b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            // A null object or an object of another type gives false. Otherwise the unboxed value
            // is compared with ==.
            return obj is PointD && this == (PointD)obj;
        }

        public override int GetHashCode()
        {
            // Multiplying Y's hash by 397 before the XOR makes swapped coordinates hash
            // differently. Without it, (1,2) and (2,1) would collide every time, because XOR is
            // symmetric.
            return this.X.GetHashCode() ^ (this.Y.GetHashCode() * 397);
        }

        public static PointD Parse(string s)
        {
            if (s == null)
            {
                throw new ArgumentNullException("s");
            }
            // Follows the same rules as Location.Parse: one comma, parts trimmed, invariant
            // culture. A missing or extra comma throws FormatException.
            var parts = s.Split(',');
            if (parts.Length != 2)
            {
                throw new FormatException("Not a point: " + s);
            }
            // NumberStyles.Float accepts a sign and an exponent such as "1e3", but not thousands
            // separators.
            return new PointD(double.Parse(parts[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture),
                              double.Parse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture));
        }

        public override string ToString()
        {
            // "R" gives round-trip text, so PointD.Parse(p.ToString()) == p for any finite point.
            // (3, 0.5) gives "3,0.5".
            return string.Format(CultureInfo.InvariantCulture, "{0:R},{1:R}", this.X, this.Y);
        }
    }

    public class PointDConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            return sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            var s = value as string;
            return s != null ? PointD.Parse(s) : base.ConvertFrom(context, culture, value);
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType == typeof(string) && value is PointD)
            {
                // Unboxes the value and writes invariant text, whatever culture is passed.
                return ((PointD)value).ToString();
            }
            return base.ConvertTo(context, culture, value, destinationType);
        }
    }
}
