/*
 * Combines bound bools with OR, returning Visible or Collapsed for a Visibility target and a bool
 * otherwise; an empty array gives false or Collapsed.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace UI.Converters
{
    public class BoolOrConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // Any stops at the first true, so later values are not cast; a non-bool value reached
            // before that throws.
            bool anyTrue = values.Any(v => (bool)v);
            if (targetType == typeof(Visibility))
                return anyTrue ? Visibility.Visible : Visibility.Collapsed;
            else
                return anyTrue;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
