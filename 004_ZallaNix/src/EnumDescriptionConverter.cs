/*
 * A WPF one-way value converter that shows an enum value as the text returned by the
 * GetDescription extension and passes any other value, including null, through unchanged.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix
{
    public class EnumDescriptionConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var enumValue = value as Enum;

            return enumValue != null ? enumValue.GetDescription() : value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Conversion back is refused, so bindings using this converter must flow from source
            // to target only.
            throw new NotSupportedException("Converting from string back to enum is not supported");
        }
    }
}
