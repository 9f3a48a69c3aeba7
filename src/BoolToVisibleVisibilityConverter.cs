/*
 * Inverted binding converter: true collapses the element and false shows it. Converting back gives
 * true for any value other than Visibility.Visible.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace Drarovia.Scatter
{
    public class BoolToVisibleVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            bool boolValue = System.Convert.ToBoolean(value);
            return (boolValue ? Visibility.Collapsed : Visibility.Visible);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Hidden and Collapsed both map back to true, as does any non-Visibility value.
            return (!Visibility.Visible.Equals(value));
        }
    }
}
