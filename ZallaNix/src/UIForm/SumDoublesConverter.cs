/*
 * A one-way multi-binding converter that adds the finite double values it receives and ignores
 * everything else.
 */
using System;
using System.Windows.Data;
using System.Windows;
using System.Windows.Markup;
using System.Globalization;

namespace ZallaNix.UIForm
{
    public class SumDoublesConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            double sum = 0.0;

            if (values != null)
            {
                foreach (var value in values)
                {
                    // Values that are not boxed doubles, such as ints, strings or UnsetValue, are
                    // skipped, as are NaN and the infinities. For example, {1.5, NaN, "x", 2.0}
                    // sums to 3.5.
                    if (value is double doubleValue && !double.IsNaN(doubleValue) && !double.IsInfinity(doubleValue))
                    {
                        sum += doubleValue;
                    }
                }
            }

            // A null or empty values array gives 0.0.
            return sum;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
