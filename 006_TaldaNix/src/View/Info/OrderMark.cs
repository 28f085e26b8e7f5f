/*
 * Draw sums the quantities of the orders at one price and turns their types into combined flags.
 * It picks the matching brush, pen and text brush, builds a label and paints everything through
 * the base class. The choices are stored, so Redraw repeats the last look and only makes sense
 * after Draw.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;
using TaldaNix.Data;

namespace TaldaNix.View.Info
{
	internal sealed class OrderMark: InfoMark
	{
		/// <summary>
		/// Only a single flag gets its own style; any combination of flags, or no orders at all,
		/// takes the Mixed style.
		/// </summary>
		[Flags]
		private enum MarkType { None = 0, Regular = 1, Local = 2, External = 4, Mixed = 8 };

		public readonly int Price;
		private Brush brush;
		private Pen pen;
		private Brush textBrush;
		private string text;

		public OrderMark(ViewManager vmgr, FrameworkElement owner, int price): base(vmgr, owner)
		{
			Price = price;
		}

		public void Draw(ReadOnlyCollection<OwnOrder> orders)
		{
			var t = MarkType.None;
			int q = 0;
			foreach (var o in orders) {
				q += o.Quantity;
				switch (o.Type) {
					case OwnOrderType.Regular:
						t |= MarkType.Regular; break;
					case OwnOrderType.Stop:
						// A stop order with a positive Id is styled External; any other stop order
						// is styled Local.
						t |= (o.Id > 0? MarkType.External: MarkType.Local); break;
				}
			}

			// Example: one regular order plus one local stop give Regular|Local = 3, which matches
			// no case and falls to the Mixed style.
			switch (t) {
				case MarkType.Regular:
					brush = vmgr.Scheme.OrdersInfo.OrderBrush;
					pen = vmgr.Scheme.OrdersInfo.OrderPen;
					textBrush = vmgr.Scheme.OrdersInfo.OrderTextBrush;
					break;
				case MarkType.Local:
					brush = vmgr.Scheme.OrdersInfo.LocalBrush;
					pen = vmgr.Scheme.OrdersInfo.LocalPen;
					textBrush = vmgr.Scheme.OrdersInfo.LocalTextBrush;
					break;
				case MarkType.External:
					brush = vmgr.Scheme.OrdersInfo.ExternalBrush;
					pen = vmgr.Scheme.OrdersInfo.ExternalPen;
					textBrush = vmgr.Scheme.OrdersInfo.ExternalTextBrush;
					break;
				default:
					brush = vmgr.Scheme.OrdersInfo.MixedBrush;
					pen = vmgr.Scheme.OrdersInfo.MixedPen;
					textBrush = vmgr.Scheme.OrdersInfo.MixedTextBrush;
					break;
			}

			text = q.ToString("N", Env.BaseFormat);
			// The order count is appended after a slash only when more than one order shares the
			// price.
			if (orders.Count > 1) text += ("/" + orders.Count);
			Draw(brush, pen, textBrush, text);
		}

		public void Redraw()
		{ Draw(brush, pen, textBrush, text); }
	}
}
