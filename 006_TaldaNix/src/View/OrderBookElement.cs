using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using TaldaNix.Data;
using TaldaNix.Types;
using TaldaNix.View.OrderBook;

namespace TaldaNix.View
{
	/// <summary>
	/// The order book column: one row per price in view, a volume pane and a price pane split by
	/// the separator. A row takes the colours of its quote type; a price without a quote is a
	/// spread row between the best bid and ask and a free row elsewhere. Spread rows show
	/// SpreadString instead of the price unless SpreadPrices is set. Prices on the Grid2Step grid
	/// are printed in the second (bold) font. The volume fill grows with the first brush up to
	/// FillVolume1 over the volume pane, and from there with the second brush on top, reaching the
	/// full width at FillVolume2. A selector marks the row under the mouse; a click reports the
	/// button and that row's price.
	/// </summary>
	internal sealed class OrderBookElement : FrameworkElement
	{
		private readonly ViewManager vmgr;
		private readonly FastRefresher refresher;
		private readonly DrawingVisual rows;
		private readonly QuoteSelector selector;
		private QuoteBasis basis;
		private Quotes quotes;

		protected override int VisualChildrenCount { get { return 2; } }
		protected override Visual GetVisualChild(int index) { return index == 0 ? (Visual)rows : selector; }

		public event QuoteClickHandler QuoteClicked;

		/// <summary>
		/// Price of the row under the mouse, 0 when the mouse is elsewhere.
		/// </summary>
		public int SelectedPrice { get { return selector.Price; } }

		public OrderBookElement(ViewManager vmgr)
		{
			this.vmgr = vmgr;
			ClipToBounds = true;
			refresher = new FastRefresher(Redraw);
			basis = new QuoteBasis(vmgr);
			Width = basis.BackRect.Width;
			rows = new DrawingVisual();
			AddVisualChild(rows);
			selector = new QuoteSelector(vmgr, basis);
			AddVisualChild(selector);

			quotes = vmgr.DataProvider.LastQuotes;
			vmgr.DataProvider.SubscribeSafe(StreamDataRequestType.Quotes, vmgr.Settings.Security, QuotesHandler);
			vmgr.VerticalScrolling += Redraw;
			vmgr.ContextChanged += ContextChanged;
			vmgr.Disposing += Disposing;
		}

		private void Disposing()
		{
			vmgr.DataProvider.UnsubscribeSafe(StreamDataRequestType.Quotes, vmgr.Settings.Security, QuotesHandler);
			vmgr.VerticalScrolling -= Redraw;
			vmgr.ContextChanged -= ContextChanged;
			vmgr.Disposing -= Disposing;
		}

		private void ContextChanged(ViewManager vmgr, ViewContextEventArgs e)
		{
			if (e.SecurityChanged) {
				vmgr.DataProvider.UnsubscribeSafe(StreamDataRequestType.Quotes, e.OldSettings.Security, QuotesHandler);
				quotes = Quotes.Empty;
				vmgr.DataProvider.SubscribeSafe(StreamDataRequestType.Quotes, vmgr.Settings.Security, QuotesHandler);
			}
			if (e.SchemeChanged || !vmgr.Settings.OrderBook.Equals(e.OldSettings.OrderBook)) Rebuild();
			else Redraw();
		}

		private void Rebuild()
		{
			basis = new QuoteBasis(vmgr);
			Width = basis.BackRect.Width;
			selector.Setup(basis);
			Redraw();
		}

		/// <summary>
		/// Dragging the splitter left by n pixels widens the volume pane by n.
		/// </summary>
		public void ResizeVolume(double delta)
		{
			vmgr.Settings.OrderBook.VolumeWidth = Math.Max(0, vmgr.Settings.OrderBook.VolumeWidth - delta);
			Rebuild();
		}

		public void ResizePrice(double delta)
		{
			vmgr.Settings.OrderBook.PriceWidth = Math.Max(0, vmgr.Settings.OrderBook.PriceWidth - delta);
			Rebuild();
		}

		private void QuotesHandler(StreamData data)
		{
			quotes = (Quotes)data;
			refresher.Enqueue();
		}

		protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
		{
			base.OnRenderSizeChanged(sizeInfo);
			if (sizeInfo.HeightChanged) Redraw();
		}

