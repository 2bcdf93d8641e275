namespace IVAApp.WPF
{
    using System;
    using System.Globalization;
    using System.Windows;
    using System.Windows.Data;

    /// <summary>
    /// Converts an asset's resource id (e.g. "iconRecord") into the application resource of that
    /// key, or null when there is none.
    /// </summary>
    public class AssetPathConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string resourceId = value as string;
            return string.IsNullOrEmpty(resourceId) ? null : Application.Current.TryFindResource(resourceId);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
