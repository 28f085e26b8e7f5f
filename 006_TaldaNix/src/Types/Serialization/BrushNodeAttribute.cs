/*
 * Converts brushes to and from strings with the SolidColorBrush type converter, using invariant
 * culture so the text does not depend on locale.
 */
using System;
using System.ComponentModel;
using System.Windows.Media;
using TaldaNix.Serialization;

namespace TaldaNix.Types.Serialization
{
	sealed class BrushNodeAttribute : SimpleNodeAttribute
	{
		public override String Serialize(Object obj)
		{
			var tc = TypeDescriptor.GetConverter(typeof(SolidColorBrush));
			return tc.ConvertToInvariantString(obj);
		}

		public override Object Deserialize(String value)
		{
			var tc = TypeDescriptor.GetConverter(typeof(SolidColorBrush));
			var brush = (Brush)tc.ConvertFromInvariantString(value);
			// A frozen brush is immutable and can be used from any thread.
			brush.Freeze();
			return brush;
		}
	}
}
