/*
 * Converts a bool to Visible or Collapsed for WPF bindings, and converts Visible back to true.
 */
using System;
using System.Windows;
using System.Windows.Data;
using VelvaRix.App.Services;
using Ping = System.Net.NetworkInformation.Ping;
namespace VelvaRix.App.Helpers
{
    public class BooleanToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is bool boolValue)
            {
                return boolValue ? Visibility.Visible : Visibility.Collapsed;
            }
            // Null or non-bool input counts as false, so the element is collapsed rather than the
            // binding failing.
            return Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is Visibility visibility)
            {
                return visibility == Visibility.Visible;
            }
            // Hidden, Collapsed and non-Visibility values all map back to false.
            return false;
        }
    }
}
