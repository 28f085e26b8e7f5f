/*
 * Layout values for volume meter text, built from the scheme's TotalVolume font: a baseline at the
 * font height plus margin, a width reduced by one margin on each side, and a frozen guideline on
 * that baseline.
 */
using System.Windows;
using System.Windows.Media;
using TaldaNix.Types;

namespace TaldaNix.View.Graphics
{
	internal struct VolMeterBasis
	{
		public readonly double Width;
		public readonly Font Font;
		public readonly Point TextOrigin;
		public readonly double TextMaxWidth;
		public readonly GuidelineSet GlSet;

		public VolMeterBasis(ViewManager vmgr, double width)
		{
			Width = width;
			Font = vmgr.Scheme.TotalVolume.Font;
			TextOrigin = new Point(Font.Margin, Font.Height + Font.Margin);
			TextMaxWidth = width - Font.Margin * 2;
			GlSet = new GuidelineSet(null, new [] { TextOrigin.Y });
			GlSet.Freeze();
		}
	}
}
