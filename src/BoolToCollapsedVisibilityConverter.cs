/*
 * Binding converter that shows an element for true and collapses it, taking no layout space, for
 * false. Converting back gives true only for Visibility.Visible.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace Drarovia.Scatter
{
    public class BoolToCollapsedVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // System.Convert.ToBoolean turns a null source into false, so an unset value collapses
            // the element.
            bool boolValue = System.Convert.ToBoolean(value);
            return (boolValue ? Visibility.Visible : Visibility.Collapsed);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return (Visibility.Visible.Equals(value));
        }
    }
}
