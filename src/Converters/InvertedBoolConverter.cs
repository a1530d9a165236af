/*
 * Negates a bool in both directions; any value that isn't true, including null, becomes true.
 */
using System.Globalization;

namespace OS.OBDII.Converters
{
    public class InvertedBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => !(value is bool b && b);

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => !(value is bool b && b);
    }
}
