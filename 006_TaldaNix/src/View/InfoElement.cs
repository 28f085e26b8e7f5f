using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;
using TaldaNix.Data;
using TaldaNix.View.Info;

namespace TaldaNix.View
{
	/// <summary>
	/// The info column: a mark on every price with own orders (OrderMark), the position mark at the
	/// average position price (Reduced or General, per ReducePosPrice) with the position size, and
	/// the result mark at the last deal price with the open result (last - position price) times
	/// the position size, on the profit or loss colour. Marks live in a visual offset by BaseY. The
	/// OrderMover on top lets orders be dragged to another price.
	/// </summary>
	internal sealed class InfoElement : FrameworkElement
	{
		/// <summary>
		/// Width of a new column.
		/// </summary>
		private const double DefaultWidth = 60;

		private readonly ViewManager vmgr;
		private readonly ContainerVisual marks;
		private readonly Dictionary<int, OrderMark> orderMarks = new Dictionary<int, OrderMark>();
		private readonly InfoMark posMark, resultMark;
		private readonly OrderMover mover;
		private readonly FastRefresher refresher;
		private readonly VisualCollection children;
		private int posQuantity;
		private double posPrice;
		private Deal lastDeal;

		protected override int VisualChildrenCount { get { return children.Count; } }
		protected override Visual GetVisualChild(int index) { return children[index]; }

		public event OrderListHandler MoveOrdersHandler {
			add { mover.MoveOrdersHandler += value; }
			remove { mover.MoveOrdersHandler -= value; }
		}

		public InfoElement(ViewManager vmgr)
		{
			this.vmgr = vmgr;
			Width = DefaultWidth;
			ClipToBounds = true;
			refresher = new FastRefresher(RefreshPosition);
			children = new VisualCollection(this);
			children.Add(marks = new ContainerVisual());
			posMark = new InfoMark(vmgr, this);
			resultMark = new InfoMark(vmgr, this);
			children.Add(mover = new OrderMover(vmgr, this));
			UpdateOffset();
			ResetData();

			vmgr.VerticalScrolling += UpdateOffset;
			vmgr.ContextChanged += ContextChanged;
			vmgr.Disposing += Disposing;
			vmgr.DataProvider.OrderList.Handler += OrderListHandler;
			vmgr.DataProvider.OwnTrades.Handler += PositionHandler;
			vmgr.DataProvider.SubscribeSafe(StreamDataRequestType.Deals, vmgr.Settings.Security, DealHandler);
		}

		private void Disposing()
		{
			vmgr.VerticalScrolling -= UpdateOffset;
			vmgr.ContextChanged -= ContextChanged;
			vmgr.Disposing -= Disposing;
			vmgr.DataProvider.OrderList.Handler -= OrderListHandler;
			vmgr.DataProvider.OwnTrades.Handler -= PositionHandler;
			vmgr.DataProvider.UnsubscribeSafe(StreamDataRequestType.Deals, vmgr.Settings.Security, DealHandler);
		}

		private void UpdateOffset() { marks.Offset = new Vector(0, vmgr.BaseY); }

		/// <summary>
		/// Takes the orders, position price and last deal of the current security from the data
		/// provider; the position size is known only from the next own trade.
		/// </summary>
		private void ResetData()
		{
			marks.Children.Clear();
			orderMarks.Clear();
			foreach (int price in vmgr.DataProvider.OrderList.GetPrices())
				OrderListHandler(price, vmgr.DataProvider.OrderList[price]);
			marks.Children.Add(posMark);
			marks.Children.Add(resultMark);
			posQuantity = 0;
			posPrice = vmgr.Settings.ReducePosPrice ? vmgr.DataProvider.ReducedPosPrice
				: vmgr.DataProvider.GeneralPosPrice;
			lastDeal = vmgr.DataProvider.LastDeal;
			RefreshPosition();
		}

