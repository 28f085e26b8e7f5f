/*
 * One-way WPF converter that exposes a CompositeNode's Subnodes. Any other value returns
 * DependencyProperty.UnsetValue, which makes the binding fall back to its fallback or default
 * value.
 */
using System;
using System.Windows;
using System.Windows.Data;
using TaldaNix.Serialization;

namespace TaldaNix.Windows.SchemeEditor
{
	internal sealed class CompositeNodeConverter : IValueConverter
	{
		public object Convert(object value, Type targetType,
			object parameter, System.Globalization.CultureInfo culture)
		{
			CompositeNode node = value as CompositeNode;
			if (node != null)
				return node.Subnodes;

			return DependencyProperty.UnsetValue;
		}

		public object ConvertBack(object value, Type targetType,
			object parameter, System.Globalization.CultureInfo culture)
		{
			// No reverse conversion exists; null is returned whatever the input.
			return null;
		}
	}
}
