/*
 * Converts between bool and WPF Visibility for bindings. True becomes Visible and false becomes
 * Collapsed, while converting back gives true only for Visible, so Hidden maps to false.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace ZallaNix.UIForm
{
  public class BooleanToVisibilityConverter : IValueConverter
  {
    public object Convert(
      object value,
      Type targetType,
      object parameter,
      System.Globalization.CultureInfo culture)
    {
      return (bool)value ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(
      object value,
      Type targetType,
      object parameter,
      System.Globalization.CultureInfo culture)
    {
      return (Visibility)value == Visibility.Visible;
    }
  }
}
