/*
 * Supplies WPF value converters for bindings: one turns a bool into Visibility with true hidden,
 * one negates a bool in both directions, and one shows an element only for a positive int. Each
 * converter checks the boxed type first, so a value of another type gets a fixed result instead of
 * an exception.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace ZallaNix.UIForm
{
    public class InvertedBoolToVisibilityConverter : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                if (value is bool)
                {
                    // true gives Collapsed and false gives Visible; a null or non-bool input falls
                    // through to Visible below.
                    return (bool)value ? Visibility.Collapsed : Visibility.Visible;
                }

                return Visibility.Visible;
            }

            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                if (value is Visibility)
                {
                    // Only Collapsed maps back to true; Hidden and Visible both give false.
                    return (Visibility)value == Visibility.Collapsed;
                }

                return false;
            }
        }

        public class InverseBooleanConverter : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                // A non-bool input returns UnsetValue, so the binding uses its default or
                // FallbackValue instead of receiving a wrong type.
                return (value is bool) ? !(bool)value : DependencyProperty.UnsetValue;
            }

            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                return (value is bool) ? !(bool)value : DependencyProperty.UnsetValue;
            }
        }

        public class IntToVisibilityConverter : IValueConverter
        {
            /// <summary>
            /// Only a boxed int counts: 3 gives Visible, while 0, -2, null or a boxed long all give
            /// Collapsed.
            /// </summary>
            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                // Return true if the input integer is greater than zero
                bool isGreaterThanZero = (value is int && (int)value > 0);

                // Return the visibility based on the 'isGreaterThanZero' flag
                return isGreaterThanZero ? Visibility.Visible : Visibility.Collapsed;
            }

            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                // One-way only; a binding that writes back through this converter throws.
                throw new NotSupportedException();
            }
        }
}
