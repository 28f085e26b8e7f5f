/*
 * Converts a bool binding value to Visibility: true gives Visible and anything else gives
 * Collapsed, and any non-null converter parameter swaps the two results; converting back leaves
 * the source unchanged.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace qsc.Plaza2
{
internal class BooleanToVisibility : IValueConverter
{
public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
{
	if(value is bool && (bool)value)
		return parameter==null? Visibility.Visible : Visibility.Collapsed;
	else
		return parameter==null? Visibility.Collapsed : Visibility.Visible;
}

public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
{ return Binding.DoNothing; }
} // class BooleanToVisibility
} // qsc.Plaza2
