/*
 * Turns enum values into the text from the GetDescription extension for one-way WPF bindings;
 * other values, null included, pass through unchanged, and ConvertBack always throws.
 */
using ZallaNix.Utilities.Extensions;
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Data;

namespace ZallaNix
{
    public class EnumDescriptionConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Non-enum input makes the cast null, which takes the pass-through branch.
            var myEnum = value as Enum;
            if (myEnum != null)
                return myEnum.GetDescription();
            else return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException("Converting from string back to enum is not supported");
        }
    }
}
