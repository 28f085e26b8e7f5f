/*
 * Supplies a brush as an initial value by converting the stored color string with the target
 * type's converter under invariant culture.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Media;
using TaldaNix.Serialization;

namespace TaldaNix.Types.Serialization {
	sealed class BrushInitValueAttribute : InitValueAttribute {
		readonly string color;

		public BrushInitValueAttribute(string color) {
			this.color = color;
		}

		public override object CreateInstance(Type type) {
			TypeConverter conv = TypeDescriptor.GetConverter(type);
			Brush brush = (Brush)conv.ConvertFrom(null,
				CultureInfo.InvariantCulture, color);
			// A frozen brush is immutable and can be shared across threads.
			brush.Freeze();
			return brush;
		}
	}
}
