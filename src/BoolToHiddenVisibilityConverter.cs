/*
 * Binding converter that shows an element for true and hides it for false while keeping its layout
 * space. Converting back gives true only for Visibility.Visible.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace Drarovia.Scatter
{
    public class BoolToHiddenVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A null source converts to false, so the element is hidden but still takes its space.
            bool boolValue = System.Convert.ToBoolean(value);
            return (boolValue ? Visibility.Visible : Visibility.Hidden);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return (Visibility.Visible.Equals(value));
        }
    }
}
