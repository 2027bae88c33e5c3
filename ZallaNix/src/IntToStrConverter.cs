/*
 * A WPF converter: Convert shows any value through ToString, and ConvertBack parses the text with
 * int.Parse.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace ZallaNix
{
  public class IntToStrConverter : IValueConverter
  {
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
      return value.ToString();
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
      return int.Parse(value.ToString());
    }
  }


}
