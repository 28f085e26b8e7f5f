/*
 * Keeps two horizontal lines at the day's low and high price limits. The constructor seeds both
 * limits from the last aux info and subscribes to aux info updates, and each update that changes
 * either limit queues a refresh through the refresher. Refresh moves each line to its price's
 * offset or hides it, and SetWidth redraws both lines with the scheme pens before repositioning
 * them.
 */
using System.Windows;
using TaldaNix.Data;

namespace TaldaNix.View.HLevels
{
    /// <summary>
    /// Lines at the exchange's price limits of the day from the aux info (LoLimitPen and
    /// HiLimitPen); a limit of 0 is unknown and its line hidden.
    /// </summary>
    internal sealed class LimitsLevel : HLevel
    {
        /// <summary>
        /// Kept so that OnDisposing unsubscribes with the same security the constructor subscribed
        /// with.
        /// </summary>
        private readonly Security security;
        private readonly HLine loLine, hiLine;
        private int lo, hi;

        public LimitsLevel(ViewManager vmgr, int zIndex, double width) : base(vmgr, zIndex)
        {
            security = vmgr.Settings.Security;
            refresher = new FastRefresher(Refresh);
            Children.Add(loLine = new HLine());
            Children.Add(hiLine = new HLine());
            lo = vmgr.DataProvider.LastAuxInfo.LoLimit;
            hi = vmgr.DataProvider.LastAuxInfo.HiLimit;
            SetWidth(width);
            vmgr.DataProvider.SubscribeSafe(StreamDataRequestType.AuxInfo, security, AuxInfoHandler);
        }

        protected override void OnDisposing()
        {
            vmgr.DataProvider.UnsubscribeSafe(StreamDataRequestType.AuxInfo, security, AuxInfoHandler);
        }

        public override void SetWidth(double width)
        {
            loLine.Redraw(vmgr, vmgr.Scheme.HLevels.LoLimitPen, width);
            hiLine.Redraw(vmgr, vmgr.Scheme.HLevels.HiLimitPen, width);
            Refresh();
        }

        private void AuxInfoHandler(StreamData data)
        {
            AuxInfo ai = (AuxInfo)data;
            if (ai.LoLimit != lo || ai.HiLimit != hi) {
                lo = ai.LoLimit;
                hi = ai.HiLimit;
                // Unchanged limits queue no refresh; Refresh reads lo and hi when it runs, so it
                // places the latest values.
                refresher.Enqueue();
            }
        }

        private void Refresh()
        {
            refresher.Reset();
            Place(loLine, lo);
            Place(hiLine, hi);
        }

        private void Place(HLine line, int price)
        {
            line.Price = price;
            if (price != 0) {
                line.Offset = new Vector(0, vmgr.PriceOffset(price));
                line.Opacity = 1;
            }
            else line.Opacity = 0;
        }
    }
}
