using System;
using System.Windows;
using System.Windows.Input;
using TaldaNix.Context;
using TaldaNix.Data;
using TaldaNix.Workspace;

namespace TaldaNix.View
{
	internal delegate void ViewContextEventHandler(ViewManager vmgr, ViewContextEventArgs e);

	/// <summary>
	/// Maps prices (in ticks) to the vertical axis of one ScalpView and scrolls it. Price p fills
	/// the row from PriceOffset(p) to PriceOffset(p) + QuoteHeight, counted from BaseY; higher
	/// prices lie higher. Scrolling only moves BaseY, so elements that keep their content in a
	/// visual offset by BaseY just move that visual on VerticalScrolling.
	/// While AutoCentering is on, the view follows the spread: once its centre is off the view
	/// centre by more than CenteringStart of the height, the view glides back to it, each Fast
	/// tick by 1/CenteringDiv of the distance but at least CenteringMin pixels; a distance beyond
	/// the view height is jumped at once. SuspendCentering holds the view still (e.g. while a
	/// selector marks the row under the mouse) until the matching RestoreCentering.
	/// </summary>
	internal sealed class ViewManager
	{
		private readonly ScalpView view;
		private readonly WindowContext wc;
		private bool autoCentering = true;
		private int suspendCount;
		private bool gliding;

		public event ViewContextEventHandler ContextChanged;
		/// <summary>
		/// BaseY has changed.
		/// </summary>
		public event Action VerticalScrolling;
		/// <summary>
		/// The view is dragged sideways by the given number of pixels.
		/// </summary>
		public event Action<double> HorizontalScrolling;
		public event Action AutoCenteringChanged;
		public event Action Disposing;
		public event MouseEventHandler LostMouseCapture {
			add { view.LostMouseCapture += value; }
			remove { view.LostMouseCapture -= value; }
		}

		public WindowScheme Scheme { get { return wc.Scheme; } }
		public WindowSettings Settings { get { return wc.Settings; } }
		public WindowDataProvider DataProvider { get { return wc.DataProvider; } }

		/// <summary>
		/// Height of one price row: the taller order book font plus the vertical text margins,
		/// rounded up to whole pixels.
		/// </summary>
		public double QuoteHeight { get; private set; }
		/// <summary>
		/// Height of the view, as laid out (elements read it before SizeChanged is raised).
		/// </summary>
		public double Height { get { return view.RenderSize.Height; } }
		/// <summary>
		/// Height at the last SizeChanged.
		/// </summary>
		private double lastHeight;
		/// <summary>
		/// Y of the origin that PriceOffset counts from.
		/// </summary>
		public double BaseY { get; private set; }

		public bool AutoCentering {
			get { return autoCentering; }
			set {
				if (autoCentering != value) {
					autoCentering = value;
					gliding = false;
					if (AutoCenteringChanged != null) AutoCenteringChanged();
				}
			}
		}

		public ViewManager(ScalpView view, WindowContext wc)
		{
			this.view = view;
			this.wc = wc;
			QuoteHeight = CalcQuoteHeight(wc.Scheme);
			// Until data comes, the view shows the workspace's initial price; the first SizeChanged
			// adds half the height and so puts its row in the middle.
			BaseY = CenterBaseY(Env.Workspace.InitialViewPrice);
			view.SizeChanged += ViewSizeChanged;
			wc.ContextChanged += WindowContextChanged;
			Refresher.Fast.Register(CenteringTick);
		}

		public void Dispose()
		{
			Refresher.Fast.Unregister(CenteringTick);
			wc.ContextChanged -= WindowContextChanged;
			view.SizeChanged -= ViewSizeChanged;
			if (Disposing != null) Disposing();
		}

		private static double CalcQuoteHeight(WindowScheme scheme)
		{
			return Math.Ceiling(Math.Max(scheme.OrderBook.Font1.Height, scheme.OrderBook.Font2.Height)
				+ scheme.TextVMargin * 2);
		}

		#region Цена и координата
		/// <summary>
		/// Top of the row of the price, relative to BaseY; fractional prices give points between
		/// rows.
		/// </summary>
		public double PriceOffset(double price) { return -price * QuoteHeight; }

		/// <summary>
		/// Top of the row of the price in view coordinates.
		/// </summary>
		public double PriceY(int price) { return BaseY + PriceOffset(price); }

