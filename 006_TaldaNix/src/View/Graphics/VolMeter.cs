/*
 * Draws a horizontal bar that grows leftward from the right edge in proportion to a volume,
 * together with the volume as a right-aligned number. PutVolume clamps negative values to zero and
 * queues a redraw through the refresher only when the value changes. Setup supplies the layout and
 * brushes and draws at once, and Redraw reads them.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace TaldaNix.View.Graphics
{
  sealed class VolMeter: DrawingVisual
  {
    private readonly ViewManager vmgr;
    private readonly FastRefresher refresher;
    private VolMeterBasis b;
    private Brush meterBrush;
    private Brush textBrush;
    private Rect rect;
    private int volume;

    public VolMeter(ViewManager vmgr)
    {
      this.vmgr = vmgr;
      refresher = new FastRefresher(this.Redraw);
    }

    public void PutVolume(int volume)
    {
      if (volume < 0)
        volume = 0;
      if (this.volume != volume)
      {
        this.volume = volume;
        refresher.Enqueue();
      }
    }

    public void Setup(ref VolMeterBasis b, Brush meterBrush, Brush textBrush)
    {
      this.b = b;
      this.meterBrush = meterBrush;
      this.textBrush = textBrush;
      rect = new Rect(0d, 0d, 0d, b.Font.FullHeight);
      Redraw();
    }

    public void Redraw()
    {
      refresher.Reset();
      using (DrawingContext dc = RenderOpen())
      {
        // Any volume at or above FillVolume fills the whole width, which also avoids division when
        // both are 0. For example, Width 100, FillVolume 1000 and volume 250 give a bar 25 wide at
        // X 75.
        int fillVolume = vmgr.Settings.TotalVolume.FillVolume;
        if (volume >= fillVolume)
          rect.Width = b.Width;
        else
          rect.Width = Math.Round((b.Width * volume) / fillVolume);
        rect.X = b.Width - rect.Width;
        dc.DrawRectangle(meterBrush, null, rect);

        dc.PushGuidelineSet(b.GlSet);
        dc.DrawGlyphRun(
          textBrush,
          b.Font.CreateRightGlyphRun(
            volume.ToString("N", Env.BaseFormat),
            b.TextOrigin,
            b.TextMaxWidth
          )
        );
      }
    }
  }
}
