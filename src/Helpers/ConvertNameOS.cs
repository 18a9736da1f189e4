/*
 * Converts a bound value to text and returns the part after its first underscore, or an empty
 * string for null.
 */
using System;
using System.Windows;
using System.Windows.Data;
using VelvaRix.App.Services;
using Ping = System.Net.NetworkInformation.Ping;
namespace VelvaRix.App.Helpers
{
    public class ConvertNameOS : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value != null)
            {
                // Takes the piece between the first and second underscore, so "CPU1_Windows
                // 11-user" gives "Windows 11-user". Text with no underscore has no index 1 and
                // throws IndexOutOfRangeException.
                return value.ToString().Split('_')[1];
            }
            return string.Empty;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