		/// <summary>
		/// Price of the row holding the view coordinate y. With QuoteHeight 10 and BaseY 0, y from
		/// -1000 up to (not including) -990 gives 100.
		/// </summary>
		public int PriceFromY(double y) { return (int)Math.Ceiling((BaseY - y) / QuoteHeight); }

		/// <summary>
		/// Price of the row under the mouse.
		/// </summary>
		public int MousePrice() { return PriceFromY(Mouse.GetPosition(view).Y); }
		#endregion

		#region Прокрутка
		public void ScrollVertical(double delta)
		{
			if (delta != 0) SetBaseY(BaseY + delta);
		}

		public void ScrollHorizontal(double delta)
		{
			if (HorizontalScrolling != null) HorizontalScrolling(delta);
		}

		private void SetBaseY(double y)
		{
			BaseY = y;
			if (VerticalScrolling != null) VerticalScrolling();
		}

		/// <summary>
		/// BaseY that puts the middle of the price's row at the middle of the view, in whole
		/// pixels.
		/// </summary>
		private double CenterBaseY(double price)
		{
			return Math.Round(Height / 2 - PriceOffset(price) - QuoteHeight / 2);
		}

		public void CenterPrice(int price)
		{
			gliding = false;
			SetBaseY(CenterBaseY(price));
		}

		public void CenterSpread()
		{
			double price;
			if (SpreadCenter(out price)) {
				gliding = false;
				SetBaseY(CenterBaseY(price));
			}
		}

		/// <summary>
		/// Middle of the spread; with one side only, that side's price; with no quotes, the last
		/// deal price. False when there is nothing to centre on.
		/// </summary>
		private bool SpreadCenter(out double price)
		{
			Quotes q = DataProvider.LastQuotes;
			bool hasAsk = q.Ask != int.MaxValue, hasBid = q.Bid != int.MinValue;
			if (hasAsk && hasBid) price = (q.Ask + (double)q.Bid) / 2;
			else if (hasAsk) price = q.Ask;
			else if (hasBid) price = q.Bid;
			else {
				Deal d = DataProvider.LastDeal;
				if (d == Deal.Empty) { price = 0; return false; }
				price = d.Price;
			}
			return true;
		}

		public void SuspendCentering() { ++suspendCount; }

		public void RestoreCentering() { if (suspendCount > 0) --suspendCount; }

		private void CenteringTick()
		{
			double price;
			if (!autoCentering || suspendCount > 0 || Height <= 0 || !SpreadCenter(out price)) {
				gliding = false;
				return;
			}
			double diff = CenterBaseY(price) - BaseY;
			double dist = Math.Abs(diff);
			if (dist < 1) { gliding = false; return; }
			if (!gliding && dist <= Scheme.CenteringStart * Height) return;
			double step = Math.Max(Scheme.CenteringMin, Math.Round(dist / Scheme.CenteringDiv));
			if (step >= dist || dist > Height) {
				gliding = false;
				SetBaseY(BaseY + diff);
			}
			else {
				gliding = true;
				SetBaseY(BaseY + Math.Sign(diff) * step);
			}
		}
		#endregion

		private void ViewSizeChanged(object sender, SizeChangedEventArgs e)
		{
			if (e.HeightChanged) {
				// The row at the centre stays at the centre.
				double delta = e.NewSize.Height - lastHeight;
				lastHeight = e.NewSize.Height;
				SetBaseY(Math.Round(BaseY + delta / 2));
			}
		}

		private void WindowContextChanged(WindowContext wc, WindowContextEventArgs e)
		{
			if (e.SchemeChanged) {
				double qh = CalcQuoteHeight(wc.Scheme);
				if (qh != QuoteHeight) {
					// Keeps the price at the view centre where it was.
					double center = (BaseY - Height / 2) / QuoteHeight;
					QuoteHeight = qh;
					BaseY = Math.Round(Height / 2 + center * qh);
				}
			}
			bool gridStepChanged = e.OldSettings != null &&
				(wc.Settings.Grid1Step != e.OldSettings.Grid1Step ||
				wc.Settings.Grid2Step != e.OldSettings.Grid2Step);
			if (ContextChanged != null)
				ContextChanged(this, new ViewContextEventArgs(e.OldScheme, e.OldSettings,
					e.SecurityChanged, e.SaveLocalSettings, gridStepChanged));
			if (e.SchemeChanged && VerticalScrolling != null) VerticalScrolling();
		}
	}
}
