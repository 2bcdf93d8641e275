/*
 * Lets string-based conversion code turn a Product into its name and back. The name is looked up
 * through Product.ByName, and only strings are handled on either side.
 */
using System;
using System.ComponentModel;
using System.Globalization;

namespace Mirotix.Platform.PIM
{
    /// <summary>
    /// Converts a Product to and from its name ("IM3L"), as ProductJsonConverter does for JSON. An
    /// unknown name gives null, like Product.ByName.
    /// </summary>
    public class ProductConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            return sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);
        }

        public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
        {
            return destinationType == typeof(string) || base.CanConvertTo(context, destinationType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            string name = value as string;
            if (name != null)
            {
                // The name is trimmed first, so " IM3L " finds IM3L. An unknown name returns null
                // and does not throw.
                return Product.ByName(name.Trim());
            }
            // A source that is not a string goes to the base converter, which throws
            // NotSupportedException.
            return base.ConvertFrom(context, culture, value);
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType == typeof(string))
            {
                Product product = value as Product;
                // A null value, or one that is not a Product, gives null instead of the base
                // converter's ToString text.
                return (product != null) ? product.Name : null;
            }
            return base.ConvertTo(context, culture, value, destinationType);
        }
    }
}
