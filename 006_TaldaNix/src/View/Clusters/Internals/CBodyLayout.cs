/*
 * Computes body geometry inset by half the pen thickness, so the stroke stays inside the drawn
 * area.
 */
using System.Windows;
using System.Windows.Media;
using TaldaNix.Workspace.ClusterSet;

namespace TaldaNix.View.Clusters.Internals
{
	struct CBodyLayout
	{
		public readonly double BaseY, BaseHeight;
		public Rect Rect;

		public CBodyLayout(ViewManager vmgr, ClusterSetScheme scheme,
			Pen pen, double width)
		{
			var hsw = pen.Thickness * 0.5;
			BaseY = hsw + scheme.BodyVMargin;
			// For example, QuoteHeight 20, margin 3 and pen 2 give BaseY 4 and BaseHeight 12.
			BaseHeight = vmgr.QuoteHeight -
				scheme.BodyVMargin * 2d - pen.Thickness;
			width -= pen.Thickness;
			if (width < 0d) width = 0d;
			// Y and Height stay zero here.
			Rect = new Rect(scheme.BodyOffset + hsw, 0d, width, 0d);
		}
	}
}
