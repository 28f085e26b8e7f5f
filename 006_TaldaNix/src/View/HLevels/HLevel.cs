/*
 * Horizontal overlay layers for a price view, built from WPF visuals. The HLevel base keeps its
 * vertical offset at ViewManager.BaseY while the view scrolls. It unhooks itself when the manager
 * disposes, calling OnDisposing first so subclasses can drop their own subscriptions.
 * PositionLevel draws one line at the position price, general or reduced according to the
 * settings. That line is updated from own trades and settings changes and hidden while the price
 * is zero. HLine draws a single horizontal line with a given pen and width.
 */
using System.Windows;
using System.Windows.Media;

namespace TaldaNix.View.HLevels
{
    internal abstract class HLevel : ContainerVisual
    {
        public readonly int ZIndex;
        protected readonly ViewManager vmgr;
        protected FastRefresher refresher;

        protected HLevel(ViewManager vmgr, int zIndex)
        {
            this.vmgr = vmgr;
            ZIndex = zIndex;
            // The first offset is set from BaseY before scrolling events start arriving.
            UpdateOffset();

            vmgr.VerticalScrolling += UpdateOffset;
            vmgr.Disposing += Dispose;
        }

        public void Dispose()
        {
            OnDisposing();

            vmgr.VerticalScrolling -= UpdateOffset;
            vmgr.Disposing -= Dispose;
        }

        protected abstract void OnDisposing();
        public abstract void SetWidth(double width);

        private void UpdateOffset()
        {
            Offset = new Vector(0, vmgr.BaseY);
        }
    }

    internal sealed class PositionLevel : HLevel
    {
        private readonly HLine pLine;

        public PositionLevel(ViewManager vmgr, int zIndex, double width) : base(vmgr, zIndex)
        {
            Children.Add(pLine = new HLine());
            SetWidth(width);
            // Runs after SetWidth, so the line already has its drawing when it is placed.
            InitOffset();

            vmgr.ContextChanged += ContextChanged;
            vmgr.DataProvider.OwnTrades.Handler += PositionHandler;
        }

        protected override void OnDisposing()
        {
            vmgr.ContextChanged -= ContextChanged;
            vmgr.DataProvider.OwnTrades.Handler -= PositionHandler;
        }

        private void InitOffset()
        {
            if (vmgr.Settings.ReducePosPrice)
                UpdateOffset(vmgr.DataProvider.ReducedPosPrice);
            else
                UpdateOffset(vmgr.DataProvider.GeneralPosPrice);
        }

        private void ContextChanged(ViewManager vmgr, ViewContextEventArgs e)
        {
            // Only a change in the reduced/general choice needs a re-read of the position price.
            if (vmgr.Settings.ReducePosPrice != e.OldSettings.ReducePosPrice)
                InitOffset();
        }

        private void PositionHandler(Data.StreamData data)
        {
            Data.OwnTrade ot = (Data.OwnTrade)data;
            if (vmgr.Settings.ReducePosPrice)
                UpdateOffset(ot.ReducedPosPrice);
            else
                UpdateOffset(ot.GeneralPosPrice);
        }

        private void UpdateOffset(double price)
        {
            // A zero price means there is no position; the line is hidden through Opacity rather
            // than removed, so it keeps its drawing.
            if (price != 0)
            {
                // The offset is rounded to whole pixels to keep the line sharp.
                pLine.Offset = new Vector(0, System.Math.Round(vmgr.PriceOffset(price)));
                pLine.Opacity = 1;
            }
            else
            {
                pLine.Opacity = 0;
            }
        }

        public override void SetWidth(double width)
        {
            pLine.Redraw(vmgr, vmgr.Scheme.HLevels.PositionPen, width);
        }
    }

    internal sealed class HLine : DrawingVisual
    {
        public int Price { get; set; }
        public Pen Pen { get; private set; }

        public void Redraw(ViewManager vmgr, Pen pen, double width)
        {
            // The line is placed at the pen's half-thickness, shifted by floor(QuoteHeight/2)
            // minus floor(half-thickness). Example: thickness 1 and QuoteHeight 17 give
            // 0.5+8-0=8.5, a pixel-centred line; thickness 2 gives 1+8-1=8.
            Point p1 = new Point(0, pen.Thickness / 2);
            p1.Y += System.Math.Floor(vmgr.QuoteHeight / 2) - System.Math.Floor(p1.Y);
            Point p2 = new Point(width, p1.Y);
            using (DrawingContext dc = RenderOpen())
            {
                dc.DrawLine(pen, p1, p2);
            }
            Pen = pen;
        }
    }
}
