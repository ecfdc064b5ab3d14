/*
 * A one-way binding converter that subtracts 45 from a height.
 */
using System;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows;

namespace GUI
{
    public class WebBrowserHeightConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The value must be a boxed double or the cast throws; for example, 400 becomes 355.
            return (double)value - 45;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Only the forward conversion is supported.
            throw new NotSupportedException();
        }
    }
}
