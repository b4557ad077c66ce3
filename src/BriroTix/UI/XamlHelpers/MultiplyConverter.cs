/*
 * Multiplies a double binding value by a ConverterParameter string parsed with invariant culture,
 * so "0.5" works under any locale. Any other value, or an unparsable parameter, is returned
 * unchanged. Converting back is not supported.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace BriroTix.UI.XamlHelpers
{
    public class MultiplyConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is double doubleValue &&
                parameter is string str &&
                double.TryParse(str, NumberStyles.Float, CultureInfo.InvariantCulture, out var multiplier))
            {
                return doubleValue * multiplier;
            }
            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
