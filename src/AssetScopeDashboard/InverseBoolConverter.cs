/*
 * Negates boolean binding values in both directions, so a bool can drive its opposite property.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace AssetScopeDashboard
{
    public sealed class InverseBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Non-bool inputs, including null, are returned unchanged rather than converted.
            if (value is not bool b) return value;
            return !b;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is not bool b) return value;
            return !b;
        }
    }
}
