/*
 * Binding converter that shows an int as a number formatted with Env.BaseFormat. It reads text
 * back as a positive int.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace TaldaNix.Windows.Config.Clusters
{
	class MinValueConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter,
			CultureInfo culture)
		{
			if (value is int && targetType == typeof(string))
				return ((int)value).ToString("N", Env.BaseFormat);

			// Inputs that are not ints, or targets that are not strings, tell the binding that no
			// value is produced.
			return DependencyProperty.UnsetValue;
		}

		public object ConvertBack(object value, Type targetType, object parameter,
			CultureInfo culture)
		{
			int result;
			// Unparsable, zero or negative text becomes 0, so "-5" and "abc" both yield 0.
			return (int.TryParse(value as string, NumberStyles.Number, Env.BaseFormat,
				out result) == true) && (result > 0) ? result : 0;
		}
	}
}
