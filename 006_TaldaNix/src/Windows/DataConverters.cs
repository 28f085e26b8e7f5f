using System;
using System.Globalization;
using System.Windows.Data;

namespace TaldaNix.Windows
{
	/// <summary>
	/// Converters shared by dialog xaml through x:Static.
	/// </summary>
	static class DataConverters
	{
		/// <summary>
		/// Enum member to its number and back, for lists whose items follow the order of the
		/// enum: an item's index is the member's value.
		/// </summary>
		public static readonly IValueConverter EnumToInt = new EnumToIntConverter();

		sealed class EnumToIntConverter : IValueConverter
		{
			public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
			{
				return value is Enum ? System.Convert.ToInt32(value, culture) : -1;
			}

			public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
			{
				// -1 is a list with nothing selected; the source keeps its member then.
				if (!(value is int) || (int)value < 0) return Binding.DoNothing;
				return Enum.ToObject(targetType, (int)value);
			}
		}
	}
}
