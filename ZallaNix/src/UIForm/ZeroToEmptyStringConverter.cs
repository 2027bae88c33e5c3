/*
 * Binding converter that shows integer zero as empty text and turns empty text back into zero.
 */
using Autodesk.Revit.DB;
using System;
using System.Windows.Data;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// Converter for showing zero in a textbox as blank ("").
    /// </summary>
    public class ZeroToEmptyStringConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is int)
            {
                int? num = (int)value;
                return num == 0 ? "" : num.ToString();
            }

            // Non-integer values pass through unchanged.
            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is string)
            {
                string v = value as string;
                if (string.IsNullOrEmpty(v))
                {
                    // An empty box maps back to 0, matching Convert.
                    return 0;
                }

                int i;
                if (int.TryParse(v, out i))
                {
                    return i;
                }
            }

            // Null, non-string values and unparsable text such as "12a" return UnsetValue, so the
            // binding does not update the source; "12" returns 12.
            return System.Windows.DependencyProperty.UnsetValue;
        }
    }
}
