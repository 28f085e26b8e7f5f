/*
 * Draws two filled staircase outlines, one for the ask side and one for the bid side, whose widths
 * show the cumulative quote volume growing leftward from the right edge. One pixel of width stands
 * for density volume units. Drawing is active only while density is positive: InitBasics then
 * subscribes to quotes for the current security and to scrolling and disposal, and ContextChanged
 * switches that on or off, resubscribes when the security changes and reapplies the scheme.
 * ResizeView, scrolling and incoming quotes recompute the edges or the visible price range and
 * refill the geometries.
 */
using System;
using System.Windows;
using System.Windows.Media;
using TaldaNix.Data;

namespace TaldaNix.View.Graphics
{
  sealed class GrowingVolume: DrawingVisual
  {
    private readonly ViewManager vmgr;
    private double density;
    private Pen askPen, bidPen;
    /// <summary>
    /// Stored as minus half the pen thickness. This puts the right edges half a pen beyond width
    /// and the left clamp half a pen left of zero, so those strokes fall just outside the view.
    /// </summary>
    private double halfAskThickness, halfBidThickness;
    /// <summary>
    /// Refilled on every refresh through Open. Because the visual's drawing references these
    /// geometries, refilling them changes what is shown without calling RenderOpen again.
    /// </summary>
    private readonly StreamGeometry sgAsk, sgBid;
    private double width;
    private double askRightEdge, bidRightEdge;
    /// <summary>
    /// Prices at the top (y 0) and bottom (y Height) of the view; outlines are cut at these.
    /// </summary>
    private int maxPrice, minPrice;
    private Quotes quotes;

    /// <summary>
    /// ContextChanged is always subscribed here so that a density set later can switch drawing on.
    /// The other subscriptions exist only while density is positive.
    /// </summary>
    public GrowingVolume(ViewManager vmgr)
    {
      this.vmgr = vmgr;
      sgAsk = new StreamGeometry();
      sgBid = new StreamGeometry();

      vmgr.ContextChanged += this.ContextChanged;
      density = vmgr.Settings.GVolumeDensity;
      if (density > 0.0)
        InitBasics();
    }

    private void Disposing()
    {
      vmgr.DataProvider.UnsubscribeSafe(
        StreamDataRequestType.Quotes,
        vmgr.Settings.Security,
        this.QuotesHandler
      );
      vmgr.VerticalScrolling -= this.UpdateOffset;
      vmgr.Disposing -= this.Disposing;
    }

    private void InitBasics()
    {
      // Starts from the provider's last quotes so that something can be drawn before the first
      // streamed update.
      quotes = vmgr.DataProvider.LastQuotes;
      InitScheme();

      vmgr.VerticalScrolling += this.UpdateOffset;
      vmgr.Disposing += this.Disposing;
      vmgr.DataProvider.SubscribeSafe(
        StreamDataRequestType.Quotes,
        vmgr.Settings.Security,
        this.QuotesHandler
      );

      this.Offset = new Vector(0, vmgr.BaseY);
    }

    private void InitScheme()
    {
      askPen = vmgr.Scheme.GrowingVolume.AskPen;
      bidPen = vmgr.Scheme.GrowingVolume.BidPen;
      halfAskThickness = askPen.Thickness * (-0.5);
      halfBidThickness = bidPen.Thickness * (-0.5);

      // The geometries are placed in the drawing once with the scheme's brushes and pens. A scheme
      // change needs this to run again.
      using (DrawingContext dc = RenderOpen())
      {
        dc.DrawGeometry(
          vmgr.Scheme.GrowingVolume.AskBrush,
          askPen,
          sgAsk
        );

        dc.DrawGeometry(
          vmgr.Scheme.GrowingVolume.BidBrush,
          bidPen,
          sgBid
        );
      }
    }

