/*
 * A one-way converter that shows an element only when the bound value is a positive int.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Controls;
using System.Windows;


namespace ZallaNix.UIForm
{
    public class IntToVisibilityConverter : IValueConverter
    {

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The value must be a boxed int. For example, 3 gives Visible, while 0, -1, null or a
            // long 5 give Collapsed.
            if (value is int && (int)value > 0)
                return Visibility.Visible;
            else
                return Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