		private void ContextChanged(ViewManager vmgr, ViewContextEventArgs e)
		{
			if (e.SecurityChanged) {
				vmgr.DataProvider.UnsubscribeSafe(StreamDataRequestType.Deals, e.OldSettings.Security, DealHandler);
				vmgr.DataProvider.SubscribeSafe(StreamDataRequestType.Deals, vmgr.Settings.Security, DealHandler);
				ResetData();
			}
			else if (e.SchemeChanged) RedrawAll();
			else if (vmgr.Settings.ReducePosPrice != e.OldSettings.ReducePosPrice) {
				posPrice = vmgr.Settings.ReducePosPrice ? vmgr.DataProvider.ReducedPosPrice
					: vmgr.DataProvider.GeneralPosPrice;
				RefreshPosition();
			}
		}

		private void RedrawAll()
		{
			foreach (KeyValuePair<int, OrderMark> m in orderMarks) {
				m.Value.Draw(vmgr.DataProvider.OrderList[m.Key]);
				m.Value.Offset = new Vector(0, vmgr.PriceOffset(m.Key));
			}
			RefreshPosition();
			mover.Rebuild();
		}

		/// <summary>
		/// Dragging the splitter left by n pixels widens the column by n.
		/// </summary>
		public void ResizeWidth(double delta)
		{
			Width = Math.Max(0, Width - delta);
		}

		protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
		{
			base.OnRenderSizeChanged(sizeInfo);
			if (sizeInfo.WidthChanged) {
				foreach (OrderMark m in orderMarks.Values) m.Redraw();
				RefreshPosition();
				mover.Rebuild();
			}
		}

		protected override void OnRender(DrawingContext drawingContext)
		{
			// A transparent back makes the whole column take the mouse for the order mover.
			drawingContext.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
			base.OnRender(drawingContext);
		}

		private void OrderListHandler(int price, ReadOnlyCollection<OwnOrder> orders)
		{
			OrderMark mark;
			orderMarks.TryGetValue(price, out mark);
			if (orders == null || orders.Count == 0) {
				if (mark != null) {
					marks.Children.Remove(mark);
					orderMarks.Remove(price);
				}
				return;
			}
			if (mark == null) {
				mark = new OrderMark(vmgr, this, price);
				mark.Offset = new Vector(0, vmgr.PriceOffset(price));
				// Below the position and result marks.
				marks.Children.Insert(0, mark);
				orderMarks.Add(price, mark);
			}
			mark.Draw(orders);
		}

		private void PositionHandler(StreamData data)
		{
			OwnTrade ot = (OwnTrade)data;
			posQuantity = ot.PosQuantity;
			posPrice = vmgr.Settings.ReducePosPrice ? ot.ReducedPosPrice : ot.GeneralPosPrice;
			refresher.Enqueue();
		}

		private void DealHandler(StreamData data)
		{
			lastDeal = (Deal)data;
			refresher.Enqueue();
		}

		/// <summary>
		/// A position price of 0 means no position; both marks are then hidden.
		/// </summary>
		private void RefreshPosition()
		{
			refresher.Reset();
			var s = vmgr.Scheme.PositionInfo;
			if (posPrice == 0) {
				posMark.Opacity = 0;
				resultMark.Opacity = 0;
				return;
			}
			posMark.Draw(s.BackBrush, s.BorderPen, s.TextBrush,
				posQuantity != 0 ? posQuantity.ToString("N", Env.BaseFormat) : null);
			posMark.Offset = new Vector(0, vmgr.PriceOffset(Math.Round(posPrice)));
			posMark.Opacity = 1;

			if (posQuantity == 0 || lastDeal == Deal.Empty) {
				resultMark.Opacity = 0;
				return;
			}
			double result = (lastDeal.Price - posPrice) * posQuantity;
			Brush back = result > 0 ? s.ProfitBrush : result < 0 ? s.LossBrush : s.BackBrush;
			resultMark.Draw(back, s.ResultPen, s.TextBrush,
				vmgr.Settings.Security.GetString(Math.Round(result)));
			resultMark.Offset = new Vector(0, vmgr.PriceOffset(lastDeal.Price));
			resultMark.Opacity = 1;
		}
	}
}