    /// <summary>
    /// Must follow InitScheme, because the right edges depend on the pen thicknesses.
    /// </summary>
    private void CalcEdges()
    {
      askRightEdge = width - halfAskThickness;
      bidRightEdge = width - halfBidThickness;
      maxPrice = vmgr.PriceFromY(0);
      minPrice = vmgr.PriceFromY(vmgr.Height);
    }

    /// <summary>
    /// There are three cases. If drawing was on and stays on, it refreshes after a density, scheme
    /// or security change. If it was on and is now off, it unsubscribes from the old security,
    /// detaches the handlers and clears the drawing. If it was off and is now on, it subscribes and
    /// draws.
    /// </summary>
    private void ContextChanged(ViewManager vmgr, ViewContextEventArgs e)
    {
      if (density > 0.0)
      {
        if (vmgr.Settings.GVolumeDensity > 0.0)
        {
          bool needRefresh = false;

          if (density != vmgr.Settings.GVolumeDensity)
          {
            density = vmgr.Settings.GVolumeDensity;
            needRefresh = true;
          }

          if (e.SchemeChanged)
          {
            InitScheme();
            CalcEdges();
            needRefresh = true;
          }

          if (e.SecurityChanged)
          {
            vmgr.DataProvider.UnsubscribeSafe(
              StreamDataRequestType.Quotes,
              e.OldSettings.Security,
              this.QuotesHandler
            );
            // Clears the data so that quotes of the old security are not drawn while waiting for
            // the new stream.
            quotes = Quotes.Empty;

            vmgr.DataProvider.SubscribeSafe(
              StreamDataRequestType.Quotes,
              vmgr.Settings.Security,
              this.QuotesHandler
            );
            needRefresh = true;
          }

          if (needRefresh)
            Refresh();
        }
        else
        {
          density = 0;
          vmgr.DataProvider.UnsubscribeSafe(
            StreamDataRequestType.Quotes,
            e.OldSettings.Security,
            this.QuotesHandler
          );
          vmgr.VerticalScrolling -= this.UpdateOffset;
          vmgr.Disposing -= this.Disposing;
          RenderOpen().Close();
        }
      }
      else
      {
        if (vmgr.Settings.GVolumeDensity > 0.0)
        {
          density = vmgr.Settings.GVolumeDensity;
          InitBasics();
          CalcEdges();
          Refresh();
        }
      }
    }

    /// <summary>
    /// The width is kept even while drawing is off; switching on later calls CalcEdges itself.
    /// </summary>
    public void ResizeView(double width)
    {
      this.width = width;
      if (density > 0.0)
      {
        CalcEdges();
        Refresh();
      }
    }

    /// <summary>
    /// Moves the visual to the new base and re-reads the visible price range. If the old offset was
    /// above the new base, only the ask side is redrawn; otherwise only the bid side is.
    /// </summary>
    private void UpdateOffset()
    {
      double offsetY = this.Offset.Y;
      this.Offset = new Vector(0, vmgr.BaseY);
      maxPrice = vmgr.PriceFromY(0);
      minPrice = vmgr.PriceFromY(vmgr.Height);
      if (offsetY < vmgr.BaseY)
        RefreshAskVolume();
      else
        RefreshBidVolume();
    }

    private void QuotesHandler(StreamData data)
    {
      quotes = (Quotes)data;
      Refresh();
    }

    private void Refresh()
    {
      RefreshAskVolume();
      RefreshBidVolume();
    }

