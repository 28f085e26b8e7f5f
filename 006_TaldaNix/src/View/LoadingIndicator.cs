/*
 * Renders a fixed 50 by 50 square in the half-transparent inverse of the arrow colour, with a
 * downward arrow drawn over it in the arrow brush.
 */
using System.Windows;
using System.Windows.Media;

namespace TaldaNix.View
{
  sealed class LoadingIndicator: DrawingVisual
  {
    public const double Size = 50;

    private const double margin = 10,
                         shaftInset = 19,
                         middle = 25;
    private static readonly StreamGeometry arrow;

    private const byte bkgAlpha = 127;

    static LoadingIndicator()
    {
      // The shaft spans x 19 to 31 from y 10 to y 25, the head spans x 10 to 40, and the tip is at
      // (25, 40). The geometry is built and frozen once and shared by all instances.
      arrow = new StreamGeometry();
      using (StreamGeometryContext ctx = arrow.Open())
      {
        ctx.BeginFigure(new Point(shaftInset, margin), true, true);
        ctx.LineTo(new Point(Size - shaftInset, margin), false, false);
        ctx.LineTo(new Point(Size - shaftInset, middle), false, false);
        ctx.LineTo(new Point(Size - margin, middle), false, false);
        ctx.LineTo(new Point(middle, Size - margin), false, false);
        ctx.LineTo(new Point(margin, middle), false, false);
        ctx.LineTo(new Point(shaftInset, middle), false, false);
      }
      arrow.Freeze();
    }

    public LoadingIndicator(SolidColorBrush arrowBrush)
    {
      Color c = arrowBrush.Color;
      // Each channel is bitwise complemented, for example R 200 becomes 55, and alpha 127 makes
      // the square about half transparent.
      c = Color.FromArgb(bkgAlpha, (byte)~c.R, (byte)~c.G, (byte)~c.B);
      SolidColorBrush compBrush = new SolidColorBrush(c);
      compBrush.Freeze();

      using (DrawingContext dc = RenderOpen())
      {
        dc.DrawRectangle(compBrush, null, new Rect(0, 0, Size, Size));
        dc.DrawGeometry(arrowBrush, null, arrow);
      }
    }
  }
}
