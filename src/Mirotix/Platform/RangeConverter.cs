using System;
using System.ComponentModel;
using System.Globalization;

namespace Mirotix.Platform
{
    /// <summary>
    /// Converts a <see cref="Range"/> from its text form "Start:End[:Step]" (see <see cref="Range.Parse"/>);
    /// the base converter writes it back through <see cref="Range.ToString"/>.
    /// </summary>
    public class RangeConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            return sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            string text = value as string;
            return text != null ? Range.Parse(text.Trim()) : base.ConvertFrom(context, culture, value);
        }
    }
}
