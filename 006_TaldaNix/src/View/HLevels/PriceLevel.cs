/*
 * Draws a horizontal line at the price of the last deal. There is a buy line and a sell line, and
 * only the one matching the deal's type is visible. Deals from the stream are stored by
 * DealHandler, which queues a refresh, and Refresh moves the visible line to the deal's price
 * offset. The constructor subscribes to deals and OnDisposing unsubscribes.
 */
using System;
using System.Windows;
using TaldaNix.Data;

namespace TaldaNix.View.HLevels {
    internal sealed class PriceLevel: HLevel {
        private readonly Security security;
        private HLine buyLine, sellLine;
        private Deal deal;

        public PriceLevel(ViewManager vmgr, int zIndex,
            double width): base(vmgr, zIndex) {

            security = vmgr.Settings.Security;
            refresher = new FastRefresher(Refresh);
            Children.Add(buyLine = new HLine());
            Children.Add(sellLine = new HLine());
            // Both lines stay hidden until a deal is known.
            buyLine.Opacity = 0;
            sellLine.Opacity = 0;
            SetWidth(width);

            deal = vmgr.DataProvider.LastDeal;
            // A deal already known is drawn at once, without waiting for the stream.
            if(deal != Deal.Empty) Refresh();
            vmgr.DataProvider.SubscribeSafe(
                StreamDataRequestType.Deals, security, DealHandler);
        }
        protected override void OnDisposing() {
            vmgr.DataProvider.UnsubscribeSafe(
                StreamDataRequestType.Deals, security, DealHandler);
        }
        public override void SetWidth(double width) {
            buyLine.Redraw(vmgr, vmgr.Scheme.HLevels.BuyPen, width);
            sellLine.Redraw(vmgr, vmgr.Scheme.HLevels.SellPen, width);
        }
        private void DealHandler(StreamData data) {
            deal = (Deal)data;
            // Only the latest deal is kept, so several deals before one refresh draw just the
            // last.
            refresher.Enqueue();
        }
        private void Refresh() {
            refresher.Reset();
            // Any type other than Sell is shown with the buy line.
            if(deal.Type == DealType.Sell) {
                buyLine.Opacity = 0;
                sellLine.Opacity = 1;
                sellLine.Offset = new Vector(0, vmgr.PriceOffset(deal.Price));
            } else {
                sellLine.Opacity = 0;
                buyLine.Opacity = 1;
                buyLine.Offset = new Vector(0, vmgr.PriceOffset(deal.Price));
            }
        }
    } // class PriceLevel
} // namespace TaldaNix.View.HLevels
