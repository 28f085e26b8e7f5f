/*
 * Formats integer tone values for display with Env.BaseFormat and parses edited text back,
 * clamping it to a minimum picked by the converter parameter.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Globalization;

namespace TaldaNix.Windows
{
    class ToneValueConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if(value is int && targetType == typeof(string))
                return ((int)value).ToString("N", Env.BaseFormat);
            // Non-int values and non-string targets produce no value for the binding.
            return DependencyProperty.UnsetValue;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            int v;
            int a;
            switch(parameter as string)
            {
                case "V":
                    a = 1;
                    break;
                case "I":
                    a = Env.Workspace.Settings.WindowScheme.MarketTone.DecreaseInterval;
                    break;
                default:
                    a = 0;
                    break;
            }

            // Failed parses and values not above the minimum give the minimum: with "I" and
            // DecreaseInterval 5, "3" and "abc" give 5, while "12" gives 12.
            return (int.TryParse(value as string, NumberStyles.Number, Env.BaseFormat, out v) && v > a) ? v : a;
        }

        #endregion
    }
}
