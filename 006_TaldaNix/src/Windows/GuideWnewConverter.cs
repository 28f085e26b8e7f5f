/*
 * Binding converter for a fraction shown as text: a double is formatted with two decimals using
 * Env.BaseFormat, and entered text is parsed back and clamped to the range 0..1.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace TaldaNix.Windows
{
    class GuideWnewConverter : IValueConverter
    {
        public object Convert(object value, Type targetType,
            object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is double && targetType == typeof(string))
                return ((double)value).ToString("N2", Env.BaseFormat);

            // UnsetValue for anything but a double shown as a string makes the binding use its
            // fallback value.
            return DependencyProperty.UnsetValue;
        }

        public object ConvertBack(object value, Type targetType,
            object parameter, System.Globalization.CultureInfo culture)
        {
            double d;

            // Text that fails to parse becomes 0 and parsed values are clamped: "1.5" gives 1,
            // "-2" gives 0, "0.25" stays 0.25.
            return double.TryParse(value as string, System.Globalization.NumberStyles.Number,
                Env.BaseFormat, out d) ? (d > 0 ? (d > 1 ? 1 : d) : 0) : 0;
        }
    }
}