    /// <summary>
    /// Quotes run from the highest price at index 0 downward, and the asks lie from AskIndex toward
    /// 0. The figure starts at the bottom of the best ask row and climbs one row per level. Each
    /// level adds its volume, and x is the right edge minus round(volume / density). For example,
    /// with density 10, volumes 40 then 60 give x offsets of 4 and 10. The geometry stays empty if
    /// there is no ask or the best ask is above the view.
    /// </summary>
    private void RefreshAskVolume()
    {
      using (StreamGeometryContext ctx = sgAsk.Open())
      {
        if (quotes.AskIndex >= 0)
        {
          int index = quotes.AskIndex;
          Quote quote = quotes[index];
          int volume = quote.Volume;
          if (quote.Price <= maxPrice)
          {
            Point point = new Point(
              askRightEdge,
              vmgr.PriceOffset(quote.Price) + vmgr.QuoteHeight + halfAskThickness
            );

            ctx.BeginFigure(point, true, false);

            while (true)
            {
              point.X = askRightEdge - Math.Round(volume / density);
              // The volume has passed the left edge, so the rest of the area is drawn at full
              // width up to the top of the highest quote, or to the top of the view if that quote
              // is off-screen.
              if (point.X < halfAskThickness)
              {
                point.X = halfAskThickness;
                ctx.LineTo(point, true, true);
                quote = quotes[0];
                if (quote.Price > maxPrice)
                  point.Y = vmgr.PriceOffset(maxPrice) + halfAskThickness;
                else
                  point.Y = vmgr.PriceOffset(quote.Price) - halfAskThickness;
                break;
              }

              ctx.LineTo(point, true, true);

              --index;
              if (index < 0)
              {
                // y sits at the bottom of the last row inset by half a pen, and this moves it to
                // that row's top, also inset by half a pen.
                point.Y -= (vmgr.QuoteHeight - askPen.Thickness);
                break;
              }

              int i = quote.Price;
              quote = quotes[index];
              if (quote.Price > maxPrice)
              {
                point.Y = vmgr.PriceOffset(maxPrice) + halfAskThickness;
                break;
              }
              else
              {
                // Steps up by the price gap in rows; for example, a gap of 2 with QuoteHeight 12
                // moves y up 24.
                point.Y -= ((quote.Price - i) * vmgr.QuoteHeight);
                ctx.LineTo(point, true, true);
              }

              volume += quote.Volume;
            }
            ctx.LineTo(point, true, true);
            point.X = askRightEdge;
            ctx.LineTo(point, true, true);
          }
        }
      }
    }

    /// <summary>
    /// Mirrors RefreshAskVolume for bids. It goes from BidIndex toward the end of the list, starts
    /// at the top of the best bid row, steps down, and is cut at minPrice or at the bottom of the
    /// lowest quote.
    /// </summary>
    private void RefreshBidVolume()
    {
      using (StreamGeometryContext ctx = sgBid.Open())
      {
        if (quotes.BidIndex >= 0)
        {
          int index = quotes.BidIndex;
          Quote quote = quotes[index];
          int volume = quote.Volume;
          if (quote.Price >= minPrice)
          {
            Point point = new Point(
              bidRightEdge,
              vmgr.PriceOffset(quote.Price) - halfBidThickness
            );

            ctx.BeginFigure(point, true, false);

            while (true)
            {
              point.X = bidRightEdge - Math.Round(volume / density);
              if (point.X < halfBidThickness)
              {
                point.X = halfBidThickness;
                ctx.LineTo(point, true, true);
                quote = quotes[quotes.Count - 1];
                if (quote.Price < minPrice)
                  point.Y = vmgr.PriceOffset(minPrice) + vmgr.QuoteHeight - halfBidThickness;
                else
                  point.Y = vmgr.PriceOffset(quote.Price) + vmgr.QuoteHeight + halfBidThickness;
                break;
              }

              ctx.LineTo(point, true, true);

              ++index;
              if (index >= quotes.Count)
              {
                point.Y += (vmgr.QuoteHeight - bidPen.Thickness);
                break;
              }

              int i = quote.Price;
              quote = quotes[index];
              if (quote.Price < minPrice)
              {
                point.Y = vmgr.PriceOffset(minPrice) + vmgr.QuoteHeight - halfBidThickness;
                break;
              }
              else
              {
                point.Y += ((i - quote.Price) * vmgr.QuoteHeight);
                ctx.LineTo(point, true, true);
              }

              volume += quote.Volume;
            }
            ctx.LineTo(point, true, true);
            point.X = bidRightEdge;
            ctx.LineTo(point, true, true);
          }
        }
      }
    }
  }
}
