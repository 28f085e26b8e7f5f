/*
 * Draws one candle body whose shape follows the gap between a fixed open price and the latest
 * price. SetLastPrice queues a deferred redraw through FastRefresher only when the price actually
 * changes. Setup swaps in new geometry and redraws at once, unless a queued redraw is already
 * pending, since that redraw will pick up the new basis.
 */
using System.Windows;
using System.Windows.Media;
namespace TaldaNix.View.Clusters.Internals {
internal sealed class CBody: DrawingVisual {
	private readonly ViewManager vmgr;
	private readonly int open;
	private FastRefresher refresher;
	private CBodyBasis b;
	private int last;
	public CBody(ViewManager vmgr, int openPrice, ref CBodyBasis b) {
		this.vmgr = vmgr;
		this.open = openPrice;
		this.b = b;
		this.refresher = new FastRefresher(this.Redraw);
	}
	public void SetLastPrice(int price) {
		if (this.last != price) {
			this.last = price;
			this.refresher.Enqueue();
		}
	}
	public void Setup(ref CBodyBasis b) {
		this.b = b;
		if (!this.refresher.Pending) this.Redraw();
	}
	private void Redraw() {
		this.refresher.Reset();
		using (DrawingContext dc = this.RenderOpen()) {
			int delta = this.last - this.open;
			if (delta > 0) {
				this.b.Up.Rect.Y = this.b.Up.BaseY + this.vmgr.PriceOffset(this.last);
				// For example, open 100 and last 103 give a delta of 3: the rect's top moves to
				// the offset of 103, and its height grows by three quote heights over the base
				// height.
				this.b.Up.Rect.Height = this.b.Up.BaseHeight + delta * this.vmgr.QuoteHeight;
				dc.DrawRectangle(this.b.Scheme.BodyUpBrush, this.b.Scheme.BodyUpPen, this.b.Up.Rect);
			} else if (delta < 0) {
				this.b.Down.Rect.Y = this.b.Down.BaseY + this.vmgr.PriceOffset(this.open);
				this.b.Down.Rect.Height = this.b.Down.BaseHeight - delta * this.vmgr.QuoteHeight;
				dc.DrawRectangle(this.b.Scheme.BodyDownBrush, this.b.Scheme.BodyDownPen, this.b.Down.Rect);
			} else { // doji
				this.b.Doji.Rect.Y = this.b.Doji.BaseY + this.vmgr.PriceOffset(this.open);
				this.b.Doji.Rect.Height = this.b.Doji.BaseHeight;
				dc.DrawRectangle(this.b.Scheme.BodyDojiBrush, this.b.Scheme.BodyDojiPen, this.b.Doji.Rect);
			}
		}
	}
}
}
