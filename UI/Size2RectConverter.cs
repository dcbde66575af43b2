/*
 * Combines two boxed doubles, width then height, into a Rect at 0,0 and splits a Rect back into
 * them. Other value types make the casts throw.
 */
using System.Windows;
using System.Windows.Data;

namespace UI;

public class Size2RectConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        return new Rect(0, 0, (double)values[0], (double)values[1]);
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
    {
        var rect = (Rect)value;
        return new object[] { rect.Width, rect.Height };
    }
}
