using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Media;
using TaldaNix.Serialization;

namespace TaldaNix.Types.Serialization {
	/// <summary>
	/// Default value attribute that builds a pen from a color string and a thickness.
	/// </summary>
	sealed class PenInitValueAttribute : InitValueAttribute {
		readonly string color;
		readonly double thickness;

		public PenInitValueAttribute(string color, double thickness) {
			this.color = color;
			this.thickness = thickness;
		}

		public override object CreateInstance(Type type) {
			TypeConverter conv = TypeDescriptor.GetConverter(typeof(Brush));
			// Invariant culture so the string parses the same on every system locale.
			var pen = new Pen((Brush)conv.ConvertFrom(null,
				CultureInfo.InvariantCulture, color), thickness);
			// Frozen (with its brush) so the shared default pen cannot be changed and can be used
			// from any thread.
			pen.Freeze();
			return pen;
		}
	}
}
