using System.Windows;
using System.Windows.Media;
using TaldaNix.Types;

namespace TaldaNix.View.Info
{
	/// <summary>
	/// One price row of the info column: a box over the owner's whole width with an optional text,
	/// left-aligned in the order book's first font. The owner places it by Offset.
	/// </summary>
	internal class InfoMark : DrawingVisual
	{
		protected readonly ViewManager vmgr;
		private readonly FrameworkElement owner;

		public InfoMark(ViewManager vmgr, FrameworkElement owner)
		{
			this.vmgr = vmgr;
			this.owner = owner;
		}

		/// <summary>
		/// The box is inset by half the pen so the stroke stays inside the row; text is drawn only
		/// when both textBrush and text are given.
		/// </summary>
		public void Draw(Brush brush, Pen pen, Brush textBrush, string text)
		{
			double width = owner.RenderSize.Width, height = vmgr.QuoteHeight;
			double t = pen.Thickness;
			using (DrawingContext dc = RenderOpen()) {
				if (width - t > 0 && height - t > 0)
					dc.DrawRectangle(brush, pen, new Rect(t / 2, t / 2, width - t, height - t));
				if (textBrush != null && text != null) {
					Font font = vmgr.Scheme.OrderBook.Font1;
					double margin = vmgr.Scheme.TextHMargin;
					var origin = new Point(margin, (height + font.Height) / 2);
					GlyphRun gr = font.CreateLeftGlyphRun(text, origin, width - margin * 2);
					if (gr != null) {
						dc.PushGuidelineSet(new GuidelineSet(null, new[] { origin.Y }));
						dc.DrawGlyphRun(textBrush, gr);
						dc.Pop();
					}
				}
			}
		}
	}
}
