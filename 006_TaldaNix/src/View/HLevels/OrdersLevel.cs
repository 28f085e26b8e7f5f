/*
 * Draws one horizontal line per price that holds own orders, keeping the lines in a dictionary
 * keyed by price. The constructor builds lines for the prices already in the order list before it
 * subscribes to the list's changes. Each change then adds, redraws or removes the line at that
 * price. SetWidth redraws every line at the new width, reading each price's orders back from the
 * order list.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;
using TaldaNix.Data;

namespace TaldaNix.View.HLevels
{
    /// <summary>
    /// A line through every price with own orders: OrderPen when a regular order is among them,
    /// otherwise ExternalStopPen when an external stop (positive Id) is, otherwise LocalStopPen.
    /// </summary>
    internal sealed class OrdersLevel : HLevel
    {
        private readonly Dictionary<int, HLine> lines = new Dictionary<int, HLine>();
        private double width;

        public OrdersLevel(ViewManager vmgr, int zIndex, double width) : base(vmgr, zIndex)
        {
            this.width = width;
            foreach (int price in vmgr.DataProvider.OrderList.GetPrices())
                OrderListHandler(price, vmgr.DataProvider.OrderList[price]);
            vmgr.DataProvider.OrderList.Handler += OrderListHandler;
        }

        protected override void OnDisposing()
        {
            vmgr.DataProvider.OrderList.Handler -= OrderListHandler;
        }

        public override void SetWidth(double width)
        {
            this.width = width;
            // Also takes up new pens and a new row height after a scheme change.
            foreach (KeyValuePair<int, HLine> l in lines)
                Draw(l.Value, l.Key, vmgr.DataProvider.OrderList[l.Key]);
        }

        private void OrderListHandler(int price, ReadOnlyCollection<OwnOrder> orders)
        {
            HLine line;
            lines.TryGetValue(price, out line);
            // A null or empty list removes the line if one exists; a price with neither a line nor
            // orders is ignored.
            if (orders == null || orders.Count == 0) {
                if (line != null) {
                    Children.Remove(line);
                    lines.Remove(price);
                }
                return;
            }
            if (line == null) {
                line = new HLine();
                line.Price = price;
                Children.Add(line);
                lines.Add(price, line);
            }
            Draw(line, price, orders);
        }

        private void Draw(HLine line, int price, ReadOnlyCollection<OwnOrder> orders)
        {
            Pen pen = vmgr.Scheme.HLevels.LocalStopPen;
            if (orders != null)
                foreach (OwnOrder o in orders) {
                    if (o.Type == OwnOrderType.Regular) { pen = vmgr.Scheme.HLevels.OrderPen; break; }
                    if (o.Type == OwnOrderType.Stop && o.Id > 0) pen = vmgr.Scheme.HLevels.ExternalStopPen;
                }
            line.Redraw(vmgr, pen, width);
            line.Offset = new Vector(0, vmgr.PriceOffset(price));
        }
    }
}
