/*
 * Converts between a bool and a ground type string: true gives GroundType.Service, false gives
 * GroundType.Equipment, and converting back yields true only for Service.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace ZallaNix.UIForm
{
    public class GroundTypeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Unboxing a value that is not a bool throws InvalidCastException.
            return (bool)value ? GroundType.Service : GroundType.Equipment;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (string)value == GroundType.Service;
        }
    }

}
