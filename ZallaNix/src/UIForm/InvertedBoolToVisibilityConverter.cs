/*
 * A converter that maps true to Collapsed and false to Visible, the reverse of the usual
 * bool-to-visibility mapping.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace ZallaNix.UIForm
{

    public class InvertedBoolToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType,
                              object parameter, CultureInfo culture)
        {
            if (value is bool)
                return (bool)value ? Visibility.Collapsed : Visibility.Visible;
            // Null and non-bool values leave the element Visible.
            return Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType,
                                  object parameter, CultureInfo culture)
        {
            if (value is Visibility)
            {
                var visibility = (Visibility)value;
                // Only Collapsed converts back to true. Hidden and Visible both give false.
                return visibility == Visibility.Collapsed;
            }
            return false;
        }
    }

}
