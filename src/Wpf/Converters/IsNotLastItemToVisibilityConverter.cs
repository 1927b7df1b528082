/*
 * Multi-binding converter that collapses an element for the last item of a list: values[0] is the
 * item count and values[1] is the item's index.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Plugin.App.Wpf.Converters
{
    public class IsNotLastItemToVisibilityConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values.Length < 2)
                return Visibility.Visible;
            // With count 3, index 2 gives Collapsed and index 1 gives Visible; too few values or
            // non-integer values leave the element visible.
            if (values[0] is int length && values[1] is int index)
                return index < length - 1 ? Visibility.Visible : Visibility.Collapsed;
            return Visibility.Visible;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
