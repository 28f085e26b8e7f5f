/*
 * An immutable bundle of precomputed inputs for drawing cell text: brush, font, guideline set, the
 * plain text origin, and a separate origin and maximum width for signed text, all assigned once in
 * the constructor.
 */
using System.Windows;
using System.Windows.Media;
using TaldaNix.Types;

namespace TaldaNix.View.Clusters.Internals
{
	internal sealed class CellTextBasis
	{
		public readonly Brush Brush;
		public readonly Font Font;
		public readonly GuidelineSet GlSet;
		public readonly Point TextOrigin;
		public readonly Point SignedOrigin;
		public readonly double SignedMaxWidth;

		public CellTextBasis(Brush brush, Font font, GuidelineSet glSet,
			Point textOrigin, Point signedOrigin, double signedMaxWidth)
		{
			Brush = brush;
			Font = font;
			GlSet = glSet;
			TextOrigin = textOrigin;
			SignedOrigin = signedOrigin;
			SignedMaxWidth = signedMaxWidth;
		}
	}
}