		private void Redraw()
		{
			refresher.Reset();
			QuoteBasis b = basis;
			var scheme = b.Scheme;
			double height = RenderSize.Height;
			using (DrawingContext dc = rows.RenderOpen()) {
				if (height <= 0 || vmgr.QuoteHeight <= 0) return;
				int hi = vmgr.PriceFromY(0), lo = vmgr.PriceFromY(height);
				var inView = new Dictionary<int, Quote>();
				for (int i = 0; i < quotes.Count; ++i) {
					Quote q = quotes[i];
					if (q.Price <= hi && q.Price >= lo) inView[q.Price] = q;
				}
				int step2 = vmgr.Settings.Grid2Step;
				for (int p = hi; p >= lo; --p) {
					Quote q;
					bool hasQuote = inView.TryGetValue(p, out q);
					QuoteType type = hasQuote ? q.Type : QuoteType.Spread;
					bool spread = hasQuote ? q.Type == QuoteType.Spread : p < quotes.Ask && p > quotes.Bid && quotes.AskIndex != -1 && quotes.BidIndex != -1;
					Brush back, priceBrush, volumeBrush = null;
					if (!hasQuote && !spread) {
						back = scheme.FreeBackBrush;
						priceBrush = scheme.FreePriceBrush;
					}
					else switch (type) {
						case QuoteType.Ask:
							back = scheme.AskBackBrush; priceBrush = scheme.AskPriceBrush; volumeBrush = scheme.AskVolumeBrush; break;
						case QuoteType.Bid:
							back = scheme.BidBackBrush; priceBrush = scheme.BidPriceBrush; volumeBrush = scheme.BidVolumeBrush; break;
						case QuoteType.BestAsk:
							back = scheme.BestAskBackBrush; priceBrush = scheme.BestAskPriceBrush; volumeBrush = scheme.BestAskVolumeBrush; break;
						case QuoteType.BestBid:
							back = scheme.BestBidBackBrush; priceBrush = scheme.BestBidPriceBrush; volumeBrush = scheme.BestBidVolumeBrush; break;
						default:
							back = scheme.SpreadBackBrush; priceBrush = scheme.SpreadPriceBrush; break;
					}
					bool bold = step2 > 0 && p % step2 == 0;

					dc.PushTransform(new TranslateTransform(0, vmgr.PriceY(p)));
					dc.DrawRectangle(back, null, b.BackRect);
					if (volumeBrush != null && q.Volume > 0) DrawVolume(dc, b, q.Volume, volumeBrush);
					dc.PushGuidelineSet(b.GlSet);
					GlyphRun gr;
					if (spread && !b.Settings.SpreadPrices)
						gr = bold ? b.GrBoldSpread : b.GrNormalSpread;
					else
						gr = (bold ? scheme.Font2 : scheme.Font1).CreateCenterGlyphRun(
							vmgr.Settings.Security.GetString(p), b.PriceOrigin, b.PriceTextWidth);
					if (gr != null) dc.DrawGlyphRun(priceBrush, gr);
					dc.Pop();
					dc.Pop();
				}
				double x = b.Settings.VolumeWidth + scheme.SeparatorPen.Thickness / 2;
				dc.DrawLine(scheme.SeparatorPen, new Point(x, 0), new Point(x, height));
			}
		}

		private static void DrawVolume(DrawingContext dc, QuoteBasis b, int volume, Brush brush)
		{
			var s = b.Settings;
			bool left = s.VolumeAlign == QuoteVolumeAlign.Left;
			DrawFill(dc, b, left, volume, s.FillVolume1, b.Scheme.VolumeFillBrush1);
			if (volume > s.FillVolume1)
				DrawFill(dc, b, left, volume - s.FillVolume1, s.FillVolume2 - s.FillVolume1,
					b.Scheme.VolumeFillBrush2);
			Font font = b.Scheme.Font1;
			string text = volume.ToString("N", Env.BaseFormat);
			GlyphRun gr = left ? font.CreateLeftGlyphRun(text, b.VolumeOrigin, b.VolumeTextWidth)
				: font.CreateRightGlyphRun(text, b.VolumeOrigin, b.VolumeTextWidth);
			if (gr != null) {
				dc.PushGuidelineSet(b.GlSet);
				dc.DrawGlyphRun(brush, gr);
				dc.Pop();
			}
		}

		/// <summary>
		/// A bar of volume / full of the volume pane (all of it from full on), from the side the
		/// volume is aligned to.
		/// </summary>
		private static void DrawFill(DrawingContext dc, QuoteBasis b, bool left, int volume, int full, Brush brush)
		{
			double w = b.Settings.VolumeWidth;
			if (full > 0 && volume < full) w = Math.Round(w * volume / full);
			Rect r = b.VolumeFillRect;
			r.Width = w;
			if (!left) r.X = b.Settings.VolumeWidth - w;
			dc.DrawRectangle(brush, null, r);
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			selector.Show();
			selector.UpdateOffset();
			base.OnMouseMove(e);
		}

		protected override void OnMouseLeave(MouseEventArgs e)
		{
			selector.Hide();
			base.OnMouseLeave(e);
		}

		protected override void OnMouseDown(MouseButtonEventArgs e)
		{
			if (QuoteClicked != null) QuoteClicked(e.ChangedButton, vmgr.MousePrice());
			e.Handled = true;
			base.OnMouseDown(e);
		}
	}
}
