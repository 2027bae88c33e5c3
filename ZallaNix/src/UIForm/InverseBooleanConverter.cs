/*
 * A two-way converter that negates a bool, such as binding IsEnabled to a "busy" flag.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Controls;
using System.Windows;

namespace ZallaNix.UIForm
{
   public class InverseBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            if (value is bool)
                return !(bool)value;
            // Any non-bool value, including null, returns UnsetValue, so the binding falls back to
            // its fallback or default value instead of receiving a wrong bool.
            return DependencyProperty.UnsetValue;
        }

        public object ConvertBack(object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            if (value is bool)
                return !(bool)value;
            return DependencyProperty.UnsetValue;
        }
    }
}
