using System;
using System.Windows;
using System.Windows.Media;

namespace TaldaNix.View
{
	/// <summary>
	/// Horizontal grid lines through the middle of the rows of every price that is a multiple of
	/// Grid1Step (HGridLine1Pen) or of Grid2Step (HGridLine2Pen, which wins where both meet),
	/// across the given width. Only the rows inside the view are drawn.
	/// </summary>
	internal sealed class HGridLines : DrawingVisual
	{
		private readonly ViewManager vmgr;
		private readonly bool followScrolling;
		private double width;

		/// <param name="followScrolling">
		/// Redraw on every vertical scroll; otherwise only on resize and context changes.
		/// </param>
		public HGridLines(ViewManager vmgr, bool followScrolling)
		{
			this.vmgr = vmgr;
			this.followScrolling = followScrolling;
			vmgr.ContextChanged += ContextChanged;
			if (followScrolling) vmgr.VerticalScrolling += Redraw;
		}

		public void Dispose()
		{
			vmgr.ContextChanged -= ContextChanged;
			if (followScrolling) vmgr.VerticalScrolling -= Redraw;
		}

		public void ResizeView(double width)
		{
			this.width = width;
			Redraw();
		}

		private void ContextChanged(ViewManager vmgr, ViewContextEventArgs e)
		{
			if (e.SchemeChanged || e.GridStepChanged || e.SecurityChanged) Redraw();
		}

		private void Redraw()
		{
			int step1 = vmgr.Settings.Grid1Step, step2 = vmgr.Settings.Grid2Step;
			Pen pen1 = vmgr.Scheme.HGridLine1Pen, pen2 = vmgr.Scheme.HGridLine2Pen;
			using (DrawingContext dc = RenderOpen()) {
				if (width <= 0 || vmgr.Height <= 0) return;
				int hi = vmgr.PriceFromY(0), lo = vmgr.PriceFromY(vmgr.Height);
				double mid = Math.Floor(vmgr.QuoteHeight / 2);
				for (int p = hi; p >= lo; --p) {
					Pen pen;
					if (step2 > 0 && p % step2 == 0) pen = pen2;
					else if (step1 > 0 && p % step1 == 0) pen = pen1;
					else continue;
					// As in HLine: the fractional half thickness is kept so a thin line lies on a
					// pixel row.
					double half = pen.Thickness / 2;
					double y = Math.Round(vmgr.PriceY(p)) + mid + half - Math.Floor(half);
					dc.DrawLine(pen, new Point(0, y), new Point(width, y));
				}
			}
		}
	}
}
