/*
 * Multi-binding converter that turns a width and a height into a rectangle at the origin, one unit
 * narrower than the width; converting back is not supported.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace GUI
{
    public class RectConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Both inputs must be boxed doubles; a width of 100 gives a rectangle 99 wide.
            double width = (double) values[0] - 1;
            double height = (double) values[1];
            return new Rect(0, 0, width, height);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
