/*
 * WPF value converter that returns HightlightBrush for even integers bound to a Brush target and
 * DefaultBrush otherwise. Negative odd values give a remainder of -1, so they also get the
 * default.
 */
using System;
using System.Windows.Media;
using System.Windows.Data;

namespace TaldaNix.TradeLog
{
	internal sealed class TradeHightlighter: IValueConverter
	{
		public Brush DefaultBrush { get; set; }
		public Brush HightlightBrush { get; set; }

		public object Convert(object value, Type targetType,
			object parameter, System.Globalization.CultureInfo culture)
		{
			// && short-circuits, so the unboxing cast to int runs only for Brush targets.
			if (targetType == typeof(Brush) && (int)value % 2 == 0)
				return HightlightBrush;

			return DefaultBrush;
		}

		public object ConvertBack(object value, Type targetType,
			object parameter, System.Globalization.CultureInfo culture)
		{
			return Binding.DoNothing;
		}
	}
}
