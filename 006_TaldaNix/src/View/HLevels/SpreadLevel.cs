/*
 * Draws two horizontal lines at the current ask and bid prices. A quote update from the data
 * provider only stores the new prices and enqueues a refresh. The refresh then shifts both lines
 * vertically by their price offsets. Widths are redrawn separately through SetWidth, and the
 * handler is detached when the level is disposed.
 */
using System.Windows;
using TaldaNix.Windows;
using TaldaNix.Workspace;
using TaldaNix.Data;

namespace TaldaNix.View.HLevels {
	sealed class SpreadLevel : HLevel {
		readonly HLine askLine, bidLine;
		int ask, bid;

		public SpreadLevel(ViewManager vmgr, int zIndex, double width) : base(vmgr, zIndex) {
			refresher = new FastRefresher(Refresh);

			Children.Add(askLine = new HLine());
			Children.Add(bidLine = new HLine());

			ask = vmgr.DataProvider.LastQuotes.Ask;
			bid = vmgr.DataProvider.LastQuotes.Bid;
			SetWidth(width);
			// Places the lines immediately from the last known quotes, before any update arrives.
			Refresh();

			vmgr.DataProvider.SpreadHandler += QuotesHandler;
		}

		protected override void OnDisposing() {
			vmgr.DataProvider.SpreadHandler -= QuotesHandler;
		}

		public override void SetWidth(double width) {
			askLine.Redraw(vmgr, vmgr.Scheme.HLevels.AskPen, width);
			bidLine.Redraw(vmgr, vmgr.Scheme.HLevels.BidPen, width);
		}

		void QuotesHandler(Quotes quotes) {
			ask = quotes.Ask;
			bid = quotes.Bid;
			refresher.Enqueue();
		}

		void Refresh() {
			refresher.Reset();
			askLine.Offset = new Vector(0.0, vmgr.PriceOffset(ask));
			bidLine.Offset = new Vector(0.0, vmgr.PriceOffset(bid));
		}
	}
}
