/*
 * Converts a WPF Pen to and from the text "brush;thickness". It uses the Brush type converter and
 * the invariant culture, so the text reads back the same on any locale. Deserialize rejects text
 * that does not split into exactly two parts and returns a frozen pen.
 */
using System;
using System.Windows.Media;
using System.ComponentModel;
using System.Globalization;

namespace TaldaNix.Types.Serialization {
	internal sealed class PenNodeAttribute: TaldaNix.Serialization.SimpleNodeAttribute {
		private static readonly char[] sep = new char[] { ';' };

		#region Переопределяемые методы
		public override string Serialize(object obj) {
			Pen pen = (Pen)obj;
			TypeConverter converter = TypeDescriptor.GetConverter(typeof(Brush));
			return converter.ConvertToInvariantString(pen.Brush) + sep[0] +
				pen.Thickness.ToString(CultureInfo.InvariantCulture);
		}
		public override object Deserialize(string value) {
			string[] strings = value.Split(sep);
			if(strings.Length != 2) throw new FormatException();
			TypeConverter converter = TypeDescriptor.GetConverter(typeof(Brush));
			var pen = new Pen((Brush)converter.ConvertFromInvariantString(strings[0]),
				Double.Parse(strings[1], CultureInfo.InvariantCulture));
			pen.Freeze();
			return pen;
		}
		#endregion
	}
}
