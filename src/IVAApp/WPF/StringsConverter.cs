namespace IVAApp.WPF
{
    using System;
    using System.Globalization;
    using System.Windows.Data;

    /// <summary>
    /// Shows a string key that a view model gives (e.g. "Devices_Scan") as its text in the
    /// catalog (<see cref="Strings.T(string)"/>).
    /// </summary>
    public class StringsConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string key = value as string;
            return string.IsNullOrEmpty(key) ? key : Strings.T(key);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
